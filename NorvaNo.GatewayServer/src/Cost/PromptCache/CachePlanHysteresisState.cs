namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>
/// The retention and keep-warm sides a plan holds, with the flips waiting for confirmation.
/// </summary>
public sealed record CachePlanHysteresisState(
    CacheRetentionTier Current,
    CacheRetentionTier? Pending,
    int PendingTicks,
    DateTimeOffset? LastFlipAt,
    bool KeepWarmOn,
    bool? KeepWarmPending,
    int KeepWarmPendingTicks,
    DateTimeOffset? KeepWarmLastFlipAt);
