using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Slims the authoritative openclaw.json JSON Schema into the bundled, diff-friendly
/// openclaw-slim.schema.json. Pure, allocation-bounded JsonNode tree walk (no reflection,
/// no I/O): <see cref="Generate(JsonObject)"/> takes the parsed full schema and returns the slim
/// document plus advisory warnings for any curated path that drifted away.
/// </summary>
/// <remarks>
/// <para>
/// Curated paths are dot-joined property paths into the schema's root object
/// (see <see cref="CuratedPaths"/>). Each resolved node is normalised:
/// </para>
/// <list type="bullet">
/// <item><c>type</c> — single type string; multi-type is <c>"union"</c> (full list in
///        <c>union</c>); a nullable branch is stripped to <c>nullable: true</c>.</item>
/// <item><c>enum</c> — literal values from a direct keyword or a <c>z.enum()</c>/<c>z.literal()</c>
///        <c>anyOf</c>; <c>title</c>/<c>description</c>/<c>default</c> lift from the node or
///        its value-bearing branch (the schema carries them beside <c>anyOf</c> for some keys).</item>
/// <item><c>union</c> — the structural member <c>type</c>s, only when more than one survives.</item>
/// <item><c>min</c>/<c>max</c> — lifted from <c>minimum</c>/<c>exclusiveMinimum</c> and
///        <c>maximum</c>/<c>exclusiveMaximum</c>.</item>
/// <item><c>section</c>/<c>order</c> — UI grouping derived from the root key, plus the path's
///        declaration position in <see cref="CuratedPaths"/>.</item>
/// </list>
/// <para>
/// A curated path that no longer exists (renamed/removed since curation) is skipped and
/// reported in <see cref="GenerationResult.Warnings"/> rather than failing the generation.
/// </para>
/// </remarks>
public static class OpenClawSlimSchemaGenerator
{
    /// <summary>
    /// The deeply-nested, high-value openclaw.json keys the slim schema covers, in the UI's
    /// declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> CuratedPaths =
    [
        // Concurrency and timeout tuning.
        "agents.defaults.maxConcurrent",
        "agents.defaults.subagents.maxConcurrent",
        "agents.defaults.timeoutSeconds",
        "agents.defaults.compaction.timeoutSeconds",
        // Context pruning thresholds.
        "agents.defaults.contextPruning.ttl",
        // Command policy.
        "commands.restart",
        "commands.ownerDisplay",
        "commands.native",
        // Tool enablement and tuning.
        "tools.web.search.enabled",
        "tools.web.search.timeoutSeconds",
        "tools.web.fetch.enabled",
        // Browser settings.
        "browser.enabled",
        "browser.headless",
        // Auto-update cadence.
        "update.auto.enabled",
        // Diagnostics and logging levels.
        "diagnostics.enabled",
        "logging.level",
        // MCP server settings.
        "mcp.sessionIdleTtlMs",
    ];

    /// <summary>
    /// The typed slim document plus any non-fatal resolution warnings.
    /// </summary>
    /// <param name="Slim">The generated slim root (ordered per-path entries).</param>
    /// <param name="Warnings">Advisory curation-drift warnings; empty on a healthy regeneration.</param>
    public sealed record GenerationResult(JsonObject Slim, IReadOnlyList<string> Warnings);

