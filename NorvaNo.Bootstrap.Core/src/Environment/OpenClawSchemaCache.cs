using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// What the installed OpenClaw reports about itself, cached per process and install mode, and
/// the openclaw.json JSON Schema: the one the running gateway last served
/// (<c>&lt;data&gt;/config/openclaw-schema.json</c>), else the bundled one.
/// </summary>
public static partial class OpenClawSchemaCache
{
    private const string BundledResource = "NorvaNo.Bootstrap.Core.Resources.openclaw-schema.json";
    private const string CachedFileName = "openclaw-schema.json";

    private static readonly object s_lock = new();
    private static readonly Dictionary<OpenClawInstallMode, string?> s_versions = new();

    /// <summary>
    /// The installed OpenClaw version (<c>openclaw --version</c>, first dotted number), or null
    /// when no CLI answers. A null answer is not cached, so an install made later is seen.
    /// </summary>
    public static string? GetInstalledOpenClawVersion(OpenClawInstallMode mode)
    {
        lock (s_lock)
        {
            if (s_versions.TryGetValue(mode, out var cached))
                return cached;
        }

        var (success, _, output) = OpenClawCli.Run(mode, ["--version"], timeoutMs: 10000);
        var match = success ? DottedVersion().Match(output) : Match.Empty;
        if (!match.Success)
            return null;

        lock (s_lock)
            s_versions[mode] = match.Groups["v"].Value;
        return match.Groups["v"].Value;
    }

    /// <summary>
    /// The full schema: the gateway's cached copy, else the bundled one. A refresh is suggested
    /// when the installed OpenClaw's version differs from the version the schema came from.
    /// </summary>
    public static OpenClawSchemaResult GetFullSchema(OpenClawInstallMode mode)
    {
        var installed = GetInstalledOpenClawVersion(mode);
        if (ConfigJsonFile.TryRead<CachedSchema>(OpenClawService.GetNorvaNoDataDirectory(), CachedFileName) is { Schema: not null } cached)
        {
            return new OpenClawSchemaResult(cached.Schema, "gateway", cached.Version,
                installed is not null && !string.Equals(installed, cached.Version, StringComparison.Ordinal));
        }

        return new OpenClawSchemaResult(LoadBundled(), "bundled", null, installed is not null);
    }

    /// <summary>The editor's form: the curated paths of the bundled schema.</summary>
    public static JsonObject GetSlimFormSchema() => OpenClawSlimSchemaGenerator.Generate(LoadBundled()).Slim;

    /// <summary>Keeps the schema the running gateway served, tagged with its version.</summary>
    public static void StoreGatewaySchema(JsonObject schema, string? version) =>
        ConfigJsonFile.Write(OpenClawService.GetNorvaNoDataDirectory(), CachedFileName, new CachedSchema { Schema = schema, Version = version });

    private static JsonObject LoadBundled()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundledResource)
            ?? throw new InvalidOperationException($"Embedded resource '{BundledResource}' is missing.");
        return JsonNode.Parse(stream)!.AsObject();
    }

    private sealed class CachedSchema
    {
        public string? Version { get; set; }
        public JsonObject? Schema { get; set; }
    }

    internal static void Invalidate()
    {
        lock (s_lock)
            s_versions.Clear();
    }

    [GeneratedRegex(@"v?(?<v>\d+(?:\.\d+)+)")]
    private static partial Regex DottedVersion();
}
