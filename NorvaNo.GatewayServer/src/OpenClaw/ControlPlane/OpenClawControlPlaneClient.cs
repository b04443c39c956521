/*
 * Wraps one OpenClawGatewayConnection that asks for read and admin operator scopes and exposes its
 * state, events and calls to callers. The constructor builds that connection with fixed options,
 * and every member after it hands straight through to the connection. A hello callback logs a
 * warning when admin is not granted, and HasAdminScope answers from the live state and granted
 * scopes.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using NorvaNo.Common;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// OpenClaw control-plane (Gateway) client. Wraps a gateway connection that
/// requests operator scopes, warns when admin is not granted, and exposes
/// its state, events and calls.
/// </summary>
public sealed class OpenClawControlPlaneClient : IOpenClawControlPlaneClient, IDisposable
{
    /// <summary>
    /// Matched with ordinal comparison both in the hello warning and in HasAdminScope, so the
    /// granted name must match exactly, including case.
    /// </summary>
    private const string AdminScope = "operator.admin";

    // Admin is requested up-front alongside read access.
    private static readonly string[] s_requestedScopes = ["operator.read", AdminScope];

    private readonly OpenClawGatewayConnection _connection;

    /// <summary>
    /// Uses a 10-second handshake and a 15-second call timeout, with no endpoint resolver or delay
    /// function.
    /// </summary>
    public OpenClawControlPlaneClient(
        IOptions<GatewayOptions> options,
        ILogger<OpenClawControlPlaneClient> logger)
        : this(options, logger, resolveEndpoint: null, delayAsync: null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15))
    {
    }

    /// <summary>
    /// Lets the endpoint lookup, the delay function and both timeouts be supplied, for example to
    /// set short timeouts.
    /// </summary>
    internal OpenClawControlPlaneClient(
        IOptions<GatewayOptions> options,
        ILogger<OpenClawControlPlaneClient> logger,
        Func<string>? resolveEndpoint,
        Func<TimeSpan, CancellationToken, Task>? delayAsync,
        TimeSpan handshakeTimeout,
        TimeSpan callTimeout)
    {
        _connection = new OpenClawGatewayConnection(options, logger, new OpenClawGatewayConnectionOptions
        {
            Scopes = s_requestedScopes,
            HandshakeTimeout = handshakeTimeout,
            CallTimeout = callTimeout,
            HonorRetryAfter = false,
            EnableIdleTimeout = false,
            OnHelloOk = (_, granted) =>
            {
                // Only logs; the connection is not failed, and HasAdminScope will report false for
                // this session.
                if (!granted.Contains(AdminScope, StringComparer.Ordinal))
                {
                    logger.LogWarning(
                        "OpenClaw granted scopes [{Scopes}] without '{AdminScope}': dynamic config writes are disabled.",
                        string.Join(", ", granted), AdminScope);
                }
            }
        }, resolveEndpoint, delayAsync);
    }

    public ControlPlaneConnectionState State => _connection.State;
    public DateTimeOffset? LastConnectedAt => _connection.LastConnectedAt;
    public DateTimeOffset? LastDisconnectedAt => _connection.LastDisconnectedAt;
    public IReadOnlyList<string> GrantedScopes => _connection.GrantedScopes;
    /// <summary>
    /// Needs both checks, so a stale grant list is ignored: Disconnected with ["operator.read",
    /// "operator.admin"] still gives false.
    /// </summary>
    public bool HasAdminScope =>
        _connection.State == ControlPlaneConnectionState.Connected
        && _connection.GrantedScopes.Contains(AdminScope, StringComparer.Ordinal);

    /// <summary>
    /// Handlers attach to the connection's own event, so removing one needs the same delegate
    /// instance that was added.
    /// </summary>
    public event Action<string, JsonElement>? EventReceived
    {
        add => _connection.EventReceived += value;
        remove => _connection.EventReceived -= value;
    }

    public event Action<ControlPlaneConnectionState>? StateChanged
    {
        add => _connection.StateChanged += value;
        remove => _connection.StateChanged -= value;
    }

    public Task RunAsync(CancellationToken ct) => _connection.RunAsync(ct);

    public Task<ControlPlaneResult<JsonElement>> CallAsync(
        string method,
        object? @params,
        CancellationToken ct) => _connection.CallAsync(method, @params, ct);

    public Task<ControlPlaneResult<T>> CallAsync<T>(
        string method,
        object? @params,
        CancellationToken ct) where T : class => _connection.CallAsync<T>(method, @params, ct);

    /// <summary>
    /// Disposing the client disposes the wrapped connection, which it alone created.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
