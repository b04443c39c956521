using System.Text.Json;
using NorvaNo.Contracts.Cost;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// The applied fallback chain: the profile-shaped preferred-model ring.
/// <para>
/// ChainSummary is config metadata — safe to persist in a snapshot.
/// </para>
/// </summary>
public sealed record RoutingChainStatus
{
    /// <summary>Primary (the first entry), or null if the chain is empty.</summary>
    public string? Primary { get; init; }

    /// <summary>Fallbacks after the primary, in order.</summary>
    public IReadOnlyList<string> Fallbacks { get; init; } = [];

    /// <summary>Chain-level warnings (e.g. a tier with no usable entry).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>Applied-state view for one agent (status surface).</summary>
public sealed record RoutingAgentStatus
{
    /// <summary>Agent id.</summary>
    public required string AgentId { get; init; }

    /// <summary>When the orchestrator last changed this agent.</summary>
    public DateTimeOffset? LastChangeAt { get; init; }

    /// <summary>The values the orchestrator currently owns in the agent file.</summary>
    public required IReadOnlyDictionary<string, string> AppliedValues { get; init; }

    // NOTE: the applied-state view deliberately carries NO engine fingerprint.
    // Fingerprints moved into the OrchestratorApplyStateSet buckets
    // (OrchestratorStateSets), reached through the separately-authorized
    // state-sets endpoint; all of one agent's sets share an engine, and that
    // engine is no longer a pre-image-memory coordinate, so the information is
    // not dropped — just split. None of this is persisted in a snapshot.
}

/// <summary>One orchestrator-applied change (the adjustment log / cost-event base).</summary>
/// <param name="At">When the change was applied.</param>
/// <param name="AgentId">Affected agent.</param>
/// <param name="Path">What changed (e.g. "cost.preferred.large").</param>
/// <param name="OldValue">Previous effective value (null if unset before).</param>
/// <param name="NewValue">New value, or null when an empty chain cleared it.</param>
/// <param name="Reason">Human/LLM-readable why (profile, trigger, winner).</param>
public sealed record RoutingAdjustment
{
    /// <summary>When.</summary>
    public required DateTimeOffset At { get; init; }

    /// <summary>Affected agent.</summary>
    public required string AgentId { get; init; }

    /// <summary>What changed.</summary>
    public required string Path { get; init; }

    /// <summary>Previous value.</summary>
    public string? OldValue { get; init; }

    /// <summary>New value.</summary>
    public string? NewValue { get; init; }

    /// <summary>Why.</summary>
    public required string Reason { get; init; }
}
