using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Splits an OpenClaw config into the user-editable content and the NorvaNo-owned managed
/// sections, and merges the two back into the single runtime config.
/// </summary>
/// <remarks>
/// The merge contract:
/// <list type="bullet">
/// <item><description>MCP servers — NorvaNo's owned servers are written into <c>mcp.servers</c>;
/// other user keys are never touched. Owned wins a name collision, which is recorded.</description></item>
/// <item><description>tools.deny — the user's entries plus any missing required denies
/// (<c>group:fs</c>, <c>web_fetch</c>, <c>group:runtime</c>).</description></item>
/// <item><description>Secrets — <c>secrets.providers.norvano</c> is owned by NorvaNo; user
/// secret providers persist unchanged.</description></item>
/// <item><description>Protected paths — every declared NorvaNo path (<see cref="ProtectedPaths"/>)
/// comes from the managed file; only a user value that differs from the managed one is reported as a
/// collision. A user value for a path with no managed value is removed and reported.</description></item>
/// </list>
/// </remarks>
public static class OpenClawConfigSplit
{
    /// <summary>
    /// The deny entries the merged <c>tools.deny</c> must always carry, even when the user's file
    /// denies fewer.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredToolDenies = new[] { "group:fs", "web_fetch", "group:runtime" };

    /// <summary>
    /// The dotted config paths NorvaNo owns; on merge the managed value always wins.
    /// </summary>
    public static readonly IReadOnlyList<string> ProtectedPaths = new[]
    {
        "gateway.port",
        "gateway.mode",
        "gateway.auth",
        "gateway.allowRealIpFallback",
        "agents.defaults.model"
    };

    /// <summary>The NorvaNo-owned key inside <c>secrets.providers</c>.</summary>
    public const string NorvaNoSecretsProviderKey = "norvano";

    /// <summary>The collision path recorded when the user's <c>tools.deny</c> lacked a required entry.</summary>
    public const string ToolsDenyPath = "tools.deny";

    /// <summary>
    /// Split a combined config into the user file's content. NorvaNo's owned MCP servers, its
    /// secrets provider and every protected path are stripped.
    /// </summary>
    public static JsonObject ExtractUserConfig(JsonObject fullConfig)
    {
        ArgumentNullException.ThrowIfNull(fullConfig);

        // Stripping happens on a copy; the combined config passed in stays intact.
        var user = DeepCopy(fullConfig);

        if (user["mcp"] is JsonObject mcp && mcp["servers"] is JsonObject servers)
        {
            // ToList takes a snapshot of the keys before removing them from the object being
            // classified.
            foreach (var owned in OpenClawConfigManager.ClassifyMcpServers(servers).OwnedEntries.Keys.ToList())
            {
                servers.Remove(owned);
            }
        }

        if (user["secrets"] is JsonObject secrets && secrets["providers"] is JsonObject providers)
        {
            providers.Remove(NorvaNoSecretsProviderKey);
        }

        foreach (var path in ProtectedPaths)
        {
            // Parents emptied by this removal are dropped too, so the user file holds no empty
            // gateway or agents objects.
            RemoveAtPath(user, path);
        }

        return user;
    }

    /// <summary>
    /// The NorvaNo-owned sections of a combined config: owned MCP servers, the secrets provider,
    /// and whatever exists of the protected paths.
    /// </summary>
    public static ManagedSections ExtractManagedSections(JsonObject fullConfig)
    {
        ArgumentNullException.ThrowIfNull(fullConfig);

        var owned = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (fullConfig["mcp"] is JsonObject mcp && mcp["servers"] is JsonObject servers)
        {
            foreach (var entry in OpenClawConfigManager.ClassifyMcpServers(servers).OwnedEntries)
            {
                // Copies detach each value from the combined config, so the returned sections can
                // be merged into another tree.
                owned[entry.Key] = DeepCopyNode(entry.Value);
            }
        }

        JsonNode? provider = null;
        if (fullConfig["secrets"] is JsonObject secrets &&
            secrets["providers"] is JsonObject providers &&
            providers[NorvaNoSecretsProviderKey] is { } rawProvider)
        {
            provider = DeepCopyNode(rawProvider);
        }

        var protectedValues = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var path in ProtectedPaths)
        {
            // Only non-null values are kept; a protected path that is missing here is removed from
            // the user side on merge and reported if it was set there.
            if (GetAtPath(fullConfig, path) is { } value)
            {
                protectedValues[path] = DeepCopyNode(value);
            }
        }

