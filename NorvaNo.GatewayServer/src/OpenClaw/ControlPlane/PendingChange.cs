using System.Text.Json.Nodes;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// One config value the write tool wants to land. The tools themselves don't
/// talk to the gateway — they queue these against a conversation and let the
/// orchestrator flush once, so three "add an agent at the end of the turn"
/// calls collapse into one <c>config.patch</c> rather than three restarts.
/// </summary>
public sealed record PendingChange
{
    /// <summary>Dotted path inside openclaw.json (e.g. "agents.list" or "models.providers.anthropic").</summary>
    public required string Path { get; init; }

    /// <summary>The value to write. Leaf values and subtree replacements use the same shape.</summary>
    public JsonNode? DesiredValue { get; init; }

    /// <summary>Why this change was queued, surfaced in the apply summary and audit trail.</summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Agent id whose chat tool call queued this change. Null when the change
    /// wasn't agent-initiated — NorvaNo's own backfill and node-trust
    /// reconciliation leave it blank so those writes are always permitted.
    /// The queue's agent-scope filter only rejects agent-queued changes that
    /// target another agent's namespace; un-attributed changes pass through.
    /// </summary>
    public string? AgentId { get; init; }
}
