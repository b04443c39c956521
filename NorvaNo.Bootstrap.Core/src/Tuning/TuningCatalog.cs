using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// The audited tuning catalog embedded with the library
/// (<c>Resources/tuning-catalog.json</c>): per agent, the audited upstream version, the
/// catalogued keys and the deprecated aliases.
/// </summary>
/// <remarks>
/// Only the per-key fields the write gate reads are mapped onto <see cref="TuningConfigKey"/>.
/// </remarks>
public static class TuningCatalog
{
    private const string ResourceName = "NorvaNo.Bootstrap.Core.Resources.tuning-catalog.json";

    /// <summary>
    /// Loaded once on first use. If Load throws, Lazy keeps the exception and every later lookup
    /// rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<TuningAgent, AgentCatalog>> s_catalog = new(Load);

    private sealed record AgentCatalog(
        string AuditedVersion,
        IReadOnlyDictionary<string, TuningConfigKey> Keys,
        IReadOnlyDictionary<string, DeprecatedAlias> Aliases);

    /// <summary>The upstream version the agent's keys were audited against ("" when uncatalogued).</summary>
    public static string AuditedVersion(TuningAgent agent) =>
        s_catalog.Value.TryGetValue(agent, out var c) ? c.AuditedVersion : "";

    public static bool TryGet(TuningAgent agent, string key, out TuningConfigKey entry)
    {
        // On a false return the out value is null.
        entry = null!;
        return s_catalog.Value.TryGetValue(agent, out var c) && c.Keys.TryGetValue(key, out entry!);
    }

    public static bool TryGetDeprecatedAlias(TuningAgent agent, string key, out DeprecatedAlias alias)
    {
        alias = null!;
        return s_catalog.Value.TryGetValue(agent, out var c) && c.Aliases.TryGetValue(key, out alias!);
    }

    private static IReadOnlyDictionary<TuningAgent, AgentCatalog> Load()
    {
        using var stream = typeof(TuningCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
        using var doc = JsonDocument.Parse(stream);

        var result = new Dictionary<TuningAgent, AgentCatalog>();
        // A missing "agents" property throws, and the whole catalog fails to load.
        foreach (var agentProp in doc.RootElement.GetProperty("agents").EnumerateObject())
        {
            // Unknown agent names are skipped. Names match case-insensitively, and a repeated
            // agent replaces the earlier one.
            if (!Enum.TryParse<TuningAgent>(agentProp.Name, ignoreCase: true, out var agent))
                continue;

            var body = agentProp.Value;
            // Key lookup is ordinal, so it is case-sensitive.
            var keys = new Dictionary<string, TuningConfigKey>(StringComparer.Ordinal);
            if (body.TryGetProperty("keys", out var keyArray))
            {
                foreach (var raw in keyArray.EnumerateArray())
                {
                    var entry = ParseKey(agent, raw);
                    // A duplicated key keeps its last entry.
                    keys[entry.Key] = entry;
                }
            }

            var aliases = new Dictionary<string, DeprecatedAlias>(StringComparer.Ordinal);
            if (body.TryGetProperty("deprecated_aliases", out var aliasArray))
            {
                foreach (var raw in aliasArray.EnumerateArray())
                {
                    var alias = new DeprecatedAlias
                    {
                        Old = Str(raw, "old") ?? throw new InvalidDataException("Deprecated alias without 'old'."),
                        New = Str(raw, "new"),
                    };
                    aliases[alias.Old] = alias;
                }
            }

            // A missing audited version becomes "", the same as an uncatalogued agent.
            result[agent] = new AgentCatalog(Str(body, "audited_version") ?? "", keys, aliases);
        }

        return result;
    }

    private static TuningConfigKey ParseKey(TuningAgent agent, JsonElement raw)
    {
        // Only an object with a string "class" gives a class; anything else maps to Unknown.
        string? hotClass = raw.TryGetProperty("hot_reload_value", out var hot) && hot.ValueKind == JsonValueKind.Object
            ? Str(hot, "class")
            : null;

        return new TuningConfigKey
        {
            Key = Str(raw, "key") is { Length: > 0 } k ? k : throw new InvalidDataException("Tuning key without a name."),
            Agent = agent,
            Provenance = Str(raw, "provenance"),
            AuditVerdict = Str(raw, "audit_verdict"),
            ValidValuesOrRange = Str(raw, "valid_values_or_range"),
            HotReloadClass = hotClass?.Trim().ToLowerInvariant() switch
            {
                "hot" => HotReloadClass.Hot,
                "live" => HotReloadClass.Live,
                "restart" or "gateway-restart" => HotReloadClass.Restart,
                _ => HotReloadClass.Unknown,
            },
        };
    }

    /// <summary>
    /// A non-string value, including a number, reads as null.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
