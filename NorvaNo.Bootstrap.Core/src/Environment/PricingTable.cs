using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Shared model → per-million-token pricing table, keyed by
/// "provider/modelId".
///
/// The table is the shipped default overridden per field by the local
/// overlay model-pricing.json in the NorvaNo data directory (see
/// GetOverlayPath). Overlay rows are full rows ("provider" + "modelId"
/// required); a malformed overlay silently keeps the default table.
/// Edit the overlay and call PricingTable.Invalidate() to refresh the
/// app-lifetime cache.
///
/// Resolution rules:
///  - "provider/modelId" full ids resolve exactly.
///  - Bare modelIds resolve through a private bare index built from
///    every table entry; models offered by several providers resolve
///    when all their rows share the same pricing. A bare modelId whose
///    pricings disagree is omitted from the bare index and resolves only
///    via the full id.
///  - Unknown ids return null — callers must hide rather than display
///    zero when pricing is unknown.
/// </summary>
public sealed class PricingTable
{
    private static readonly object s_lock = new();

    private readonly PricingIndex _index;
    private static PricingTable? s_shared;

    private PricingTable(PricingIndex index)
    {
        _index = index;
    }

    /// <summary>
    /// Process-wide cached instance: the embedded table merged with the
    /// data-directory overlay, built once on first access. Call
    /// <see cref="Invalidate"/> after editing the overlay file.
    /// </summary>
    public static PricingTable Shared
    {
        get
        {
            // Unlocked fast path; once built, readers never take the lock. A racing Invalidate can
            // still hand back the old instance for this one call.
            if (s_shared is not null) return s_shared;
            lock (s_lock)
            {
                // Rechecked under the lock so threads racing on first access build the index only
                // once.
                return s_shared ??= new PricingTable(BuildIndex(LoadEntries()));
            }
        }
    }

    /// <summary>
    /// Drops the Shared cache so the next access re-reads the embedded
    /// table and overlay. For tests and explicit refresh after editing
    /// the overlay file.
    /// </summary>
    internal static void Invalidate()
    {
        lock (s_lock)
        {
            // Only the reference is dropped; instances already handed out keep their own immutable
            // index.
            s_shared = null;
        }
    }

    public static PricingTable FromEntries(IEnumerable<PricingEntry> entries)
        => new(BuildIndex(entries));

    /// <summary>
    /// Builds the merged table from the embedded default plus an overlay
    /// read from the given data directory instead of the configured one
    /// — lets tests write a model-pricing.json into a temp directory and
    /// assert the merge without touching shared state.
    /// </summary>
    internal static PricingTable LoadFromDirectoryForTests(string dataDir)
        => new(BuildIndex(LoadEmbeddedEntries()
            .Concat(LoadOverlayEntriesFrom(Path.Combine(dataDir, "model-pricing.json")))));

