/*
 * Holds the body of a context hygiene policy update and copies each field, unchanged, into a
 * HermesContextHygienePlan through ToPlan.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesContextHygiene;

/// <summary>Update body for the context hygiene policy endpoints.</summary>
public sealed record HermesContextHygieneSettingsUpdateRequest
{
    /// <summary>
    /// Not nullable, so a request that leaves it unset carries false, and ToPlan turns that into a
    /// disabled plan.
    /// </summary>
    public bool EnableHygiene { get; init; }

    /// <summary>
    /// Nullable fields stay null in the plan rather than being given a value here.
    /// </summary>
    public double? Threshold { get; init; }

    public double? TargetRatio { get; init; }

    public int? ProtectFirstN { get; init; }

    public int? ProtectLastN { get; init; }

    public int? HardMessageLimit { get; init; }

    /// <summary>Returns the plan described by this request.</summary>
    public HermesContextHygienePlan ToPlan() => new()
    {
        Enabled = EnableHygiene,
        Threshold = Threshold,
        TargetRatio = TargetRatio,
        ProtectFirstN = ProtectFirstN,
        ProtectLastN = ProtectLastN,
        HardMessageLimit = HardMessageLimit,
    };
}
