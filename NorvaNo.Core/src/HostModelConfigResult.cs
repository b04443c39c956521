namespace NorvaNo.Core;

/// <summary>Result of setting the agent host's main model.</summary>
public sealed record HostModelConfigResult
{
    public required bool Success { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public bool RequiresRestart { get; init; }
}
