namespace NorvaNo.Core;

/// <summary>Per-agent outcome of a selective restart pass — what we touched and whether it came back.</summary>
public sealed record AgentRestartResult
{
    public required string AgentId { get; init; }
    /// <summary>
    /// Success alone decides the outcome; Error is optional and may be null even when Success is
    /// false.
    /// </summary>
    public required bool Success { get; init; }
    public string? Error { get; init; }
}
