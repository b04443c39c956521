/*
 * Bundles what a plan computation reads: usage records, the pricing resolver and the prior
 * hysteresis state, all required, plus an optional clock and heartbeat cadence.
 */
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>What a cache plan is computed from.</summary>
public sealed record CachePlanInputs
{
    public required IReadOnlyList<UsageRecordEntity> Records { get; init; }
    public required PricingResolver Pricing { get; init; }
    public required CachePlanHysteresisState Prior { get; init; }
    public DateTimeOffset Now { get; init; }
    public int? HeartbeatCadenceMinutes { get; init; }
}
