using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// A deprecated / alias relationship between tuning config names.
/// The lineage is preserved as cataloged truth — an alias is never silently
/// erased.
/// </summary>
public sealed record DeprecatedAlias
{
    /// <summary>The deprecated / aliased name.</summary>
    public required string Old { get; init; }
    /// <summary>The canonical replacement name (null when the alias was retired with no successor).</summary>
    public string? New { get; init; }
    /// <summary>What this entry is (e.g. alias, deprecated, rename).</summary>
    public string Kind { get; init; }
    /// <summary>Short note on the relationship.</summary>
    public string Note { get; init; }
    /// <summary>Where in the source this alias was derived from.</summary>
    public string Provenance { get; init; }
}

/// <summary>
/// One cataloged tuning configuration key.
/// </summary>
/// <remarks>
/// The extraction pipeline (CatalogParser) maps known fields onto the named
/// properties below and always keeps the entire raw per-key object in
/// <see cref="Extra"/>, so unknown/forward-compatible fields survive
/// untouched.
/// </remarks>
public sealed record TuningConfigKey
{
    /// <summary>The config key name (required, non-empty).</summary>
    public required string Key { get; init; }

    /// <summary>The cataloged agent the key tunes (envoy, ios, mcp-gateway, ...).</summary>
    public TuningAgent Agent { get; init; }

    /// <summary>The audited upstream version this key was catalogued against (may be empty).</summary>
    public string AuditedVersion { get; init; } = "";

    /// <summary>Provenance: audited-catalog / withheld-block / source-reference / post-audit-closure / ...</summary>
    public string? Provenance { get; init; }

    /// <summary>Audit verdict: tunable / metadata-only / context / source-reference / ...</summary>
    public string? AuditVerdict { get; init; }

    /// <summary>Value type (proto-int-any, proto-bool, int, size, duration, enum, ...).</summary>
    public string? Type { get; init; }

    /// <summary>Configuration scope (global/listener/route/runtime/...).</summary>
    public string? Scope { get; init; }

    /// <summary>Valid value / range description (free-form string, may be null).</summary>
    public string? ValidValuesOrRange { get; init; }

    /// <summary>Operator-facing description.</summary>
    public string? Description { get; init; }

    /// <summary>Cataloged performance impact.</summary>
    public string? PerformanceImpact { get; init; }

    /// <summary>Cataloged stability / resilience impact.</summary>
    public string? Stability { get; init; }

    /// <summary>Key interactions (handled by deterministic normalization in CatalogNormalizer).</summary>
    public IReadOnlyList<string> Interactions { get; init; } = Array.Empty<string>();

    /// <summary>Source paths the audit read this key from (handled by CatalogNormalizer).</summary>
    public IReadOnlyList<string> SourcePaths { get; init; } = Array.Empty<string>();

    /// <summary>Raw catalog default value as an opaque JSON element (may be any JSON kind).</summary>
    public JsonElement Default { get; init; }

    /// <summary>
    /// Compatibility shim for callers that treat the catalog default as a
    /// string-or-null. Returns the raw element text when the element is not
    /// a JSON string so the default is never silently erased; returns null
    /// only when the catalog gave no default at all.
    /// </summary>
    public string? DefaultString => Default.ValueKind switch
    {
        JsonValueKind.String => Default.GetString(),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ => Default.GetRawText()
    };

    /// <summary>Typed view of hot_reload_value.class; <see cref="HotReloadClass.Unknown"/> for a missing/unmapped class.</summary>
    public HotReloadClass HotReloadClass { get; init; } = HotReloadClass.Unknown;

    /// <summary>The catalog's raw hot_reload_value.class text (may be null when the catalog gave none).</summary>
    public string? HotReloadClassRaw { get; init; }

    /// <summary>extract-operator-tuning.py detail; null for catalog-sourced tiers.</summary>
    public string? HotReloadDetail { get; init; }

    /// <summary>Raw hot_reloadable element for callers that need the bare flag.</summary>
    public JsonElement HotReloadableRaw { get; init; } = default;

    /// <summary>
    /// All cataloged fields preserved verbatim as raw JSON:
    /// security_relevant, schema_path, conflicts, since_version, and any field this
    /// domain has not modeled above. Never rewrites upstream truth.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Extra { get; init; }
        = new Dictionary<string, JsonElement>();

    /// <summary>Whether the catalog marked this key security-relevant, or null when unstated.</summary>
    public bool? SecurityRelevant => TryExtra("security_relevant") is { ValueKind: JsonValueKind.True or JsonValueKind.False } element
        ? element.GetBoolean()
        : null;

    /// <summary>Configuration key schema path, when the catalog provides one.</summary>
    public string? SchemaPath => TryExtraString("schema_path");

    /// <summary>Release the key first appeared in, when stated.</summary>
    public string? SinceVersion => TryExtraString("since_version");

    /// <summary>The catalog's declared conflict relationships, when present.</summary>
    public JsonElement? Conflicts => TryExtra("conflicts");

    /// <summary>The preserved raw value of a forward-compatible catalog field, or null when absent.</summary>
    public JsonElement? TryExtra(string field) =>
        Extra.TryGetValue(field, out var value) ? value : null;

    /// <summary>
    /// Yields a string only when the preserved element is a JSON string; a number, bool or object
    /// under the same field gives null rather than its raw text, unlike DefaultString.
    /// </summary>
    private string? TryExtraString(string field)
    {
        // TryExtra returns null for an absent field, and the property pattern below fails on null,
        // so a missing field and a non-string field both end as null.
        var element = TryExtra(field);
        // A default JsonElement has ValueKind Undefined, so it also falls through to null here
        // without throwing from GetString.
        return element is { ValueKind: JsonValueKind.String }
            ? element.Value.GetString()
            : null;
    }
}