    // UI grouping for a curated path, keyed off its first dot segment (the section's root
    // object key).
    private static readonly IReadOnlyDictionary<string, string> SectionByRoot =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["gateway"] = "Gateway",
            ["agents"] = "Agents",
            ["session"] = "Sessions",
            ["commands"] = "Commands",
            ["tools"] = "Tools",
            ["browser"] = "Browser",
            ["update"] = "Updates",
            ["diagnostics"] = "Diagnostics",
            ["logging"] = "Logging",
            ["mcp"] = "MCP",
        };

    /// <summary>
    /// Slims <paramref name="fullSchema"/> against the canonical <see cref="CuratedPaths"/>.
    /// Deterministic: the same input and curation always yield byte-identical output.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="fullSchema"/> is <see langword="null"/>.</exception>
    public static GenerationResult Generate(JsonObject fullSchema) =>
        Generate(fullSchema, CuratedPaths);

    /// <summary>
    /// Slims <paramref name="fullSchema"/> against an explicit curation <paramref name="paths"/>
    /// list (the test seam; production callers use the canonical <see cref="Generate(JsonObject)"/>).
    /// </summary>
    /// <exception cref="ArgumentNullException">Either argument is <see langword="null"/>.</exception>
    public static GenerationResult Generate(JsonObject fullSchema, IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(fullSchema);
        ArgumentNullException.ThrowIfNull(paths);

        var entries = new JsonObject();
        var warnings = new List<string>();
        for (var index = 0; index < paths.Count; index++)
        {
            var path = paths[index];
            var resolved = ResolvePath(fullSchema, path);
            if (resolved is null)
            {
                // Drift is a warning, not an exception, so one renamed key never blocks
                // regeneration. The message includes the path so it can be re-curated.
                warnings.Add($"Curated path '{path}' was not found in the OpenClaw schema (curation drift).");
                continue;
            }

            // Keyed in declaration order: the emitted JSON preserves this insertion order, so
            // serialization needs no extra ordering/comparer step and the slim file is byte-stable.
            entries[path] = BuildEntry(resolved, path, index);
        }

        return new GenerationResult(entries, warnings);
    }

    /// <summary>
    /// Walks a dot-joined path: each segment descends <c>properties</c>, preferring the direct
    /// branch and falling back to a branch nested under <c>anyOf</c>/<c>oneOf</c> (whose
    /// sub-branches carry their own <c>properties</c>). Returns <see langword="null"/> when any
    /// segment cannot be resolved.
    /// </summary>
    private static JsonObject? ResolvePath(JsonObject root, string path)
    {
        var current = root;
        // An empty segment, for example from "a..b", looks up the property "" and normally
        // resolves to null, which is reported as drift.
        foreach (var segment in path.Split('.'))
        {
            var child = ChildProperty(current, segment);
            if (child is null)
            {
                return null;
            }

            current = child;
        }

        return current;
    }

    /// <summary>
    /// A child property named <paramref name="name"/>, preferring the node's own
    /// <c>properties</c> and falling back to a branch nested under <c>anyOf</c>/<c>oneOf</c>
    /// (whose sub-branches carry their own <c>properties</c>). Shared by
    /// <see cref="ResolvePath"/>.
    /// </summary>
    private static JsonObject? ChildProperty(JsonObject node, string name)
    {
        if (node["properties"] is JsonObject direct &&
            direct[name] is JsonObject directHit)
        {
            return directHit;
        }

        // The direct properties win over branches. Among branches, the first anyOf then oneOf
        // branch that declares the name is chosen, so order matters when several branches define
        // it.
        foreach (var branch in Branches(node))
        {
            if (branch["properties"] is JsonObject nested &&
                nested[name] is JsonObject nestedHit)
            {
                return nestedHit;
            }
        }

        return null;
    }

    /// <summary>The node's <c>anyOf</c> then <c>oneOf</c> branches, when present.</summary>
    private static IEnumerable<JsonObject> Branches(JsonObject node)
    {
        foreach (var keyword in new[] { "anyOf", "oneOf" })
        {
            if (node[keyword] is not JsonArray branches)
            {
                continue;
            }

            foreach (var branch in branches)
            {
                if (branch is JsonObject branchObject)
                {
                    yield return branchObject;
                }
            }
        }
    }

    /// <summary>
    /// Normalises a resolved schema node into the slim entry. The node's own
    /// <c>title</c>/<c>description</c>/<c>default</c> win; absent ones lift from the value
    /// branch (the branch carrying <c>enum</c>/<c>const</c>/<c>type</c>), since the schema
    /// places them beside its <c>anyOf</c> for several keys.
    /// </summary>
    private static JsonObject BuildEntry(JsonObject node, string path, int order)
    {
        var typeInfo = ResolveTypeInfo(node);

        var entry = new JsonObject();
        if (typeInfo.Type is not null)
        {
            entry["type"] = typeInfo.Type;
        }

        // The node's own title beats the value branch's, since the schema places metadata beside
        // anyOf for some keys.
        var title = AsString(node["title"]) ?? AsString(typeInfo.ValueNode?["title"]);
        if (title is not null)
        {
            entry["title"] = title;
        }

        var description = AsString(node["description"]) ?? AsString(typeInfo.ValueNode?["description"]);
        if (description is not null)
        {
            entry["description"] = description;
        }

        if (typeInfo.Enum is not null)
        {
            entry["enum"] = typeInfo.Enum;
        }

        if (typeInfo.Union is not null)
        {
            var union = new JsonArray();
            foreach (var member in typeInfo.Union)
            {
                union.Add(member);
            }

            entry["union"] = union;
        }

        // A default of JSON null is read back as a null node and skipped, just like a missing
        // default. The default is cloned because a JsonNode can have only one parent.
        var defaultValue = node["default"] ?? typeInfo.ValueNode?["default"];
        if (defaultValue is not null)
        {
            entry["default"] = defaultValue.DeepClone();
        }

        // An exclusive bound is copied as-is under min/max, so exclusiveMinimum 0 becomes min 0,
        // and the exclusive-versus-inclusive distinction is lost. Inclusive minimum wins when both
        // are present.
        var min = NumberOf(typeInfo.ValueNode, "minimum") ?? NumberOf(typeInfo.ValueNode, "exclusiveMinimum");
        if (min is not null)
        {
            entry["min"] = JsonValue.Create(min.Value);
        }

        var max = NumberOf(typeInfo.ValueNode, "maximum") ?? NumberOf(typeInfo.ValueNode, "exclusiveMaximum");
        if (max is not null)
        {
            entry["max"] = JsonValue.Create(max.Value);
        }

        // Nullable, section and order are always written, even when false or unmapped, so every
        // entry has the same trailing shape.
        entry["nullable"] = typeInfo.Nullable;
        entry["section"] = SectionForPath(path);
        // Order is the index in the requested list, not among the emitted entries. A skipped path
        // leaves a gap, so consumers must sort by the value, not rely on it being contiguous.
        entry["order"] = order;
        return entry;
    }

    /// <summary>Maps a curated path's root segment to its UI section; <c>"Other"</c> when unmapped.</summary>
    private static string SectionForPath(string path)
    {
        // Only the first segment picks the section. An unmapped root such as "gateway2" falls back
        // to "Other" instead of failing.
        var root = path.Split('.', 2)[0];
        return SectionByRoot.TryGetValue(root, out var section) ? section : "Other";
    }

    /// <summary>
    /// Resolves the slim type semantics of a schema node: a plain node reads its own
    /// <c>type</c>/<c>enum</c>/<c>const</c>; an <c>anyOf</c>/<c>oneOf</c> composite resolves its
    /// non-null branches, stripping <c>null</c> to <c>nullable</c>.
    /// </summary>
    private static TypeInfo ResolveTypeInfo(JsonObject node)
    {
        // When both keywords exist only anyOf is read, whereas Branches and path resolution walk
        // both.
        var branches = node["anyOf"] as JsonArray ?? node["oneOf"] as JsonArray;
        return branches is null ? ResolveSingle(node) : ResolveComposite(branches);
    }

    /// <summary>Single-branch resolution: the node's own <c>type</c>/<c>enum</c>/<c>const</c>.</summary>
    private static TypeInfo ResolveSingle(JsonObject node)
    {
        var info = new TypeInfo { ValueNode = node };
        if (node["type"] is JsonArray types)
        {
            // Non-string entries in a type array are dropped silently, and the list keeps the
            // schema's order for the union output.
            var list = types.Select(AsString).Where(t => t is not null).Select(t => t!).ToList();
            // Removing "null" from the type list turns ["string","null"] into type "string" with
            // nullable true. If only "null" remains, type is omitted.
            info.Nullable = list.Remove("null") || info.Nullable;
            info.Type = list.Count switch
            {
                0 => null,
                1 => list[0],
                _ => "union",
            };

            if (list.Count > 1)
            {
                info.Union = list;
            }
        }
        else if (node["type"] is JsonValue typeValue && typeValue.TryGetValue<string>(out var typeName))
        {
            if (typeName == "null")
            {
                info.Nullable = true;
            }
            else
            {
                info.Type = typeName;
            }
        }

        if (node["enum"] is JsonArray values)
        {
            info.Enum = (JsonArray)values.DeepClone();
        }

        if (node["const"] is { } constValue)
        {
            // A direct enum takes precedence; const only supplies the enum when none was present.
            // The type falls back to the literal's JSON type.
            info.Enum ??= new JsonArray(constValue.DeepClone());
            info.Type ??= JsonTypeOf(constValue);
        }

        return info;
    }

    /// <summary>
    /// Composite resolution. Mixed branches fold the literal <c>enum</c>/<c>const</c> union
    /// (the <c>z.enum()</c>/<c>z.literal()</c> union branch) with an optional
    /// <c>{"type":"null"}</c> branch; otherwise the structurally-typed members populate <c>union</c>.
    /// </summary>
    private static TypeInfo ResolveComposite(JsonArray branches)
    {
        var all = branches.OfType<JsonObject>().ToList();
        var nonNull = all.Where(b => !IsNullBranch(b)).ToList();
        // An absent anyOf/oneOf never reaches here, but an empty one does, leaving nonNull empty
        // and nullable false; that case ends with type "union" and an empty union list.
        var nullable = nonNull.Count < all.Count;

        // A single real branch is the type; a stripped null branch only adds nullability.
        if (nonNull.Count == 1)
        {
            // A lone non-null branch recurses, so nested anyOf/oneOf are flattened and that branch
            // becomes ValueNode for the metadata lifts. The outer null branch is OR-ed in, never
            // cleared.
            var single = ResolveTypeInfo(nonNull[0]);
            single.Nullable |= nullable;
            return single;
        }

        // Every real branch is a z.literal() const, so the consts fold into one enum. With "a","b"
        // plus a null branch this gives enum ["a","b"], type "string", nullable true.
        if (nonNull.Count > 0 && nonNull.All(b => b["const"] is not null))
        {
            var literals = new JsonArray();
            foreach (var branch in nonNull)
            {
                literals.Add(branch["const"]!.DeepClone());
            }

            var literalTypes = nonNull.Select(b => JsonTypeOf(b["const"]!)).Distinct().ToList();
            return new TypeInfo
            {
                Enum = literals,
                Type = literalTypes.Count == 1 ? literalTypes[0] : "union",
                Nullable = nullable,
            };
        }

        // Per-branch enum arrays are concatenated in branch order without deduplication, and type
        // stays null unless all typed branches agree on one type string.
        if (nonNull.Count > 0 && nonNull.All(b => b["enum"] is JsonArray))
        {
            var literals = new JsonArray();
            foreach (var branch in nonNull)
            {
                foreach (var literal in (JsonArray)branch["enum"]!)
                {
                    literals.Add(literal?.DeepClone());
                }
            }

            var literalTypes = nonNull.Select(b => AsString(b["type"])).Where(t => t is not null).Distinct().ToList();
            return new TypeInfo
            {
                Enum = literals,
                Type = literalTypes.Count == 1 ? literalTypes[0] : null,
                Nullable = nullable,
            };
        }

        // This is the structural fallback. ValueNode is not set here, so min/max are never lifted
        // for such a union.
        var memberTypes = nonNull.Select(MemberType).ToList();
        return new TypeInfo
        {
            Type = "union",
            Union = memberTypes,
            Nullable = nullable,
        };
    }

    /// <summary>True for the schema's explicit <c>{"type":"null"}</c> / <c>{"const":null}</c> branch.</summary>
    private static bool IsNullBranch(JsonObject branch) =>
        AsString(branch["type"]) == "null" ||
        (branch.ContainsKey("const") && branch["const"] is null);

    /// <summary>
    /// The structural member type of a union branch: its own <c>type</c>, else the JSON type of
    /// a <c>const</c>/first-<c>enum</c> literal, else <c>"object"</c>/<c>"union"</c>/<c>"unknown"</c>.
    /// </summary>
    private static string MemberType(JsonObject branch)
    {
        if (AsString(branch["type"]) is { } declared)
        {
            return declared;
        }

        if (branch["const"] is { } constValue)
        {
            return JsonTypeOf(constValue);
        }

        // Only the first literal decides the member type, so mixed-type enums report the first
        // value's type. A null first literal falls through to the later checks.
        if (branch["enum"] is JsonArray enumValues &&
            enumValues.Count > 0 &&
            enumValues[0] is { } first)
        {
            return JsonTypeOf(first);
        }

        // Nested anyOf/oneOf members collapse to one type when they all agree, otherwise "union".
        // The recursion is bounded by the schema's depth.
        if (branch["anyOf"] is JsonArray || branch["oneOf"] is JsonArray)
        {
            var inner = (branch["anyOf"] as JsonArray ?? branch["oneOf"] as JsonArray)!
                .OfType<JsonObject>()
                .Select(MemberType)
                .Distinct()
                .ToList();
            return inner.Count == 1 ? inner[0] : "union";
        }

        if (branch["properties"] is JsonObject)
        {
            return "object";
        }

        return "unknown";
    }

    /// <summary>A node's string value, or <see langword="null"/> when it is absent or not a string.</summary>
    private static string? AsString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A node property's numeric value, or <see langword="null"/> when absent or non-numeric.</summary>
    private static double? NumberOf(JsonObject? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<double>(out var number) ? number : null;

    /// <summary>The JSON Schema type name of a literal value node.</summary>
    private static string JsonTypeOf(JsonNode node)
    {
        if (node is not JsonValue value)
        {
            return node is JsonArray ? "array" : "object";
        }

        // Bool and string are tested before numbers. Integral values report "integer" and
        // fractional ones "number", so 5 gives "integer" and 5.5 gives "number".
        if (value.TryGetValue<bool>(out _))
        {
            return "boolean";
        }

        if (value.TryGetValue<string>(out _))
        {
            return "string";
        }

        if (value.TryGetValue<long>(out _))
        {
            return "integer";
        }

        // Anything not readable as bool, string, long or double is labelled "string".
        return value.TryGetValue<double>(out _) ? "number" : "string";
    }

    /// <summary>Mutable per-path resolution state, folded into the slim entry.</summary>
    private sealed class TypeInfo
    {
        public string? Type { get; set; }

        public JsonArray? Enum { get; set; }

        public List<string>? Union { get; set; }

        public bool Nullable { get; set; }

        public JsonObject? ValueNode { get; set; }
    }
}
