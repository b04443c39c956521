/*
 * Holds the data for an integration health check: what to probe, and the outcome with an optional
 * HTTP status and messages.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace NorvaNo.Bootstrap.Core.Integrations;

public sealed record HealthProbeRequest(
    string IntegrationId,
    IReadOnlyDictionary<string, string> ConfigValues,
    string InstanceId);

/// <summary>
/// StatusCode is nullable, so a result need not carry any HTTP status.
/// </summary>
internal sealed record HealthProbeResult(
    bool Ok,
    HttpStatusCode? StatusCode,
    string? UserMessage,
    string? RecoveryHint);
