/*
 * Holds settings for a client of the local gateway: the admin key, an optional HTTP handler, a
 * logger and a base URL built from the port. It also fixes a three-minute overall timeout and a
 * one-second poll interval. The outcome record carries a success flag, a message and an optional
 * bundle file name.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Core.Support;

public sealed record TraySupportBundleOutcome(
    bool Success,
    string Message,
    string? BundleFileName);

public sealed class TraySupportBundleClient
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly string _adminKey;
    private readonly HttpMessageHandler? _handler;
    private readonly ILogger _log;
    private readonly string _baseUrl;

    public TraySupportBundleClient(
        string adminKey,
        int gatewayPort = 5100,
        HttpMessageHandler? handler = null,
        ILogger? log = null)
    {
        _adminKey = adminKey;
        _handler = handler;
        // Falls back to NullLogger, so later logging calls never need a null check.
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _baseUrl = $"http://localhost:{gatewayPort}";
    }
}
