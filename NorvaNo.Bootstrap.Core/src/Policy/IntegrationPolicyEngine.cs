using System;
using System.Collections.Generic;

namespace NorvaNo.Bootstrap.Core.Policy;

/// <summary>
/// Evaluates a tool name against an <see cref="IntegrationPolicy"/>.
/// Tools not present in the map use the policy's default mode.
/// <see cref="ToolPolicyMode.RequireApproval"/> yields
/// <see cref="IntegrationToolDecision.RequireApproval"/>.
/// </summary>
public sealed class IntegrationPolicyEngine
{
    private readonly IntegrationPolicy _policy;

    public IntegrationPolicyEngine(IntegrationPolicy policy)
    {
        // The map is copied into a new dictionary, so later changes to the caller's map do not
        // change decisions.
        ArgumentNullException.ThrowIfNull(policy);
        // Defensive copy of the map with ordinal comparison so callers
        // cannot mutate exact-match entries after construction and
        // get inconsistent decisions.
        var tools = new Dictionary<string, ToolPolicyMode>(
            policy.Tools, StringComparer.Ordinal);
        // The with-expression keeps the caller's Version, IntegrationId and Default and swaps in
        // only the copied map.
        _policy = policy with { Tools = tools };
    }

    public IntegrationPolicy Policy => _policy;

    /// <summary>
    /// Looks up <paramref name="toolName"/> in the policy map. Falls back
    /// to the policy default when the tool is not listed.
    /// </summary>
    public IntegrationToolDecision Evaluate(string toolName)
    {
        // Null, empty or whitespace names throw instead of silently taking the default mode.
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);

        // An explicit entry wins even when it is stricter or looser than Default.
        var mode = _policy.Tools.TryGetValue(toolName, out var explicitMode)
            ? explicitMode
            : _policy.Default;

        // A mode value outside the enum, such as one cast from an integer, throws instead of
        // falling through to allow.
        return mode switch
        {
            ToolPolicyMode.Allow => new IntegrationToolDecision.Allow(toolName),
            ToolPolicyMode.RequireApproval => new IntegrationToolDecision.RequireApproval(toolName),
            ToolPolicyMode.Deny => new IntegrationToolDecision.Deny(
                toolName,
                $"Tool '{toolName}' is denied by the current integration policy."),
            _ => throw new InvalidOperationException(
                $"Unknown policy mode '{mode}' for tool '{toolName}'."),
        };
    }
}
