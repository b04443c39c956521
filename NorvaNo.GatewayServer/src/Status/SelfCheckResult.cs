namespace NorvaNo.GatewayServer.Status;

/// <summary>One named self-check and whether it passed.</summary>
public sealed record SelfCheckResult(string Name, bool Passed);
