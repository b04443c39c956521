namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// The pipeline's answer: Outcome is "executed", "execution_failed", "pending_approval" or
/// "denied"; ExecutionResult holds the executor's output when the action ran.
/// </summary>
public sealed class ToolDecisionResult
{
    public string CorrelationId { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string? Message { get; init; }
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public string? CanonicalActionHash { get; init; }
    public string? ApprovalId { get; init; }
    public bool IsAccessGrant { get; init; }
    public string? ExecutionResult { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
