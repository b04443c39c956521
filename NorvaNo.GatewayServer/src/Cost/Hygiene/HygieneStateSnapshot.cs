namespace NorvaNo.GatewayServer.Cost.Hygiene;

/// <summary>Whether context hygiene was verified in force for an agent, and when.</summary>
public sealed record HygieneStateSnapshot(string? AgentId, bool Verified, DateTimeOffset? VerifiedAt);
