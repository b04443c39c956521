/*
 * A closed set of tool-check outcomes. The private constructor allows only the three nested
 * records to derive, each holding a non-blank tool name, and Deny also holds a reason.
 */
namespace NorvaNo.Bootstrap.Core.Policy;
public abstract record IntegrationToolDecision
{
    private IntegrationToolDecision(string toolName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ToolName = toolName;
    }

    public string ToolName { get; }

    public sealed record Allow(string ToolName) : IntegrationToolDecision(ToolName);
    public sealed record RequireApproval(string ToolName) : IntegrationToolDecision(ToolName);
    public sealed record Deny(string ToolName, string Reason) : IntegrationToolDecision(ToolName);
}
