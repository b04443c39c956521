using System.Text.RegularExpressions;
using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Keeps the known-model catalog current by fetching each provider's live /v1/models list
/// and tier-curating it (the "newest Opus, one of each Google tier, the newest GPT model per tier"
/// display-layer rules). A provider list that was fetched recently is reused; otherwise it is
/// fetched with the user's stored key. Any failure falls back to the embedded catalog — curation
/// and the live catalog are enhancements, never a bootstrap blocker.
/// </summary>
public static class ModelCatalogRefreshService
{
    /// <summary>How long a cached model list is trusted before hitting /v1/models again.</summary>
    public static TimeSpan CacheTtl { get; set; } = TimeSpan.FromHours(12);

    /// <summary>
    /// Test seam — when non-null, returns the raw response (<c>/models</c> payload) directly instead
    /// of issuing an HTTP fetch. Lets unit tests verify curation without a live server.
    /// </summary>
    internal static Func<string, string, CancellationToken, Task<string>>? FetchOverride { get; set; }

    private static readonly ProviderModelListFetcher s_fetcher = new();

    /// <summary>
    /// Curates <paramref name="catalogProviderId"/> and returns the refreshed catalog entry
    /// (the embedded entry when the refresh fails or finds nothing). Never throws.
    /// </summary>
    public static async Task<ProviderRefreshResult> RefreshProviderAsync(
        string catalogProviderId,
        string apiKey,
        CancellationToken ct = default,
        Action<string>? log = null)
    {
        var embedded = ModelCatalog.GetProviders()
            .FirstOrDefault(p => string.Equals(p.Provider, catalogProviderId, StringComparison.OrdinalIgnoreCase));
        if (embedded is null)
        {
            log?.Invoke($"Provider '{catalogProviderId}' is not in the catalog; cannot refresh.");
            // A provider missing from the catalog yields an empty entry whose default is the
            // provider id, so callers still get a result instead of an exception.
            return new ProviderRefreshResult(
                new KnownProviderEntry { Provider = catalogProviderId, DisplayName = catalogProviderId, DefaultModel = catalogProviderId, Models = Array.Empty<KnownModelEntry>() },
                FromLive: false);
        }

        var cachedAt = ModelCatalog.GetCachedRefreshedAt(catalogProviderId);
        // The freshness check comes before the key check, so a recently cached provider reports
        // LiveExists without needing a key; the entry returned is the catalog's current one, which
        // already holds the cached list after TryCache.
        if (cachedAt is { } ts && DateTimeOffset.UtcNow - ts < CacheTtl)
        {
            log?.Invoke($"{catalogProviderId} model list is fresh (cached {ts:o}); skipping live fetch.");
            return new ProviderRefreshResult(embedded, FromLive: true);
        }
        // With no key there is nothing to fetch, so the embedded entry is returned and no cache
        // timestamp is written; the next call checks again.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            log?.Invoke($"No API key for {catalogProviderId}; using the embedded catalog.");
            return new ProviderRefreshResult(embedded, FromLive: false);
        }

