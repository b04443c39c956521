using NorvaNo.Contracts.Cost;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// The three tier <b>normalization</b> profiles. These are
/// NOT a second set of rules: they are three *policies* over the ONE
/// <see cref="Tiers.TierResolver"/> chain. The difference is only how
/// "baseline" (what the agent configured per tier) is treated:
/// <list type="bullet">
///   <item><description><b>Conservative</b> keeps the baseline as primary and
///   only ever appends a short secondary fallback (at most one); it is not
///   capped at the baseline.</description></item>
///   <item><description><b>Balanced</b> does not pin the baseline as primary but
///   allows a small SAFE fallback ring, and it is a hard CAP: the agent is never
///   given MORE than its configured baseline (security).</description></item>
///   <item><description><b>Aggressive</b> repairs a degenerate baseline by
///   synthesizing the recommended safe chain. It explicitly exceeds the
///   baseline cap (an accepted exception).</description></item>
/// </list>
/// Security floors are enforced safety AFTER the chain and are never
/// displaced by any profile.
/// </summary>
public static class RoutingProfiles
{
    /// <summary>
    /// Fallback ring size per the plan ("непыхтяще короткий ряд"). Balanced
    /// uses it verbatim; Conservative uses 1; Aggressive's ring is synthesized
    /// (the balanced/recommended chain for the tier).
    /// </summary>
    public const int BalancedFallbackCap = 3;

    /// <summary>
    /// This keeps the baseline as primary with at most one appended fallback and no cap. For
    /// example, baseline A plus a chain of B, C gives A, B.
    /// </summary>
    public static readonly RoutingProfileSpec Conservative = new()
    {
        Kind = TierRoutingProfile.Conservative,
        KeepBaselineAsPrimary = true,
        CapAtBaseline = false,
        MaxFallbacks = 1,
    };

    /// <summary>
    /// This is the only profile with CapAtBaseline set. Its ring is limited to BalancedFallbackCap
    /// entries from providers the agent configured.
    /// </summary>
    public static readonly RoutingProfileSpec Balanced = new()
    {
        Kind = TierRoutingProfile.Balanced,
        KeepBaselineAsPrimary = false,
        CapAtBaseline = true,
        MaxFallbacks = BalancedFallbackCap,
    };

    /// <summary>
    /// int.MaxValue means the ring size is unbounded. Callers should only compare against it, never
    /// size anything by it.
    /// </summary>
    public static readonly RoutingProfileSpec Aggressive = new()
    {
        Kind = TierRoutingProfile.Aggressive,
        KeepBaselineAsPrimary = false,
        CapAtBaseline = false,
        MaxFallbacks = int.MaxValue,
    };

    /// <summary>
    /// Any value other than Conservative or Aggressive falls back to Balanced, so an unknown
    /// profile still gets the baseline cap.
    /// </summary>
    public static RoutingProfileSpec Get(TierRoutingProfile profile) => profile switch
    {
        TierRoutingProfile.Conservative => Conservative,
        TierRoutingProfile.Aggressive => Aggressive,
        _ => Balanced,
    };
}
