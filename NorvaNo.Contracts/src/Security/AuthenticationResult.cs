/*
 * Authentication outcome. Only IsAuthenticated is required; the agent and failure details are
 * optional.
 */
namespace NorvaNo.Contracts.Security;

public sealed record AuthenticationResult
{
    public required bool IsAuthenticated { get; init; }
    public string? AgentId { get; init; }
    public string? FailureReason { get; init; }
}
