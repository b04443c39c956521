namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// The end state of a single <see cref="PendingChange"/> during a flush.
/// The write tool always hears back about everything it asked to change,
/// whether the change was applied, was already present, was deferred
/// behind restart policy, or failed validation.
/// </summary>
public sealed record ConfigChangeResult
{
    /// <summary>
    /// Dotted config path copied from the queued change, so results can be matched back to what was
    /// asked for.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Decides which of the filtered views on the flush result this entry lands in.
    /// </summary>
    public required ConfigChangeOutcome Outcome { get; init; }

    /// <summary>The value found at the path before this change, if any.</summary>
    public System.Text.Json.Nodes.JsonNode? OldValue { get; init; }

    /// <summary>The value now at the path. Absent when the change was <see cref="ConfigChangeOutcome.Failed"/>.</summary>
    public System.Text.Json.Nodes.JsonNode? NewValue { get; init; }

    /// <summary>
    /// Human-readable detail:
    /// - Deferred  — what restart or gateway action is needed to activate it.
    /// - Failed    — the validation error.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Carried over from the queued change; null for changes that were not agent-initiated.
    /// </summary>
    public string? AgentId { get; init; }
}