        return new ManagedSections(owned, provider, protectedValues);
    }

    /// <summary>
    /// Merge the user-editable file with the managed sections into the single runtime config.
    /// User-only keys survive untouched; see the class remarks for the per-section rules and the
    /// recorded collisions.
    /// </summary>
    public static MergeResult MergeForWrite(JsonObject editedUserConfig, ManagedSections managed)
    {
        ArgumentNullException.ThrowIfNull(editedUserConfig);
        ArgumentNullException.ThrowIfNull(managed);

        // Work on a copy so the caller's edited config is never mutated and the result shares no
        // nodes with it.
        var final = DeepCopy(editedUserConfig);
        var collisions = new List<string>();

        // With no owned servers, mcp.servers is left exactly as the user wrote it and no mcp
        // object is created.
        if (managed.OwnedMcpServers.Count > 0)
        {
            var servers = EnsureChildObject(final, "mcp", "servers", collisions);
            foreach (var (name, node) in managed.OwnedMcpServers)
            {
                // A JSON null under the owned name reads as null, so it is overwritten without
                // being recorded.
                if (servers[name] is not null)
                {
                    collisions.Add(name); // a user key wears the owned name: recorded, owned wins
                    // Removing first avoids assigning over an existing child and makes the owned
                    // entry the one that is written.
                    servers.Remove(name);
                }

                servers[name] = DeepCopyNode(node);
            }
        }

        if (managed.NorvaNoSecretsProvider is not null)
        {
            var providers = EnsureChildObject(final, "secrets", "providers", collisions);
            if (providers[NorvaNoSecretsProviderKey] is not null)
            {
                collisions.Add("secrets.providers.norvano");
                providers.Remove(NorvaNoSecretsProviderKey);
            }

            providers[NorvaNoSecretsProviderKey] = DeepCopyNode(managed.NorvaNoSecretsProvider);
        }

        foreach (var path in ProtectedPaths)
        {
            // Read before the write so the comparison sees the user's value, not the managed one.
            var userValue = GetAtPath(final, path);
            if (managed.ProtectedValues.TryGetValue(path, out var managedValue))
            {
                // The managed value always wins; only a user value that differs from it is
                // recorded as a collision.
                if (userValue is not null && !JsonNode.DeepEquals(userValue, managedValue))
                {
                    collisions.Add(path);
                }

                // Writing goes through SetAtPath, so a user scalar sitting where a parent object
                // is needed (for example "gateway": 5) is silently replaced by an object and is
                // not recorded as a collision.
                SetAtPath(final, path, DeepCopyNode(managedValue));
            }
            else if (userValue is not null)
            {
                // No managed value for this path: the user copy is removed and recorded.
                collisions.Add(path);
                // RemoveAtPath also drops any parent left empty, so a user "gateway" holding only
                // "mode" disappears entirely.
                RemoveAtPath(final, path);
            }
        }

        EnforceRequiredDenies(final, collisions);

        return new MergeResult(final, collisions);
    }

    /// <summary>
    /// Adds any missing required deny entries (see <see cref="RequiredToolDenies"/>) to the final
    /// <c>tools.deny</c>; an existing user deny value that lacked them counts as a collision.
    /// </summary>
    private static void EnforceRequiredDenies(JsonObject final, List<string> collisions)
    {
        var tools = final["tools"] as JsonObject;
        var deny = tools?["deny"];
        var present = new HashSet<string>(StringComparer.Ordinal);

        if (deny is JsonArray array)
        {
            foreach (var item in array)
            {
                // Non-string entries are kept in the array but never satisfy a required deny.
                if (item is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    present.Add(text);
                }
            }
        }

        var missing = RequiredToolDenies.Where(required => !present.Contains(required)).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // A user deny value existed but lacked these: the merge diverged from it.
        if (deny is not null)
        {
            collisions.Add(ToolsDenyPath);
        }

        if (tools is null)
        {
            tools = new JsonObject();
            final["tools"] = tools;
        }

        // An existing array keeps the user's entries and their order, with only the missing
        // required ones appended; for ["x","web_fetch"] the result is
        // ["x","web_fetch","group:fs","group:runtime"].
        if (deny is JsonArray denyArray)
        {
            foreach (var required in missing)
            {
                denyArray.Add(required);
            }
        }
        else
        {
            // A non-array or absent deny is replaced by the full required list, not just the
            // missing entries, since nothing of the user's value can be kept.
            var replacement = new JsonArray();
            foreach (var required in RequiredToolDenies)
            {
                replacement.Add(required);
            }

            tools["deny"] = replacement;
        }
    }

    private static JsonObject EnsureChildObject(JsonObject root, string outerKey, string innerKey, List<string> collisions)
    {
        if (root[outerKey] is not JsonObject outer)
        {
            // An absent key is created without a report; only an existing non-object value is
            // overwritten and recorded.
            if (root[outerKey] is not null)
            {
                collisions.Add(outerKey); // a user non-object wears the NorvaNo name: overwritten
                root.Remove(outerKey);
            }

            outer = new JsonObject();
            root[outerKey] = outer;
        }

        if (outer[innerKey] is not JsonObject inner)
        {
            if (outer[innerKey] is not null)
            {
                collisions.Add(outerKey + "." + innerKey);
                outer.Remove(innerKey);
            }

            inner = new JsonObject();
            outer[innerKey] = inner;
        }

        return inner;
    }

    /// <summary>Read a dotted path; returns <c>null</c> if any segment is missing.</summary>
    public static JsonNode? GetAtPath(JsonObject root, string path)
    {
        JsonNode? current = root;
        foreach (var segment in path.Split('.'))
        {
            // A JSON null value is treated the same as a missing key, so a user "gateway.port":
            // null never counts as a collision.
            if (current is not JsonObject obj || obj[segment] is not { } next)
            {
                return null;
            }

            current = next;
        }

        return current;
    }

    internal static void SetAtPath(JsonObject root, string path, JsonNode? value)
    {
        var segments = path.Split('.');
        var node = root;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            // Any non-object at an intermediate segment, including a user scalar, is overwritten
            // with a fresh object.
            if (node[segments[i]] is not JsonObject child)
            {
                child = new JsonObject();
                node[segments[i]] = child;
            }

            node = child;
        }

        node[segments[^1]] = value;
    }

    /// <summary>Remove a dotted path and any parent that ends up empty. No-op when absent.</summary>
    internal static void RemoveAtPath(JsonObject root, string path)
    {
        RemoveAtPath(root, path.Split('.'), 0);
    }

    private static void RemoveAtPath(JsonObject node, string[] segments, int index)
    {
        var key = segments[index];
        if (index == segments.Length - 1)
        {
            node.Remove(key);
            return;
        }

        // A missing or non-object parent means the path cannot exist, so there is nothing to
        // remove.
        if (node[key] is not JsonObject child)
        {
            return;
        }

        RemoveAtPath(child, segments, index + 1);
        // Pruning runs on the way back up, so one removal can empty a whole chain: removing
        // agents.defaults.model from {"agents":{"defaults":{"model":1}}} leaves {}.
        if (child.Count == 0)
        {
            node.Remove(key);
        }
    }

    private static JsonObject DeepCopy(JsonObject source)
    {
        // Round-tripping through text gives a detached tree, so a node already parented elsewhere
        // can be attached to the copy without throwing, and later edits never reach the caller's
        // object.
        return (JsonObject)JsonNode.Parse(source.ToJsonString())!;
    }

    private static JsonNode? DeepCopyNode(JsonNode? source)
    {
        // The source must not be null; every caller passes a value it has already checked or read
        // from a non-null entry.
        return JsonNode.Parse(source!.ToJsonString());
    }
}

