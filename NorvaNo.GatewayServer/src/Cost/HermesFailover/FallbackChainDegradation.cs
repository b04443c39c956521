using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>
/// Result of the "all fallback models below the main model" check in
/// <see cref="HermesFailoverService.DetectFallbackChainDegradation"/>.
///
/// When every fallback in the chain ranks below the user's primary model,
/// failover may quietly route to a less capable provider — the caller should
/// surface <see cref="Warning"/> so the user can decide whether to accept the
/// tradeoff.
/// </summary>
public sealed record FallbackChainDegradation(
    IReadOnlyList<HermesFallbackEntry> Entries,
    string Warning);
