/*
 * Builds the set of tool names that are reserved: the fixed built-ins plus the known tools from
 * the manifests of registered upstreams whose integration id is in NorvaNoOwnedIntegrationIds.
 * IsReserved matches a name either exactly or through a "group:" entry for the text before its
 * first colon.
 */
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.Bootstrap.Core.Policy;
public static class ReservedTools
{
    public static readonly IReadOnlyList<string> BuiltIns =
    [
        "group:fs",
        "web_fetch",
        "group:runtime",
    ];

    public static readonly IReadOnlySet<string> NorvaNoOwnedIntegrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "__system_bridge",
        };

    public static IReadOnlySet<string> Resolve()
    {
        var reserved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in BuiltIns) reserved.Add(name);
        foreach (var name in DeriveNorvaNoProvided()) reserved.Add(name);
        return reserved;
    }
    public static IReadOnlyList<string> DeriveNorvaNoProvided()
    {
        var output = new List<string>();
        // The check uses each record's IntegrationId. A missing manifest or an empty KnownTools
        // list adds nothing, and repeated names are merged by the set in Resolve.
        foreach (var (integrationId, record) in McpUpstreams.ReadAll())
        {
            if (!NorvaNoOwnedIntegrationIds.Contains(record.IntegrationId)) continue;
            var manifest = IntegrationCatalog.LoadManifest(record.IntegrationId);
            var knownTools = manifest?.KnownTools;
            if (knownTools is not null && knownTools.Count > 0)
                output.AddRange(knownTools);
        }
        return output;
    }
    /// <summary>
    /// Resolve is rebuilt on every call, reading the upstreams and manifests again; the overload
    /// below takes a set that has already been resolved.
    /// </summary>
    public static bool IsReserved(string toolName)
        => IsReserved(toolName, Resolve());

    public static bool IsReserved(string toolName, IReadOnlySet<string> reserved)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolName);
        ArgumentNullException.ThrowIfNull(reserved);

        if (reserved.Contains(toolName))
            return true;

        // "fs:read" gives the family "fs" and matches "group:fs". A name with no colon, such as
        // "runtime", matches "group:runtime".
        var namespaceEnd = toolName.IndexOf(':');
        var family = namespaceEnd >= 0 ? toolName.Substring(0, namespaceEnd) : toolName;
        return reserved.Contains($"group:{family}");
    }
}
