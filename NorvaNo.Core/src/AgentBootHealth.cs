namespace NorvaNo.Core;

/// <summary>One agent's health row, reported at the end of the supervised startup.</summary>
public sealed record AgentBootHealth
{
    public required string AgentId { get; init; }
    public required string DisplayName { get; init; }
    public required AgentBootOutcome Outcome { get; init; }
    public string? Detail { get; init; }
    public bool IsHealthy => Outcome == AgentBootOutcome.Healthy;
}
