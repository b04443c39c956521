using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// The outcome of flushing the pending-change queue. Never thrown as an
/// exception on a bad request — the per-change split in the return is the
/// point. An above-criticality change doesn't fail the flush; it just goes into
/// <see cref="Deferred"/> while the rest succeed.
/// </summary>
public sealed record ConfigFlushResult
{
    /// <summary>
    /// One result per queued change, in the order they were queued. Every
    /// change the caller asked for appears here.
    /// </summary>
    public required IReadOnlyList<ConfigChangeResult> Results { get; init; }

    /// <summary>
    /// A single <c>config.patch</c> call was actually issued (so <see cref="PatchHash"/>
    /// would then be populated). False when nothing flushable remained, or the
    /// whole flush was blocked before reaching the gateway.
    /// </summary>
    public bool PatchIssued { get; init; }

    /// <summary>
    /// Config base-hash echoed on the <c>config.changed</c> broadcast the patch
    /// triggered. Useful for correlating the agent's own write with the
    /// gateway's later reload notice. Null when <see cref="PatchIssued"/> is false.
    /// </summary>
    public string? PatchHash { get; init; }

    /// <summary>
    /// Non-null when the whole flush could not proceed — gateway-unreachable
    /// reasons, validation failure, etc. Individual
    /// outcomes still go in <see cref="Results"/> so the caller always sees
    /// which changes were at least considered.
    /// </summary>
    public string? BlockedReason { get; init; }

    // ── Auto-healing audit ───────────────────────────────────────────────────

    /// <summary>
    /// Changes that were healed automatically during this flush.
    /// Empty means no change was healed this flush.
    /// </summary>
    public IReadOnlyList<ConfigChangeResult> Healed { get; init; } = [];

    /// <summary>
    /// Populated when the flush was blocked because the existing
    /// <c>openclaw.json</c> has a disk-level invalid config — something that
    /// would make <c>config.patch</c> reject regardless of what we add. The
    /// controller surfaces <c>openclaw_config_foreign_invalid</c> to the UI
    /// with a link to <c>openclaw doctor</c>, rather than a generic apply
    /// error. Null when the flush wasn't blocked on a foreign-config issue.
    /// </summary>
    public ForeignConfigRejection? ForeignRejection { get; init; }

    /// <summary>Empty flush (nothing queued and nothing protected).</summary>
    public static ConfigFlushResult Empty { get; } = new()
    {
        Results = [],
        PatchIssued = false
    };

    /// <summary>
    /// Each view re-filters Results on every enumeration; nothing is cached, so materialize once if
    /// it is read repeatedly.
    /// </summary>
    public IEnumerable<ConfigChangeResult> Applied =>
        Results.Where(static r => r.Outcome == ConfigChangeOutcome.Applied);

    /// <summary>
    /// A change shows up in exactly one of these views, because each filters on a single Outcome
    /// value.
    /// </summary>
    public IEnumerable<ConfigChangeResult> SkippedRestart =>
        Results.Where(static r => r.Outcome == ConfigChangeOutcome.SkippedRestart);

    public IEnumerable<ConfigChangeResult> SkippedNoop =>
        Results.Where(static r => r.Outcome == ConfigChangeOutcome.SkippedNoop);

    public IEnumerable<ConfigChangeResult> Deferred =>
        Results.Where(static r => r.Outcome == ConfigChangeOutcome.Deferred);

    public IEnumerable<ConfigChangeResult> Failed =>
        Results.Where(static r => r.Outcome == ConfigChangeOutcome.Failed);

    /// <summary>
    /// Turns every given change into a Deferred result carrying the block reason as its Detail,
    /// keeping the caller's order. PatchIssued stays false and PatchHash null, since no patch
    /// reached the gateway.
    /// </summary>
    public static ConfigFlushResult Blocked(
        string reason,
        IReadOnlyList<PendingChange> deferred) =>
        new()
        {
            Results = deferred.Select(c => new ConfigChangeResult
            {
                Path = c.Path,
                Outcome = ConfigChangeOutcome.Deferred,
                NewValue = c.DesiredValue,
                Detail = reason,
                AgentId = c.AgentId
            }).ToArray(),
            BlockedReason = reason
        };
}

/// <summary>
/// Populated when <see cref="ConfigFlushResult.ForeignRejection"/> is set —
/// OpenClaw rejected the changes because its own config file had an invalid
/// value somewhere that's unrelated to our queue. Carries the raw validation
/// detail for the UI so the "fix it in OpenClaw" banner can quote it.
/// </summary>
public sealed record ForeignConfigRejection
{
    /// <summary>Dotted config path OpenClaw reported as invalid.</summary>
    public required string Path { get; init; }

    /// <summary>The validation message OpenClaw returned, verbatim where known.</summary>
    public required string Detail { get; init; }

    /// <summary>Human-readable summary of the rejection.</summary>
    public string Message =>
        $"OpenClaw rejected the change because its existing config is invalid at {Path}: {Detail}";
}
