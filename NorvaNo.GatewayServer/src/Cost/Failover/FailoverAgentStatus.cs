namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>The failover values the tuning owns in one agent's config.</summary>
public sealed record FailoverAgentStatus(string AgentId, DateTimeOffset? LastChangeAt, IReadOnlyDictionary<string, string> AppliedValues);
