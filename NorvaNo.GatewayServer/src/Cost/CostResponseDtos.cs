namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Response DTOs for the cost API.
/// <c>AgentSupport</c> is a clean-output field: when the agent is not OpenClaw the
/// whole report carries an "unsupported" marker so the UI can render a stable empty state
/// instead of an error.
/// </summary>
public sealed record CostSummaryDto
{
    public required string Period { get; init; }
    public required DateTimeOffset FromUtc { get; init; }
    public required DateTimeOffset ToUtc { get; init; }

    /// <summary>Null when pricing coverage is too low to produce a meaningful figure.</summary>
    public decimal? TotalCostUsd { get; init; }

    /// <summary>
    /// Token counts are reported per category; how TotalTokens relates to the four categories is
    /// set by the producer, not enforced by this record.
    /// </summary>
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public long CacheReadTokens { get; init; }
    public long CacheWriteTokens { get; init; }
    public long TotalTokens { get; init; }

    /// <summary>
    /// A percentage, so expect 0 to 100 rather than a 0 to 1 fraction.
    /// </summary>
    public double CacheHitRatePct { get; init; }

    /// <summary>Total from OpenClaw's <c>.usage.log</c>; cross-check against <see cref="TotalCostUsd"/>.</summary>
    public decimal? OpenClawReportedUsd { get; init; }

    /// <summary>
    /// Required even for unsupported agents, where the counts stay zero and UnpricedModels is
    /// empty.
    /// </summary>
    public required PricingCoverageDto PricingCoverage { get; init; }

    /// <summary>"openclaw" or "unsupported". When not OpenClaw all numeric fields are zero and lists empty.</summary>
    public required string AgentSupport { get; init; }
}

public sealed record PricingCoverageDto
{
    public int PricedRecords { get; init; }
    public int UnpricedRecords { get; init; }
    public required IReadOnlyList<string> UnpricedModels { get; init; }
}

public sealed record CostModelRowDto
{
    public required string Model { get; init; }
    /// <summary>
    /// Optional; a model row is keyed by Model alone.
    /// </summary>
    public string? Provider { get; init; }
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public long CacheReadTokens { get; init; }
    public long CacheWriteTokens { get; init; }
    public long TotalTokens { get; init; }
    /// <summary>
    /// Nullable like TotalCostUsd; read HasPricing before treating null as zero spend.
    /// </summary>
    public decimal? CostUsd { get; init; }
    public bool HasPricing { get; init; }
}

public sealed record CostSessionRowDto
{
    public required string SessionId { get; init; }
    /// <summary>
    /// Required, so a session with no models still carries an empty list rather than null.
    /// </summary>
    public required IReadOnlyList<string> Models { get; init; }
    public long TotalTokens { get; init; }
    public decimal? CostUsd { get; init; }
    public bool HasPricing { get; init; }
    public DateTimeOffset LastActivityUtc { get; init; }
}
