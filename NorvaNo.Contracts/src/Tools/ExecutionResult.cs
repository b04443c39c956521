namespace NorvaNo.Contracts.Tools;

/// <summary>
/// The executor's result for one run: output or error, and how long the action took.
/// </summary>
public sealed record ExecutionResult
{
    public required string CorrelationId { get; init; }
    public required bool Success { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }
    public long DurationMs { get; init; }
}
