namespace NorvaNo.GatewayServer.Audit;

/// <summary>The outcome of a chain check: valid or not, how many events, and where it broke.</summary>
public sealed record ChainIntegrityResult(bool IsValid, int EventCount, long? BrokenAtSequence = null);
