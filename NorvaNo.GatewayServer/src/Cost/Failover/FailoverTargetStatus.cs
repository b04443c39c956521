namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>The failover values in force: per-provider cooldowns, skip TTL and SDK retry wait.</summary>
public sealed record FailoverTargetStatus(IReadOnlyDictionary<string, long> Cooldowns, long? SkipTtlMs, long? SdkRetryMaxWaitSeconds);
