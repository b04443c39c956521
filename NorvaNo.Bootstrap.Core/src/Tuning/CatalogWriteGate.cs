using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// The single authoritative write/apply gate for tuning constants.
/// Owns provenance + audit-verdict + version handling so no other call site needs
/// to. A pure function of its inputs: no file IO, no events, no adapter calls, no globals.
/// </summary>
public static class CatalogWriteGate
{
    /// <summary>
    /// Unlike the provider's pattern, this one is anchored at the start and allows a single
    /// component, so "12" is a token but "build 1.2" is not.
    /// </summary>
    private static readonly Regex VersionToken = new(
        @"^\s*v?(?<num>\d+(?:\.\d+)*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Decides the outcome of a proposed write of <paramref name="proposedValue"/> for
    /// <paramref name="agent"/>/<paramref name="key"/> (e.g. {@code "openclaw.session.maxConcurrent"}).
    /// </summary>
    public static GateDecision Evaluate(
        TuningAgent agent,
        string key,
        JsonElement proposedValue,
        string? runningVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // The version comparison is computed first so every decision, including blocks, reports
        // it.
        VersionMatch versionMatch = CompareVersion(runningVersion, TuningCatalog.AuditedVersion(agent));

        // Order matters: an unknown key is blocked unless it is a deprecated alias, which is
        // flagged with a redirect instead.
        if (!TuningCatalog.TryGet(agent, key, out TuningConfigKey entry))
        {
            if (TuningCatalog.TryGetDeprecatedAlias(agent, key, out DeprecatedAlias alias))
            {
                string redirect = string.IsNullOrWhiteSpace(alias.New)
                    ? "the current key"
                    : $"'{alias.New}'";
                return GateDecision.AllowWithFlag(
                    $"'{key}' is a legacy alias - prefer {redirect}.",
                    HotReloadClass.Unknown,
                    versionMatch,
                    redirectKey: alias.New);
            }

            return GateDecision.Block(
                $"'{key}' is not in the {agent} tuning catalog - never write a fully blind key.",
                HotReloadClass.Unknown,
                versionMatch);
        }

        HotReloadClass hotReload = entry.HotReloadClass;

        // Phantom entries are blocked before the range check, so their value is never examined.
        if (IsPhantom(entry.AuditVerdict))
            return GateDecision.Block(
                "audit verdict is 'phantom' - no code read-site; writing this key does nothing.",
                hotReload,
                versionMatch);

        RangeCheck rangeCheck = RangeConstraint.Parse(entry.ValidValuesOrRange).Check(proposedValue);
        if (rangeCheck == RangeCheck.Violation)
            return GateDecision.Block(
                "value is outside the audited range: " + entry.ValidValuesOrRange,
                hotReload,
                versionMatch);
        // An unparseable range asks for confirmation rather than blocking, and takes precedence
        // over any provenance outcome.
        if (rangeCheck == RangeCheck.CannotParse)
            return GateDecision.Confirm(
                "range spec could not be parsed with confidence ('" + entry.ValidValuesOrRange + "') - verify before writing.",
                hotReload,
                versionMatch,
                ConfirmCause.RangeUnparseable);

        // Provenance is matched after trimming and lower-casing, and a null provenance falls to
        // the unknown-provenance confirm branch.
        switch ((entry.Provenance ?? "").Trim().ToLowerInvariant())
        {
            case "unverifiable":
                return GateDecision.Confirm(
                    "provenance is 'unverifiable' - behavior unknown (not proven harmful); confirm before writing.",
                    hotReload,
                    versionMatch,
                    ConfirmCause.ProvenanceUnverifiable);
            case "docs":
                return GateDecision.Confirm(
                    "provenance is 'docs' (unverified) - the documented default may be wrong; verify / dry-run first.",
                    hotReload,
                    versionMatch,
                    ConfirmCause.ProvenanceDocs);
            // Only a full version match removes the warning wording; Unknown and Mismatch both get
            // the "may not be present" text.
            case "code_only":
                return GateDecision.AllowWithFlag(
                    versionMatch == VersionMatch.Match
                        ? "undocumented (code_only) - pinned to the audited version."
                        : "undocumented (code_only) - pinned to the audited version, and may not be present on your running build.",
                    hotReload,
                    versionMatch);
            case "verified_in_code":
                // An exact version match is the only path to a plain Allow.
                return versionMatch == VersionMatch.Match
                    ? GateDecision.Allow(hotReload, versionMatch)
                    : GateDecision.AllowWithFlag(
                        "verified in code, but the audited version differs from your running build (advisory).",
                        hotReload,
                        versionMatch);
            default:
                return GateDecision.Confirm(
                    "provenance is unknown - verify before writing.",
                    hotReload,
                    versionMatch,
                    ConfirmCause.ProvenanceUnknown);
        }
    }

    /// <summary>
    /// Pure version comparison. Both sides are reduced to their dotted-numeric token first
    /// - this function never shells out. An absent running version is
    /// <see cref="VersionMatch.Unknown"/>, never a guess. A present running version that
    /// carries no readable numeric token at all is likewise <see cref="VersionMatch.Unknown"/>
    /// - never a guess, and never a mismatch (nothing was compared).
    /// </summary>
    internal static VersionMatch CompareVersion(string? running, string? audited)
    {
        // ExtractToken returns null rather than empty, so a missing or token-less version on
        // either side gives Unknown, not Mismatch.
        string? have = ExtractToken(running);
        string? want = ExtractToken(audited);
        if (have is null || want is null)
            return VersionMatch.Unknown;

        // Comparison is textual, so "1.2" and "1.2.0" count as a mismatch.
        return string.Equals(have, want, StringComparison.Ordinal)
            ? VersionMatch.Match
            : VersionMatch.Mismatch;
    }

    private static string? ExtractToken(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        Match match = VersionToken.Match(version);
        return match.Success ? match.Groups["num"].Value : null;
    }

    private static bool IsPhantom(string? auditVerdict)
        => string.Equals(auditVerdict?.Trim(), "phantom", StringComparison.OrdinalIgnoreCase);
}
