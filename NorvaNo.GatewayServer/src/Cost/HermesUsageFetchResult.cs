using System;
using System.Collections.Generic;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Outcome of a single Hermes session-usage fetch.
/// </summary>
public enum HermesUsageFetchOutcome
{
    /// <summary>Sessions were retrieved and parsed.</summary>
    Success,

    /// <summary>The session surface is not advertised by the server.</summary>
    SurfaceUnavailable,

    /// <summary>Network or transport failure.</summary>
    NetworkError,

    /// <summary>The response was not parseable as a session list.</summary>
    MalformedResponse,
}

/// <summary>
/// Result of fetching Hermes session usage from the local API server.
/// </summary>
public sealed record HermesUsageFetchResult
{
    /// <summary>Outcome of the fetch.</summary>
    public required HermesUsageFetchOutcome Outcome { get; init; }

    /// <summary>Sessions on success (empty otherwise).</summary>
    public IReadOnlyList<HermesSessionsParser.HermesSessionUsage> Sessions { get; init; } =
        Array.Empty<HermesSessionsParser.HermesSessionUsage>();

    /// <summary>Server-reported cost, when available.</summary>
    public decimal? EstimatedCostUsd { get; init; }

    /// <summary>Error detail on failure.</summary>
    public string? Error { get; init; }

    /// <summary>True when the fetch returned usable sessions.</summary>
    public bool Success => Outcome == HermesUsageFetchOutcome.Success;

    /// <summary>Builds a successful result.</summary>
    public static HermesUsageFetchResult Ok(
        IReadOnlyList<HermesSessionsParser.HermesSessionUsage> sessions,
        decimal? estimatedCostUsd)
        => new()
        {
            Outcome = HermesUsageFetchOutcome.Success,
            Sessions = sessions,
            EstimatedCostUsd = estimatedCostUsd,
        };

    /// <summary>Builds a failed result.</summary>
    public static HermesUsageFetchResult Fail(HermesUsageFetchOutcome outcome, string error)
        => new() { Outcome = outcome, Error = error };
}
