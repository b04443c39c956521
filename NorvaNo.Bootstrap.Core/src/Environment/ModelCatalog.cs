/*
 * Keeps a process-wide cache of AI providers and their models, built from a JSON catalog. The
 * catalog is read from an override file in the data directory when one can be read, and from an
 * embedded resource otherwise. The getters build the cache lazily under one lock. SaveOverride
 * writes a new override file, carries over refresh timestamps from the old file, and then clears
 * the cache so the next read rebuilds from disk. The embedded-only provider list is cached
 * separately and is not cleared by Invalidate.
 */
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

public static class ModelCatalog
{
    /// <summary>
    /// Guards all three caches. C# locks are reentrant, so the getters can call EnsureLoaded, which
    /// locks again, while already holding this lock.
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Assigned together with s_models by EnsureLoaded and cleared together by Invalidate, so the
    /// two always come from the same catalog.
    /// </summary>
    private static IReadOnlyList<KnownProviderEntry>? s_providers;
    private static IReadOnlyList<OpenClawModelEntry>? s_models;
    /// <summary>
    /// Built only from the embedded resource, whatever the override file holds.
    /// </summary>
    private static IReadOnlyList<KnownProviderEntry>? s_embeddedProviders;

    public static IReadOnlyList<KnownProviderEntry> GetProviders()
    {
        lock (s_lock)
        {
            EnsureLoaded();
            // EnsureLoaded has just assigned both lists, so the null-forgiving operator holds.
            // Callers share this list instance.
            return s_providers!;
        }
    }

    public static IReadOnlyList<OpenClawModelEntry> GetModels()
    {
        lock (s_lock)
        {
            EnsureLoaded();
            return s_models!;
        }
    }

    public static IReadOnlyList<KnownProviderEntry> GetEmbeddedProviders()
    {
        // Fast path without taking the lock once the list has been built.
        if (s_embeddedProviders is not null) { return s_embeddedProviders; }
        lock (s_lock)
        {
            // ??= under the lock means concurrent first callers parse the resource only once.
            s_embeddedProviders ??= BuildFromCatalog(LoadEmbedded()).Providers;
        }
        return s_embeddedProviders;
    }

