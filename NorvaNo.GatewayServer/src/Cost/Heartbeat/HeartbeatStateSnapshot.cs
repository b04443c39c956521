namespace NorvaNo.GatewayServer.Cost.Heartbeat;

/// <summary>Whether heartbeat collapse was verified in force for an agent, and when.</summary>
public sealed record HeartbeatStateSnapshot(string? AgentId, bool Verified, DateTimeOffset? VerifiedAt);
