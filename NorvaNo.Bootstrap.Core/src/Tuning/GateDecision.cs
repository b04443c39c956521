namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// One single-key answer from <see cref="CatalogWriteGate.Evaluate"/>.
/// Carries no message strings beyond the user-facing <see cref="Reason"/> - the
/// decision itself is structured so every call site branches on data, not prose.
/// </summary>
public sealed record GateDecision
{
    public required GateVerdict Verdict { get; init; }

    /// <summary>
    /// User-facing explanation. Empty for a plain <see cref="GateVerdict.Allow"/>.
    /// </summary>
    public string Reason { get; init; } = "";

    public VersionMatch VersionMatch { get; init; } = VersionMatch.Unknown;

    public HotReloadClass HotReloadClass { get; init; } = HotReloadClass.Unknown;

    /// <summary>
    /// Set only when the requested key was a <see cref="DeprecatedAlias"/> - names the
    /// preferred current key to write instead, for the call site to surface.
    /// </summary>
    public string? RedirectKey { get; init; }

    /// <summary>
    /// Cause taxonomy for a <see cref="GateVerdict.Confirm"/> verdict -
    /// consumed by the Tuning Inspector panel so each guidance message
    /// is a direct, testable branch on data rather than re-derived from prose or from the tier
    /// alone. <see cref="ConfirmCause.None"/> for every non-Confirm verdict.
    /// </summary>
    public ConfirmCause ConfirmCause { get; init; } = ConfirmCause.None;

    /// <summary>
    /// A plain Allow carries no reason, redirect or confirm cause, leaving their defaults in place.
    /// </summary>
    public static GateDecision Allow(HotReloadClass hotReloadClass, VersionMatch version)
        => new() { Verdict = GateVerdict.Allow, HotReloadClass = hotReloadClass, VersionMatch = version };

    /// <summary>
    /// Only this factory can set RedirectKey; the gate supplies it for deprecated aliases.
    /// </summary>
    public static GateDecision AllowWithFlag(
        string reason,
        HotReloadClass hotReloadClass,
        VersionMatch version,
        string? redirectKey = null)
        => new()
        {
            Verdict = GateVerdict.AllowWithFlag,
            Reason = reason,
            HotReloadClass = hotReloadClass,
            VersionMatch = version,
            RedirectKey = redirectKey,
        };

    /// <summary>
    /// The cause defaults to None, so callers of Confirm must pass one for the panel to tell
    /// confirm reasons apart.
    /// </summary>
    public static GateDecision Confirm(
        string reason,
        HotReloadClass hotReloadClass,
        VersionMatch version,
        ConfirmCause cause = ConfirmCause.None)
        => new()
        {
            Verdict = GateVerdict.Confirm,
            Reason = reason,
            HotReloadClass = hotReloadClass,
            VersionMatch = version,
            ConfirmCause = cause,
        };

    /// <summary>
    /// Block never carries a redirect key or confirm cause.
    /// </summary>
    public static GateDecision Block(string reason, HotReloadClass hotReloadClass, VersionMatch version)
        => new() { Verdict = GateVerdict.Block, Reason = reason, HotReloadClass = hotReloadClass, VersionMatch = version };
}