    public static KnownProviderEntry? GetProvider(string catalogId)
    {
        // A blank id returns null without loading the catalog.
        if (string.IsNullOrWhiteSpace(catalogId)) { return null; }
        // If two entries differ only by case, the first one in catalog order wins.
        return GetProviders().FirstOrDefault(p => string.Equals(p.Provider, catalogId, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<(string CatalogId, string DisplayName, string DefaultModel)> GetProviderTuples()
    {
        // Builds a fresh list on every call.
        return GetProviders().Select(p => (p.Provider, p.DisplayName, p.DefaultModel)).ToList();
    }

    public static bool HasProvider(string provider)
    {
        // A null argument matches nothing, because BuildFromCatalog never produces a null
        // Provider.
        return GetProviders().Any(p => string.Equals(p.Provider, provider, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The next getter call reloads from the override file or the resource.
    /// </summary>
    internal static void Invalidate()
    {
        lock (s_lock)
        {
            s_providers = null;
            s_models = null;
        }
    }

    internal static string GetOverridePath()
    {
        return Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "model-catalog.json");
    }

    internal static DateTimeOffset? GetCachedRefreshedAt(string provider)
    {
        // Reads and parses the file on every call. It does not use the in-memory cache.
        var doc = TryLoadOverride();
        var entry = doc?.Providers?.FirstOrDefault(p => string.Equals(p.Id, provider, StringComparison.OrdinalIgnoreCase));
        var raw = entry?.RefreshedAt;
        // RoundtripKind parses the "o" format that SaveOverride writes. A missing provider or an
        // unparseable value gives null.
        return raw is not null && DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t
            : null;
    }

    internal static void SaveOverride(
        IReadOnlyList<KnownProviderEntry> providers,
        IReadOnlyDictionary<string, DateTimeOffset> refreshedAt)
    {
        // Old timestamps are keyed case-insensitively, so a provider that is not refreshed in this
        // save keeps its earlier RefreshedAt.
        var existing = TryLoadOverride()?.Providers?
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .ToDictionary(p => p.Id!, p => p.RefreshedAt, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Only the given providers are written, and any provider missing from the list drops out
        // of the file. For example, if refreshedAt has "a" and the old file had "b", then "a" gets
        // the new timestamp and "b" keeps its stored string.
        var root = new CatalogRoot
        {
            Version = 3,
            LastUpdated = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Providers = providers.Select(p => new CatalogProvider
            {
                Id = p.Provider,
                DisplayName = p.DisplayName,
                DefaultModel = p.DefaultModel,
                BaseUrl = p.BaseUrl,
                Api = p.Api,
                ApiKeyUrl = p.ApiKeyUrl,
                ApiKeyGuide = p.ApiKeyGuide,
                RefreshedAt = refreshedAt.TryGetValue(p.Provider, out var at)
                    ? at.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    : existing.GetValueOrDefault(p.Provider),
                Models = p.Models.Select(m => new CatalogModel
                {
                    Id = m.Id,
                    ProviderModelId = m.ProviderModelId,
                    DisplayName = m.DisplayName
                }).ToList()
            }).ToList()
        };

        var path = GetOverridePath();
        var dir = Path.GetDirectoryName(path);
        // Creates the data directory on first save so the write cannot fail because the folder is
        // missing.
        if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
        File.WriteAllText(path, JsonSerializer.Serialize(root, ModelCatalogJsonContext.Default.CatalogRoot));
        // Clears the cache so later reads see the file that was just written.
        Invalidate();
    }

    private static void EnsureLoaded()
    {
        // Double-checked, so calls after the first load skip the lock.
        if (s_providers is not null) { return; }
        lock (s_lock)
        {
            if (s_providers is not null) { return; }
            // If the override file is missing or unreadable, TryLoadOverride returns null and the
            // embedded resource is used.
            var catalog = TryLoadOverride() ?? LoadEmbedded();
            (s_providers, s_models) = BuildFromCatalog(catalog);
        }
    }

    private static CatalogRoot? TryLoadOverride()
    {
        try
        {
            var path = GetOverridePath();
            if (!File.Exists(path)) { return null; }
            // Any read or parse exception is caught below and treated like a missing file.
            return JsonSerializer.Deserialize(File.ReadAllText(path), ModelCatalogJsonContext.Default.CatalogRoot);
        }
        catch
        {
            return null;
        }
    }

    private static CatalogRoot LoadEmbedded()
    {
        // A missing resource or a null result throws, because there is no further fallback.
        using var stream = typeof(ModelCatalog).Assembly.GetManifestResourceStream(
            "NorvaNo.Bootstrap.Core.Resources.model-catalog.json")
            ?? throw new InvalidOperationException("Embedded resource 'NorvaNo.Bootstrap.Core.Resources.model-catalog.json' not found.");
        return JsonSerializer.Deserialize(stream, ModelCatalogJsonContext.Default.CatalogRoot)
            ?? throw new InvalidOperationException("Failed to deserialize embedded model catalog.");
    }

    private static (IReadOnlyList<KnownProviderEntry> Providers, IReadOnlyList<OpenClawModelEntry> Models) BuildFromCatalog(CatalogRoot catalog)
    {
        var providers = new List<KnownProviderEntry>();
        var models = new List<OpenClawModelEntry>();

        foreach (var provider in catalog.Providers ?? new List<CatalogProvider>())
        {
            // Providers with blank ids are skipped, and so are their models.
            if (string.IsNullOrWhiteSpace(provider.Id)) { continue; }

            var catalogModels = (provider.Models ?? new List<CatalogModel>())
                .Where(m => !string.IsNullOrWhiteSpace(m.Id))
                .ToList();
            // A missing ProviderModelId is derived from the Id, and a missing DisplayName falls
            // back to the Id.
            var knownModels = catalogModels.Select(m => new KnownModelEntry
            {
                Id = m.Id!,
                ProviderModelId = m.ProviderModelId ?? GetProviderModelId(m.Id!),
                DisplayName = m.DisplayName ?? m.Id!
            }).ToList();

            providers.Add(new KnownProviderEntry
            {
                Provider = provider.Id!,
                DisplayName = provider.DisplayName ?? provider.Id!,
                DefaultModel = provider.DefaultModel ?? catalogModels.FirstOrDefault()?.Id ?? provider.Id!,
                BaseUrl = provider.BaseUrl,
                Api = provider.Api,
                ApiKeyUrl = provider.ApiKeyUrl,
                ApiKeyGuide = provider.ApiKeyGuide,
                Models = knownModels
            });

            foreach (var model in catalogModels)
            {
                models.Add(new OpenClawModelEntry
                {
                    Id = model.Id!,
                    Provider = provider.Id!,
                    DisplayName = (model.DisplayName ?? model.Id!) + " (" + (provider.DisplayName ?? provider.Id!) + ")"
                });
            }
        }

        return (providers, models);
    }

    private static string GetProviderModelId(string modelId)
    {
        var slash = modelId.IndexOf('/');
        // Takes the text after the first slash: "a/b" gives "b" and "a/b/c" gives "b/c". "abc" and
        // "abc/" are returned unchanged.
        return slash < 0 || slash >= modelId.Length - 1 ? modelId : modelId[(slash + 1)..];
    }

    /// <summary>
    /// Mirrors the JSON shape. Every field is nullable because the file may omit any of them.
    /// </summary>
    internal sealed class CatalogRoot
    {
        public int Version { get; set; }
        public string? LastUpdated { get; set; }
        public List<CatalogProvider>? Providers { get; set; }
    }

    internal sealed class CatalogProvider
    {
        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? DefaultModel { get; set; }
        public string? BaseUrl { get; set; }
        public string? Api { get; set; }
        public string? ApiKeyUrl { get; set; }
        public string? ApiKeyGuide { get; set; }
        public string? RefreshedAt { get; set; }
        public List<CatalogModel>? Models { get; set; }
    }

    internal sealed class CatalogModel
    {
        public string? Id { get; set; }
        public string? ProviderModelId { get; set; }
        public string? DisplayName { get; set; }
    }
}