        try
        {
            var provider = AgentProviderCatalog.Find(CatalogAgentId, catalogProviderId);
            var raw = await SourceRawModelsAsync(catalogProviderId, provider, apiKey, embedded.BaseUrl, ct, log).ConfigureAwait(false);
            if (raw is null)
            {
                log?.Invoke($"{catalogProviderId}: no live model list (not fetchable or the fetch failed); using the embedded catalog.");
                return new ProviderRefreshResult(embedded, FromLive: false);
            }
            var curated = Curate(catalogProviderId, raw);
            if (curated.Count == 0)
            {
                log?.Invoke($"{catalogProviderId} returned no curated models; using the embedded catalog.");
                return new ProviderRefreshResult(embedded, FromLive: false);
            }

            var entry = embedded with
            {
                Models = curated,
                DefaultModel = RecomputeDefault(catalogProviderId, curated, embedded.DefaultModel),
            };
            // Only a non-empty curated list reaches the cache, so an empty or failed fetch never
            // overwrites the stored list or resets the refresh time.
            TryCache(catalogProviderId, entry, log);
            log?.Invoke($"Refreshed {curated.Count} {catalogProviderId} model(s) from the live API.");
            return new ProviderRefreshResult(entry, FromLive: true);
        }
        catch (Exception ex)
        {
            log?.Invoke($"Live model refresh for {catalogProviderId} failed ({ex.Message}); using the embedded catalog.");
            return new ProviderRefreshResult(embedded, FromLive: false);
        }
    }

    /// <summary>
    /// Provider-generic refresh: fetches live models for ANY provider the agent registry knows, with
    /// that provider's curation strategy (openai/anthropic/google get the tier treatment; every
    /// other OpenAI-compatible provider gets a generic newest-first cap via CurateGeneric). This is
    /// what makes <c>norvano model list &lt;provider&gt; --latest</c> useful for LM Studio/Ollama/
    /// Groq/vLLM etc. Errors are logged and a fallback result is returned — a curation failure never
    /// breaks model listing.
    /// </summary>
    public static async Task<ProviderRefreshResult> RefreshProviderAsync(
        AgentProviderInfo? provider,
        string curationProviderId,
        string? apiKey,
        string? baseUrl,
        CancellationToken ct = default,
        Action<string>? log = null)
    {
        // Always retain a value even if the fallback path runs; we return this on any failure.
        var fallback = ModelCatalog.GetProviders()
            .FirstOrDefault(p => string.Equals(p.Provider, curationProviderId, StringComparison.OrdinalIgnoreCase))
            ?? new KnownProviderEntry { Provider = curationProviderId, DisplayName = provider?.DisplayName ?? curationProviderId, DefaultModel = string.Empty, Models = Array.Empty<KnownModelEntry>() };

        try
        {
            // A null key is passed as an empty string, so keyless local servers can still be
            // queried.
            var raw = await SourceRawModelsAsync(curationProviderId, provider, apiKey ?? string.Empty, baseUrl, ct, log)
                .ConfigureAwait(false);
            if (raw is null)
            {
                log?.Invoke($"{curationProviderId}: no live model list (not fetchable or the fetch failed); using the embedded catalog.");
                return new ProviderRefreshResult(fallback, FromLive: false);
            }
            var curated = Curate(curationProviderId, raw);
            if (curated.Count == 0)
            {
                log?.Invoke($"{curationProviderId} returned no curated models; using the embedded catalog.");
                return new ProviderRefreshResult(fallback, FromLive: false);
            }

            // This overload has no stored default to keep, so the first curated entry becomes the
            // default; it also never caches or checks the TTL.
            var entry = fallback with { Models = curated, DefaultModel = curated[0].Id };
            log?.Invoke($"Refreshed {curated.Count} {curationProviderId} model(s) from the live API.");
            return new ProviderRefreshResult(entry, FromLive: true);
        }
        catch (Exception ex)
        {
            log?.Invoke($"Live model refresh for {curationProviderId} failed ({ex.Message}); using the embedded catalog.");
            return new ProviderRefreshResult(fallback, FromLive: false);
        }
    }

    /// <summary>Obtains a provider's raw listed models — via the test override, else a live fetch.</summary>
    private static async Task<IReadOnlyList<RawModel>?> SourceRawModelsAsync(
        string catalogProviderId,
        AgentProviderInfo? provider,
        string apiKey,
        string? baseUrl,
        CancellationToken ct,
        Action<string>? log = null)
    {
        // The override takes priority over any real fetch and still goes through the normal
        // parser, so tests cover parsing plus curation.
        if (FetchOverride is { } fo)
        {
            var overrideBody = await fo(catalogProviderId, apiKey, ct).ConfigureAwait(false);
            // A registry strategy wins; otherwise the strategy is derived from the provider id,
            // with "auto" for unknown ids.
            var overrideStrategy = provider?.Strategy ?? StrategyFor(catalogProviderId);
            log?.Invoke($"[test override] {overrideBody.Length} chars");
            log?.Invoke("Raw response:\n" + overrideBody);
            return ProviderModelListParser.Parse(overrideBody, overrideStrategy, catalogProviderId);
        }
        // Without registry info there is nothing to fetch, and null leads callers to the fallback
        // entry.
        return provider is null ? null : await s_fetcher.FetchAsync(provider, apiKey, baseUrl, ct, log).ConfigureAwait(false);
    }

    private const string CatalogAgentId = "openclaw";

    /// <summary>
    /// Only the three tiered providers get named strategies; all others fall to "auto".
    /// </summary>
    private static string StrategyFor(string catalogProviderId)
        => catalogProviderId.ToLowerInvariant() switch
        {
            "openai" => "openai",
            "anthropic" => "anthropic",
            "google" => "google",
            _ => "auto",
        };

    private static void TryCache(string catalogProviderId, KnownProviderEntry entry, Action<string>? log)
    {
        try
        {
            // The whole provider list is rewritten with just this provider's entry replaced; the
            // timestamp map holds only this provider's refresh time.
            var providers = ModelCatalog.GetProviders()
                .Select(p => string.Equals(p.Provider, catalogProviderId, StringComparison.OrdinalIgnoreCase) ? entry : p)
                .ToList();
            ModelCatalog.SaveOverride(
                providers,
                new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase) { [catalogProviderId] = DateTimeOffset.UtcNow });
        }
        catch (Exception ex)
        {
            // Failing to cache is logged but not rethrown, so the refreshed entry is still
            // returned to the caller.
            log?.Invoke($"Could not cache refreshed {catalogProviderId} models: {ex.Message}");
        }
    }

    // ---------------- tier curation ----------------

    /// <summary>Public for tests: raw /v1/models body → curated entries for one provider.</summary>
    public static IReadOnlyList<KnownModelEntry> CurateModels(string catalogProviderId, string responseJson)
        => Curate(catalogProviderId, ProviderModelListParser.Parse(responseJson, StrategyFor(catalogProviderId), catalogProviderId));

    public static IReadOnlyList<KnownModelEntry> Curate(string catalogProviderId, IReadOnlyList<RawModel> models)
        => catalogProviderId.ToLowerInvariant() switch
        {
            "openai" => CurateOpenAi(models),
            "anthropic" => CurateAnthropic(models),
            "google" => CurateGoogle(models),
            _ => CurateGeneric(catalogProviderId, models),    // any other OpenAI-compatible provider
        };

    // ---- OpenAI: newest per Sol>Terra>Luna>standard text tier, exclusions applied ----

    private static readonly string[] s_openAiExclusions =
    {
        "embedding", "tts", "whisper", "audio", "realtime", "image", "dall-e", "moderation",
        "transcribe", "search", "codex", "sora", "translate", "pro",   // Codex/Pro = separate agentic/reasoning product lines
    };

    private static readonly string[] s_openAiTierOrder = { "sol", "terra", "luna", "standard", "mini", "nano" };

    private static IReadOnlyList<KnownModelEntry> CurateOpenAi(IReadOnlyList<RawModel> models)
    {
        // Best (newest) candidate per tier.
        var bestByTier = new Dictionary<string, (string Bare, (int Major, int Minor) Version, long Created)>(StringComparer.Ordinal);
        foreach (var m in models)
        {
            var id = m.Id;
            // Dated snapshots are dropped before tiering, so only rolling aliases compete;
            // "gpt-4o-2024-08-06" never wins a tier even if it is the newest listing.
            if (!IsOpenAiChatModel(id) || IsDatedSnapshot(id)) continue;
            var tier = ClassifyOpenAiTier(id);
            var version = ParseVersion(id);
            var created = CreatedSeconds(m);
            if (!bestByTier.TryGetValue(tier, out var incumbent) || IsNewer(version, created, incumbent.Version, incumbent.Created))
                bestByTier[tier] = (id, version, created);
        }

        var result = new List<KnownModelEntry>();
        // Output order follows the tier list rather than fetch order, so sol always comes first
        // when present and curated[0] is the top tier found.
        foreach (var tier in s_openAiTierOrder)
        {
            if (!bestByTier.TryGetValue(tier, out var best)) continue;
            result.Add(new KnownModelEntry
            {
                Id = $"openai/{best.Bare}",
                ProviderModelId = best.Bare,
                DisplayName = SynthesizeOpenAiDisplayName(best.Bare),
            });
        }
        return result;
    }

    /// <summary>Chat-capable OpenAI text model (gpt-*, chatgpt-*, o-series numeric), no excluded tokens.</summary>
    private static bool IsOpenAiChatModel(string id)
    {
        if (!(id.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)
              || id.StartsWith("chatgpt-", StringComparison.OrdinalIgnoreCase)
              || Regex.IsMatch(id, @"^o\d", RegexOptions.IgnoreCase)))
            return false;

        // Exclusions are whole hyphen-delimited tokens, so declarative model ids (e.g.
        // "deployment-finance") that merely contain an excluded substring stay eligible.
        var tokens = id.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // A single matching token excludes the id, e.g. "gpt-5-pro" and "gpt-4o-realtime-preview"
        // are both dropped.
        return !s_openAiExclusions.Any(x => tokens.Any(t => string.Equals(t, x, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Tier key: standard / mini / nano / sol / terra / luna (most-specific suffix first).</summary>
    private static string ClassifyOpenAiTier(string id)
    {
        // The suffix checks run in a fixed order and only match a trailing "-token", so
        // "gpt-5-mini" is "mini" while an id that merely contains "mini" in the middle is
        // "standard".
        if (id.EndsWith("-sol", StringComparison.OrdinalIgnoreCase)) return "sol";
        if (id.EndsWith("-terra", StringComparison.OrdinalIgnoreCase)) return "terra";
        if (id.EndsWith("-luna", StringComparison.OrdinalIgnoreCase)) return "luna";
        if (id.EndsWith("-mini", StringComparison.OrdinalIgnoreCase)) return "mini";
        if (id.EndsWith("-nano", StringComparison.OrdinalIgnoreCase)) return "nano";
        return "standard";
    }

    /// <summary>"gpt-5.6-sol" → "GPT-5.6 Sol"; "o4-mini" → "O4 Mini". Never ships a raw id as a label.</summary>
    private static string SynthesizeOpenAiDisplayName(string id)
    {
        var suffix = id.EndsWith("-sol", StringComparison.OrdinalIgnoreCase) ? "Sol"
                   : id.EndsWith("-terra", StringComparison.OrdinalIgnoreCase) ? "Terra"
                   : id.EndsWith("-luna", StringComparison.OrdinalIgnoreCase) ? "Luna"
                   : id.EndsWith("-mini", StringComparison.OrdinalIgnoreCase) ? "Mini"
                   : id.EndsWith("-nano", StringComparison.OrdinalIgnoreCase) ? "Nano" : null;
        // The tier suffix is cut at the last hyphen before formatting and re-appended as a word,
        // so "gpt-5.6-sol" gives head "gpt-5.6" and then "GPT-5.6 Sol".
        var head = suffix is null ? id : id[..id.LastIndexOf('-')];
        var words = head.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Equals("gpt", StringComparison.OrdinalIgnoreCase) ? "GPT"
                : token.Equals("chatgpt", StringComparison.OrdinalIgnoreCase) ? "ChatGPT"
                : Regex.IsMatch(token, @"^o\d+$", RegexOptions.IgnoreCase) ? token.ToUpperInvariant()
                : char.IsDigit(token[0]) ? token : char.ToUpperInvariant(token[0]) + token[1..]);
        // Joining with spaces puts a space after "GPT"; this turns "GPT 5.6" back into "GPT-5.6"
        // while later words stay space-separated.
        var name = string.Join(' ', words).Replace("GPT ", "GPT-", StringComparison.Ordinal)
                                          .Replace("ChatGPT ", "ChatGPT-", StringComparison.Ordinal);
        return suffix is null ? name : name + " " + suffix;
    }

    // ---- Anthropic: newest Opus + newest Sonnet ----
    // Haiku is EXCLUDED, so the live catalog never surfaces a Haiku model.
    private static readonly string[] s_anthropicFamilyOrder = { "opus", "sonnet" };

    private static IReadOnlyList<KnownModelEntry> CurateAnthropic(IReadOnlyList<RawModel> models)
    {
        var bestByFamily = new Dictionary<string, (string Bare, string Display, (int Major, int Minor) Version, long Created)>(StringComparer.Ordinal);
        foreach (var m in models)
        {
            var id = m.Id;
            if (IsDatedSnapshot(id)) continue;
            var family = ClassifyAnthropicFamily(id);
            // The family test is a substring check with opus first, so an id naming both families
            // counts as opus.
            if (family is null) continue;   // skip Haiku and unrecognized ids; Opus/Sonnet are kept
            var bare = id;
            // The provider's own display name is kept when given; otherwise the raw id becomes the
            // label.
            var display = m.DisplayName ?? id;
            var version = ParseVersion(id);
            var created = CreatedSeconds(m);
            if (!bestByFamily.TryGetValue(family, out var incumbent) || IsNewer(version, created, incumbent.Version, incumbent.Created))
                bestByFamily[family] = (bare, display, version, created);
        }

        var result = new List<KnownModelEntry>();
        foreach (var family in s_anthropicFamilyOrder)
        {
            if (!bestByFamily.TryGetValue(family, out var best)) continue;
            result.Add(new KnownModelEntry { Id = $"anthropic/{best.Bare}", ProviderModelId = best.Bare, DisplayName = best.Display });
        }
        return result;
    }

    private static string? ClassifyAnthropicFamily(string id)
        => id.Contains("opus", StringComparison.OrdinalIgnoreCase) ? "opus"
         : id.Contains("sonnet", StringComparison.OrdinalIgnoreCase) ? "sonnet"
         : null;   // Haiku and anything unrecognized is excluded

    // ---- Google: the Small/Mid/Top alias trio, only when the API still lists that alias ----

    private static readonly (string AliasId, string Tier)[] s_googleAliases =
    {
        ("gemini-pro-latest", "Gemini Pro"),
        ("gemini-flash-latest", "Gemini Flash"),
        ("gemini-flash-lite-latest", "Gemini Flash Lite"),
    };

    // Image/audio/embedding/aqa lines never represent a tier trio.
    private static readonly string[] s_googleExclusions = { "native-audio", "audio", "embedding", "imagen", "aqa" };

    private static IReadOnlyList<KnownModelEntry> CurateGoogle(IReadOnlyList<RawModel> models)
    {
        // Exclusion is by substring here, unlike the OpenAI token rule, so any id containing
        // "audio" is dropped.
        var ids = new HashSet<string>(
            models.Select(m => m.Id).Where(id => !IsExcludedGoogleModel(id)),
            StringComparer.OrdinalIgnoreCase);
        var result = new List<KnownModelEntry>();
        foreach (var (aliasId, tier) in s_googleAliases)
        {
            // Aliases are matched case-insensitively against the listed ids, and an alias the API
            // no longer lists is left out instead of being invented.
            if (!ids.Contains(aliasId)) continue;
            result.Add(new KnownModelEntry { Id = $"google/{aliasId}", ProviderModelId = aliasId, DisplayName = tier });
        }
        return result;
    }

    private static bool IsExcludedGoogleModel(string id)
        => s_googleExclusions.Any(x => id.Contains(x, StringComparison.OrdinalIgnoreCase));

    // ---- Generic: any other OpenAI-compatible provider (LM Studio, Ollama, Groq, vLLM, …). ----
    // No tier trio applies, so models are CAPPED at the most recent GenericModelCap, so a
    // local server with hundreds of files stays pickable. Order: dated snapshots dropped,
    // deduped by id, newest first (family version desc, then created desc) — the most recent files win.
    private const int GenericModelCap = 5;

    private static IReadOnlyList<KnownModelEntry> CurateGeneric(string providerId, IReadOnlyList<RawModel> models)
    {
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        return models
            .Where(m => !IsDatedSnapshot(m.Id))
            .Where(m => seen.Add(m.Id))   // keeps the first occurrence of each id (dedupe)
            .Select(m => (Model: m, Version: ParseVersion(m.Id), Created: CreatedSeconds(m)))
            .OrderByDescending(x => x.Version.Item1)
            .ThenByDescending(x => x.Version.Item2)
            .ThenByDescending(x => x.Created)
            .Take(GenericModelCap)
            .Select(x => new KnownModelEntry
            {
                Id = $"{providerId}/{x.Model.Id}",
                ProviderModelId = x.Model.Id,
                DisplayName = x.Model.DisplayName ?? x.Model.Id,
            })
            .ToList();
    }

    // ---------------- shared helpers ----------------

    /// <summary>
    /// Keeps the provider's tier when a curated model in that tier still exists ("never silently
    /// change the user's default tier"); otherwise falls back to the first curated entry.
    /// </summary>
    private static string RecomputeDefault(string providerId, IReadOnlyList<KnownModelEntry> curated, string previousDefault)
    {
        // A stored default like "openai/gpt-5-mini" is cut after the first slash to "gpt-5-mini"
        // so it is tiered the same way as the bare curated ids.
        var previousBare = previousDefault.Contains('/') ? previousDefault[(previousDefault.IndexOf('/') + 1)..] : previousDefault;
        var previousTier = TierOf(providerId, previousBare);
        // The first curated model in the old default's tier is taken; with tier-ordered lists that
        // is the newest of that tier.
        var sameTier = curated.FirstOrDefault(m => string.Equals(TierOf(providerId, m.ProviderModelId), previousTier, StringComparison.OrdinalIgnoreCase));
        // curated is non-empty here because callers return early on zero curated models, so
        // curated[0] cannot throw.
        return (sameTier ?? curated[0]).Id;
    }

    private static string TierOf(string providerId, string bareId)
        => providerId.ToLowerInvariant() switch
        {
            "openai" => ClassifyOpenAiTier(bareId),
            "anthropic" => ClassifyAnthropicFamily(bareId) ?? "other",
            "google" => bareId.Contains("flash-lite", StringComparison.OrdinalIgnoreCase) ? "flash-lite"
                      : bareId.Contains("flash", StringComparison.OrdinalIgnoreCase) ? "flash"
                      : bareId.Contains("pro", StringComparison.OrdinalIgnoreCase) ? "pro"
                      : "other",
            _ => "other",
        };

    /// <summary>
    /// A missing creation time counts as 0, so any timestamped model of the same version beats it.
    /// </summary>
    private static long CreatedSeconds(RawModel model) => model.Created?.ToUnixTimeSeconds() ?? 0;

    /// <summary>Extracts the leading version, e.g. "opus-4.7" → (4,7); "claude-opus-4-7" → (4,7); "gpt-5.6-sol" → (5,6).</summary>
    private static (int Major, int Minor) ParseVersion(string id)
    {
        // The first digit run is the major and an optional "." or "-" joined run the minor, so
        // "claude-opus-4-7" gives (4,7); an id with no digits gives (0,0), which sorts below every
        // versioned id.
        var m = Regex.Match(id, @"(\d+)(?:[.\-](\d+))?");
        if (!m.Success) return (0, 0);
        var major = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var minor = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        return (major, minor);
    }

    /// <summary>Exclude dated snapshot ids like gpt-4o-2024-08-06 (ends with a date or 8-digit stamp).</summary>
    private static bool IsDatedSnapshot(string id) => Regex.IsMatch(id, @"(\d{4}-\d{2}-\d{2}|\d{8})$");

    private static bool IsNewer((int Major, int Minor) a, long aCreated, (int Major, int Minor) b, long bCreated)
    {
        // Version outranks creation time, so a 5.1 model listed earlier still beats a 4.9 listed
        // later; ties on both keep the incumbent, so the first one seen wins.
        if (a.Major != b.Major) return a.Major > b.Major;
        if (a.Minor != b.Minor) return a.Minor > b.Minor;
        return aCreated > bCreated;   // same version family: newer timestamp wins
    }
}
