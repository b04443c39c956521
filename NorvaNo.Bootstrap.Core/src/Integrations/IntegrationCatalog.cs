using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

public static class IntegrationCatalog // ALLOWED: static-class — the catalog is a pure-function loader with no instance state (entries, manifests and the loaded root are read-only after a single load). CheckSchwellenwerte.psm1:211 (Pre-Commit).
{
    // Embedded catalog resource name (must match the EmbeddedResource Include path 1:1).
    private const string EmbeddedCatalogResource = "NorvaNo.Bootstrap.Core.Resources.catalog.v1.catalog.json";
    // Manifest resources are embedded 1:1 under that prefix; manifest_ref
    // values contain path separators which must map to dot separators.
    private const string EmbeddedManifestResourcePrefix = "NorvaNo.Bootstrap.Core.Resources.catalog.v1.integrations.";
    // Manifests are byte-hash-verified against catalog.entries[i].manifest_sha256
    // before parsing; a hash mismatch makes the manifest unavailable.
    private static readonly object s_rootLock = new();
    private static readonly Dictionary<string, IntegrationManifest> s_manifests = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object s_manifestLock = new();
    private static CatalogRoot? s_root;
    private static string? s_overrideRoot; // non-null = catalog/manifests live there

    // Clear the load cache so a runtime-replaced catalog is re-read
    // (the loaded one otherwise stays cached for the process lifetime).
    public static void ResetCache()
    {
        // Clears the source along with the root so the next load decides again between disk and
        // embedded.
        lock (s_rootLock) { s_root = null; s_overrideRoot = null; }
        lock (s_manifestLock) { s_manifests.Clear(); }
    }

    public static IReadOnlyList<CatalogEntry> GetEntries()
    {
        EnsureRootLoaded();
        return s_root!.Entries;
    }

