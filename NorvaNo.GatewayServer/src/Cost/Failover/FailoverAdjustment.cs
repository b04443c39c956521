namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>One failover value changed in an agent's config, and why.</summary>
public sealed record FailoverAdjustment(DateTimeOffset At, string AgentId, string Path, string? OldValue, string? NewValue, string Reason);
