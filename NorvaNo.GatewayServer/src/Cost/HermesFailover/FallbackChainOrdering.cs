using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>
/// Result of <see cref="HermesFailoverService.ApplyFallbackChainOrdering"/> — the same
/// entries the user wrote, in the effective ORDER, and a flag for whether the chain
/// is degraded.
/// </summary>
public sealed record FallbackChainOrdering(
    IReadOnlyList<OrderedChainEntry> Entries,
    bool Degraded)
{
    /// <summary>
    /// The effective chain order to hand to Hermes — entries in the order the
    /// failover logic should try them. Does NOT contain the main model.
    /// </summary>
    public IReadOnlyList<HermesFallbackEntry> Chain =>
        [.. Entries.Select(e => e.Entry)];
}