    public static CatalogEntry? GetEntry(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Linear scan with case-insensitive matching; on duplicate ids the first entry wins.
        return GetEntries().FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static IntegrationManifest? LoadManifest(string id)
    {
        var entry = GetEntry(id);
        if (entry == null) return null;
        lock (s_manifestLock)
        {
            // Keyed by the catalog's own Id, not the caller's spelling, so "Foo" and "foo" share
            // one cache slot.
            if (s_manifests.TryGetValue(entry.Id, out var cached)) return cached;
            var manifest = LoadManifestBytes(entry);
            // Failed loads are not cached; a missing or mismatched manifest is retried on every
            // call.
            if (manifest != null) s_manifests[entry.Id] = manifest;
            return manifest;
        }
    }

    /// <summary>
    /// The folder a manifest's relative paths (a template's policy_file) resolve against: the
    /// manifest's own folder in a downloaded catalog; for the embedded catalog, the manifest's
    /// sibling resources unpacked under {data}/catalog/embedded.
    /// </summary>
    public static string? GetManifestDirectory(string id)
    {
        var entry = GetEntry(id);
        if (entry == null) return null;
        var relativeDir = Path.GetDirectoryName(entry.ManifestRef.Replace('/', Path.DirectorySeparatorChar)) ?? "";
        if (s_overrideRoot != null) return Path.Combine(s_overrideRoot, relativeDir);

        var dir = Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "catalog", "embedded", relativeDir);
        var prefix = "NorvaNo.Bootstrap.Core.Resources.catalog.v1." + relativeDir.Replace(Path.DirectorySeparatorChar, '.') + ".";
        var assembly = typeof(IntegrationCatalog).Assembly;
        Directory.CreateDirectory(dir);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var file = File.Create(Path.Combine(dir, name[prefix.Length..]));
            stream.CopyTo(file);
        }
        return dir;
    }

    public static string GetCurrentVersion()
    {
        EnsureRootLoaded();
        return s_root!.Version.ToString();
    }

    private static void EnsureRootLoaded()
    {
        // Unlocked fast path; the second check under the lock keeps two first callers from both
        // loading.
        if (s_root != null) return;
        lock (s_rootLock)
        {
            if (s_root != null) return;
            var (root, overrideRoot) = TryLoadOverride();
            if (root == null)
            {
                root = LoadEmbedded();
                overrideRoot = null;
            }
            // Published before s_root so a reader that sees a non-null root also sees the matching
            // source; LoadManifestBytes picks disk or embedded bytes from s_overrideRoot.
            s_overrideRoot = overrideRoot; // set before root visible (both under s_rootLock)
            s_root = root;
        }
    }

    private static (CatalogRoot? root, string? overrideRoot) TryLoadOverride()
    {
        try
        {
            var dir = Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "catalog", "current");
            var indexPath = Path.Combine(dir, "catalog.json");
            if (!File.Exists(indexPath)) return (null, null);
            // Deserialize through the typed CatalogRoot; any failure falls
            // back to the embedded catalog.
            var json = File.ReadAllText(indexPath);
            var root = JsonSerializer.Deserialize(json, IntegrationCatalogJsonContext.Default.CatalogRoot);
            // A file containing only "null" counts as absent and falls back to the embedded
            // catalog.
            return root == null ? (null, null) : (root, dir);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Throws when the built-in catalog is missing or unreadable, since there is no further
    /// fallback.
    /// </summary>
    private static CatalogRoot LoadEmbedded()
    {
        using var stream = typeof(IntegrationCatalog).Assembly.GetManifestResourceStream(EmbeddedCatalogResource)
            ?? throw new InvalidOperationException($"Embedded resource '{EmbeddedCatalogResource}' not found.");
        return JsonSerializer.Deserialize(
            stream,
            IntegrationCatalogJsonContext.Default.CatalogRoot)
            ?? throw new InvalidOperationException("Failed to deserialize embedded catalog.");
    }

    private static IntegrationManifest? LoadManifestBytes(CatalogEntry entry)
    {
        try
        {
            byte[] bytes;
            // Manifests come from the same source as the loaded catalog, so a downloaded catalog
            // is never paired with embedded manifests or the reverse.
            if (s_overrideRoot != null)
            {
                // manifest_ref uses forward slashes; mapping to the platform separator keeps the
                // path valid on Windows.
                var relativePath = entry.ManifestRef.Replace('/', Path.DirectorySeparatorChar);
                var path = Path.Combine(s_overrideRoot, relativePath);
                if (!File.Exists(path)) return null;
                bytes = File.ReadAllBytes(path);
            }
            else
            {
                var resourceName = BuildEmbeddedManifestResourceName(entry);
                using var stream = typeof(IntegrationCatalog).Assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                bytes = ms.ToArray();
            }
            // Byte-hash-verify before parsing.
            // A mismatch means the manifest and catalog.json drifted
            // — refuse rather than silently serving potentially corrupt JSON.
            if (!HashMatches(bytes, entry.ManifestSha256)) return null;
            var manifest = JsonSerializer.Deserialize(
                bytes,
                IntegrationCatalogJsonContext.Default.IntegrationManifest);
            if (manifest != null) ValidatePolicyTemplatesAdvisory(manifest);
            return manifest;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Advisory only: questionable policy templates are reported in debug
    // builds but never reject the manifest.
    private static void ValidatePolicyTemplatesAdvisory(IntegrationManifest manifest)
    {
        if (manifest.PolicyTemplates.Count == 0) return;
        var hasRecommended = manifest.PolicyTemplates.Any(t => t.Recommended);
        Debug.WriteLineIf(!hasRecommended, "Integration manifest has no recommended policy template.");
        var knownToolCount = manifest.KnownTools?.Count ?? 0;
        foreach (var template in manifest.PolicyTemplates)
        {
            var toolCount = template.Tools?.Count ?? 0;
            var hasSelection = !string.IsNullOrWhiteSpace(template.Default) || toolCount > 0;
            var hasPolicyFile = !string.IsNullOrWhiteSpace(template.PolicyFile);
            if (hasSelection && hasPolicyFile)
                Debug.WriteLine("Policy template sets both a tool selection and a policy file.");
            else if (!hasSelection)
                Debug.WriteLine("Policy template has neither a default nor tools.");
            // Checked per template, so this line repeats once for every template when KnownTools
            // is empty or null.
            if (knownToolCount == 0)
                Debug.WriteLine("Integration manifest lists no known tools.");
        }
    }

    private static string BuildEmbeddedManifestResourceName(CatalogEntry entry)
    {
        // Manifest refs look like "integrations/datadog/manifest.json"; the
        // embedded resource path follows the same layout under
        // NorvaNo.Bootstrap.Core/Resources/catalog.v1/. Replace slashes
        // with dots and prepend the root namespace.
        var relative = entry.ManifestRef.Replace('/', '.');
        return $"NorvaNo.Bootstrap.Core.Resources.catalog.v1.{relative}";
    }

    private static bool HashMatches(byte[] bytes, string expectedHex)
    {
        // An entry without a recorded hash never verifies, so its manifest is always unavailable.
        if (string.IsNullOrWhiteSpace(expectedHex)) return false;
        var hash = SHA256.HashData(bytes);
        var actualHex = Convert.ToHexString(hash);
        // Case-insensitive because Convert.ToHexString emits uppercase while catalog hashes may be
        // lowercase.
        return string.Equals(actualHex, expectedHex, StringComparison.OrdinalIgnoreCase);
    }
}
