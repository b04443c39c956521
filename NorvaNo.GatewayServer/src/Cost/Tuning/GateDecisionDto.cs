namespace NorvaNo.GatewayServer.Cost.Tuning;

/// <summary>A tuning gate's decision (NorvaNo.Bootstrap.Core's Tuning.GateDecision) as the status surfaces show it.</summary>
public sealed record GateDecisionDto
{
    public required string Verdict { get; init; }
    public string Reason { get; init; } = "";
    public required string VersionMatch { get; init; }
    public required string HotReloadClass { get; init; }
}
