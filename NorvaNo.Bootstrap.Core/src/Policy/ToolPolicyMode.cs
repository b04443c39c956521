namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// What a tool call gets under an integration policy (YAML: allow, require_approval, deny).
/// </summary>
public enum ToolPolicyMode
{
    Allow,
    RequireApproval,
    Deny,
}
