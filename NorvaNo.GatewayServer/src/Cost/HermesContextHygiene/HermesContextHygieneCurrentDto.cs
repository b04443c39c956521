using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesContextHygiene;

/// <summary>
/// What's actually on disk in <c>~/.hermes/config.yaml</c> right now — read by the
/// orchestrator on demand, never re-derived from the agent bootstrap plan.
/// </summary>
public sealed record HermesContextHygieneCurrentDto
{
    /// <summary>
    /// Unlike the settings snapshot, this record has no enable flag and no UpdatedAt, because it
    /// reflects only the values found in the live config.
    /// </summary>
    public double? Threshold { get; init; }

    public double? TargetRatio { get; init; }

    public int? ProtectFirstN { get; init; }

    public int? ProtectLastN { get; init; }

    public int? HardMessageLimit { get; init; }

    /// <summary>
    /// Nulls carry over from the state unchanged, so a field absent from the live config shows as
    /// null here.
    /// </summary>
    public static HermesContextHygieneCurrentDto From(HermesContextHygieneState state) => new()
    {
        Threshold = state.Threshold,
        TargetRatio = state.TargetRatio,
        ProtectFirstN = state.ProtectFirstN,
        ProtectLastN = state.ProtectLastN,
        HardMessageLimit = state.HardMessageLimit,
    };
}