    /// <summary>
    /// Overlay path: model-pricing.json in the NorvaNo data directory.
    /// Edit this file to override or extend the embedded default without
    /// a rebuild.
    /// </summary>
    internal static string GetOverlayPath()
        => Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "model-pricing.json");

    /// <summary>
    /// Resolves pricing by model id. "provider/modelId" resolves exactly;
    /// a bare modelId resolves through the bare index; unknowns return
    /// null.
    /// </summary>
    public ModelPricing? Resolve(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return null;

        var slash = modelId.IndexOf('/');
        // slash > 0 so a leading "/" is not taken as an empty provider; it falls through to the
        // bare index with the slash kept. Only the first slash splits, so "a/b/c" becomes provider
        // "a", model "b/c".
        if (slash > 0)
        {
            return Resolve(modelId[..slash], modelId[(slash + 1)..]);
        }

        return _index.ByBareId.GetValueOrDefault(modelId);
    }

    /// <summary>
    /// Resolves pricing by provider and bare modelId. Exact provider match
    /// first; falls back to bare-modelId resolution.
    /// </summary>
    public ModelPricing? Resolve(string? provider, string bareModelId)
    {
        if (string.IsNullOrWhiteSpace(bareModelId)) return null;

        // A full id missing from the table still gets a bare-index answer, so an unlisted provider
        // can inherit a price from a model id shared elsewhere.
        if (!string.IsNullOrWhiteSpace(provider)
            && _index.ByFullId.TryGetValue(provider + "/" + bareModelId, out var full))
        {
            return full;
        }

        return _index.ByBareId.GetValueOrDefault(bareModelId);
    }

    private sealed record PricingIndex(
        IReadOnlyDictionary<string, ModelPricing> ByFullId,
        IReadOnlyDictionary<string, ModelPricing> ByBareId);

    private static PricingIndex BuildIndex(IEnumerable<PricingEntry> entries)
    {
        var full = new Dictionary<string, PricingEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Provider) || string.IsNullOrWhiteSpace(entry.ModelId))
            {
                continue;
            }
            // Later entries replace earlier ones for the same case-insensitive key, so overlay
            // rows, concatenated after the embedded rows, win. The replacement is a whole row, not
            // a per-field merge.
            full[entry.Provider + "/" + entry.ModelId] = entry;
        }

        var byFullId = new Dictionary<string, ModelPricing>(StringComparer.OrdinalIgnoreCase);
        var byBare = new Dictionary<string, ModelPricing>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (providerSlashModel, entry) in full)
        {
            byFullId[providerSlashModel] = entry.Pricing;

            // The first pricing seen for a bare id is kept; any later row that differs marks it
            // ambiguous instead of overwriting it.
            if (byBare.TryGetValue(entry.ModelId, out var existing))
            {
                // Record value equality, so rows match only when every field matches, AsOf and
                // Currency included. The same prices with a different AsOf still count as
                // ambiguous.
                if (existing != entry.Pricing)
                {
                    ambiguous.Add(entry.ModelId);
                }
            }
            else
            {
                byBare[entry.ModelId] = entry.Pricing;
            }
        }

        // Removal happens after the loop because a third row equal to the first must not re-add an
        // id already found ambiguous. Example: A=1, B=2, C=1 leaves the id out.
        foreach (var modelId in ambiguous)
        {
            byBare.Remove(modelId);
        }

        return new PricingIndex(byFullId, byBare);
    }

    private static IReadOnlyList<PricingEntry> LoadEntries()
    {
        var entries = new List<PricingEntry>();
        entries.AddRange(LoadEmbeddedEntries());
        entries.AddRange(LoadOverlayEntries());
        return entries;
    }

    private static IEnumerable<PricingEntry> LoadEmbeddedEntries()
    {
        const string resourceName = "NorvaNo.Bootstrap.Core.Resources.model-pricing.json";

        var assembly = typeof(PricingTable).Assembly;
        // Missing or unreadable embedded data throws rather than yielding an empty table, unlike
        // the overlay, which fails quietly.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found.");
        var root = JsonSerializer.Deserialize(stream, PricingJsonContext.Default.PricingFileRoot)
            ?? throw new InvalidOperationException("Failed to deserialize embedded model pricing.");

        return ToEntries(root);
    }

    private static IEnumerable<PricingEntry> LoadOverlayEntries()
        => LoadOverlayEntriesFrom(GetOverlayPath());

    /// <summary>
    /// Reads an overlay file; a missing or malformed file contributes no
    /// entries (the embedded default stays authoritative). Only rows with
    /// both provider and modelId are kept. Overlay prices are taken as
    /// given (the file is PricingTable-shaped, no currency conversion).
    /// </summary>
    private static IEnumerable<PricingEntry> LoadOverlayEntriesFrom(string path)
    {
        // Any failure, including I/O, JSON or access errors, is swallowed so a bad overlay cannot
        // block startup. The embedded rows still apply.
        try
        {
            if (!File.Exists(path))
            {
                return Array.Empty<PricingEntry>();
            }

            var root = JsonSerializer.Deserialize(
                File.ReadAllText(path), PricingJsonContext.Default.PricingFileRoot);
            return root is null ? Array.Empty<PricingEntry>() : ToEntries(root);
        }
        catch
        {
            return Array.Empty<PricingEntry>();
        }
    }

    private static IEnumerable<PricingEntry> ToEntries(PricingFileRoot root)
    {
        foreach (var row in root.Rows ?? new List<PricingRow>())
        {
            // Rows without both keys are dropped here, and BuildIndex repeats the check for
            // entries passed to FromEntries.
            if (string.IsNullOrWhiteSpace(row.Provider) || string.IsNullOrWhiteSpace(row.ModelId))
            {
                continue;
            }

            // Rows missing an input or output price are skipped entirely, so a partial overlay row
            // cannot clear an embedded price.
            var pricing = row.ToModelPricing(root.Currency);
            if (pricing is not null)
            {
                yield return new PricingEntry(row.Provider, row.ModelId, pricing);
            }
        }
    }

    internal sealed class PricingFileRoot
    {
        public int Version { get; set; }
        public string? Note { get; set; }
        public string? Currency { get; set; }
        public List<PricingRow>? Rows { get; set; }
    }

    internal sealed class PricingRow
    {
        public string? Provider { get; set; }
        public string? ModelId { get; set; }
        public decimal? InputPerMTok { get; set; }
        public decimal? OutputPerMTok { get; set; }
        public decimal? CacheReadPerMTok { get; set; }
        public decimal? CacheWritePerMTok { get; set; }
        public string? Currency { get; set; }
        public string? AsOf { get; set; }

        public ModelPricing? ToModelPricing(string? fileCurrency)
        {
            if (InputPerMTok is null || OutputPerMTok is null)
            {
                return null;
            }

            return new ModelPricing
            {
                InputPerMTok = InputPerMTok.Value,
                OutputPerMTok = OutputPerMTok.Value,
                CacheReadPerMTok = CacheReadPerMTok,
                CacheWritePerMTok = CacheWritePerMTok,
                Currency = Currency ?? fileCurrency ?? "USD",
                AsOf = AsOf,
            };
        }
    }
}