/// <summary>
/// The NorvaNo-owned sections of a combined config. Any of the members may be
/// empty/<c>null</c> when that section isn't present.
/// </summary>
/// <param name="OwnedMcpServers">The owned <c>mcp.servers</c> entries.</param>
/// <param name="NorvaNoSecretsProvider"><c>secrets.providers.norvano</c>, or <c>null</c> when absent.</param>
/// <param name="ProtectedValues">Present protected paths (<see cref="OpenClawConfigSplit.ProtectedPaths"/>) by dotted path.</param>
public sealed record ManagedSections(
    IReadOnlyDictionary<string, JsonNode?> OwnedMcpServers,
    JsonNode? NorvaNoSecretsProvider,
    IReadOnlyDictionary<string, JsonNode?> ProtectedValues);

/// <summary>The merged runtime config plus the paths where a user value was overridden or removed.</summary>
/// <param name="FinalConfig">The merged runtime config.</param>
/// <param name="Collisions">Paths where an existing user value disagreed with a NorvaNo-owned one.</param>
public sealed record MergeResult(JsonObject FinalConfig, IReadOnlyList<string> Collisions);

/// <summary>
/// One managed hardening assignment: a dotted config path and the value to set there.
/// </summary>
public sealed record HardeningAssignment(string Path, object Value);
