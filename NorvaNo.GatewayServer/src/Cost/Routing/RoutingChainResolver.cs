using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// Composes OpenClaw's <b>agent-level</b> model chain for the cost-aware routing strategies:
/// a base model plus a fallback list.
///
/// <para>Every chain member is taken from the bundled catalog and must be confirmed by the live,
/// OpenClaw-delivered model list (<see cref="ServeableModels"/>), so a routing chain is never built
/// from a model the local OpenClaw cannot actually serve. The only exception is the primary of the
/// conservative chain: it stays the baseline model OpenClaw already proposed, even when the catalog
/// does not confirm it.</para>
/// </summary>
public sealed class RoutingChainResolver
{
    /// <summary>
    /// The agent whose recorded baseline model is adopted as the "keep the OpenClaw baseline" anchor.
    /// </summary>
    internal const string BaselineAgentKey = "openclaw";

    private readonly IOpenClawControlPlaneClient controlPlane;
    private readonly CostSettingsStore costSettings;
    private readonly ILogger<RoutingChainResolver> logger;
    private readonly Func<IReadOnlyList<KnownProviderEntry>> catalogProvider;
    private readonly PricingTable pricingTable;

    public RoutingChainResolver(
        IOpenClawControlPlaneClient controlPlane,
        CostSettingsStore costSettings,
        ILogger<RoutingChainResolver> logger)
        : this(controlPlane, costSettings, logger, ModelCatalog.GetEmbeddedProviders, PricingTable.Shared)
    {
    }

    internal RoutingChainResolver(
        IOpenClawControlPlaneClient controlPlane,
        CostSettingsStore costSettings,
        ILogger<RoutingChainResolver> logger,
        Func<IReadOnlyList<KnownProviderEntry>> catalogProvider,
        PricingTable pricingTable)
    {
        this.controlPlane = controlPlane;
        this.costSettings = costSettings;
        this.logger = logger;
        this.catalogProvider = catalogProvider;
        this.pricingTable = pricingTable;
    }

    /// <summary>
    /// Composes the agent-level model chain for <paramref name="profile"/>, or reports why one
    /// could not be composed (no baseline / no live serveable set / no serveable priced model).
    ///
    /// <para>When <paramref name="localFirstModelId"/> names a model that is <b>currently
    /// serveable</b> (in the live OpenClaw model list), the chain is <b>local-first</b>: that model
    /// becomes the primary, and the normally composed chain becomes its fallback tail. When the local
    /// model is <b>not</b> serveable the resolver composes the ordinary chain and says so in
    /// <see cref="RoutingChainResolution.Warnings"/>.</para>
    /// </summary>
    public Task<RoutingChainResolution> ResolveAsync(RoutingProfileSpec profile, CancellationToken ct)
        => ResolveAsync(profile, localFirstModelId: null, ct);

    /// <inheritdoc cref="ResolveAsync(RoutingProfileSpec,CancellationToken)"/>
    /// <param name="localFirstModelId">
    /// When set (and serveable), produce a local-first chain with this model as the primary.
    /// </param>
    public async Task<RoutingChainResolution> ResolveAsync(RoutingProfileSpec profile, string? localFirstModelId, CancellationToken ct)
    {
        var warnings = new List<string>();

        var baseline = ResolveBaselineModel();
        if (baseline is null)
        {
            warnings.Add("No OpenClaw baseline model is known yet, so no routing chain could be composed.");
            return new RoutingChainResolution { Warnings = warnings, ServeableSetAvailable = false };
        }

        // A null set means the live list could not be read, which is distinct from an empty list;
        // both lead to no chain, with different warnings.
        var serveable = await ServeableModels.LoadAsync(controlPlane, ct).ConfigureAwait(false);
        if (serveable is null)
        {
            warnings.Add("OpenClaw's live model list is unavailable, so no routing chain was composed (fail-closed).");
            return new RoutingChainResolution { Warnings = warnings, ServeableSetAvailable = false };
        }

        // The keys are checked against both the full and bare ids, so a catalog entry counts as
        // serveable under either form.
        var serveableKeys = ServeableModels.BuildKeys(serveable);

        // Eligible chain members: priced, not from a local provider, serveable (OpenClaw-confirmed),
        // deduplicated on the requestable id, and cheapest-first.
        var pool = FlattenCatalog()
            .Where(m => m.Pricing is not null
                        && !PricingResolver.IsLocalProvider(m.Provider)
                        && IsServeable(m, serveableKeys))
            .GroupBy(m => m.FullId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(m => m.Pricing!.InputPerMTok)
            .ToList();

        // An empty pool returns no primary even though a baseline exists, so nothing is pinned
        // when no model is both priced and confirmed.
        if (pool.Count == 0)
        {
            warnings.Add("No serveable priced model could be confirmed for the agent's provider, so no routing chain was composed (nothing is pinned rather than risk an unservable model).");
            return new RoutingChainResolution { Warnings = warnings, ServeableSetAvailable = true };
        }

        // Matching by bare id lets a baseline like "gpt-5.5" find the entry "openai/gpt-5.5"; when
        // several entries share that bare id, the cheapest wins because the pool is already
        // sorted.
        var baselineEntry = pool.FirstOrDefault(m => MatchesModel(m, baseline));
        // A null price means "price unknown", and the composers then admit every pool model rather
        // than none.
        var baselinePrice = baselineEntry?.Pricing?.InputPerMTok;

        string primary;
        IReadOnlyList<string> fallbacks;
        if (profile.KeepBaselineAsPrimary)
        {
            (primary, fallbacks) = ComposeConservative(baseline, baselineEntry, baselinePrice, pool, profile.MaxFallbacks);
        }
        else
        {
            (primary, fallbacks) = ComposeEscalating(baselineEntry, baselinePrice, pool, profile.CapAtBaseline, profile.MaxFallbacks);
        }

        if (!string.IsNullOrWhiteSpace(localFirstModelId))
        {
            // The local model is looked up in the live list and not in the pool, since local
            // providers are filtered out of the pool.
            var local = serveable.FirstOrDefault(m =>
                string.Equals(m.FullId, localFirstModelId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.BareId, localFirstModelId, StringComparison.OrdinalIgnoreCase));
            if (local is not null)
            {
                // Local-first: prepend the serveable local model and keep the normal
                // composed chain behind it.
                var withLocalFirst = new List<string> { primary };
                // The old primary joins the tail behind the local model; Dedupe then drops any
                // copy of the local id, so a chain "a" + ["b","a"] with local "a" yields "a" →
                // ["b"].
                withLocalFirst.AddRange(fallbacks);
                return new RoutingChainResolution
                {
                    Primary = local.FullId,
                    Fallbacks = Dedupe(local.FullId, withLocalFirst),
                    Warnings = warnings,
                    ServeableSetAvailable = true,
                };
            }

            // Warnings carries this message even though a chain is still returned, so HasChain
            // stays true.
            warnings.Add("Local-first routing is enabled but '" + localFirstModelId + "' is not in OpenClaw's live model list, so the ordinary cloud chain was composed instead (fail-closed).");
        }

        return new RoutingChainResolution { Primary = primary, Fallbacks = fallbacks, Warnings = warnings, ServeableSetAvailable = true };
    }

    /// <summary>
    /// Conservative: keep the adopted baseline as primary behind a cheapest-first chain of confirmed
    /// models that are strictly cheaper than it. If the baseline is not in the pool (so its price is
    /// unknown), every other pool model is eligible, cheapest-first, and the baseline id is still
    /// used as primary.
    /// </summary>
    private static (string Primary, IReadOnlyList<string> Fallbacks) ComposeConservative(
        string baseline,
        CatalogModelInfo? baselineEntry,
        decimal? baselinePrice,
        IReadOnlyList<CatalogModelInfo> pool,
        int maxFallbacks)
    {
        // The catalog's full id is preferred so the primary matches the form used by the
        // fallbacks; an unconfirmed baseline is kept verbatim as the only member not checked
        // against the live list.
        var primary = baselineEntry?.FullId ?? baseline;
        var fallbacks = pool
            .Where(m => !SameModel(m.FullId, primary)
                        && (baselinePrice is null ? true : m.Pricing!.InputPerMTok < baselinePrice.Value))
            .Select(m => m.FullId)
            .Take(Math.Max(0, maxFallbacks))
            .ToList();
        return (primary, Dedupe(primary, fallbacks));
    }

    /// <summary>
    /// Escalating: the cheapest confirmed model is primary. With the cap on and a baseline that is not
    /// the primary itself, the fallbacks are the models cheaper than the baseline (cheapest first,
    /// leaving one slot) followed by the baseline as the last slot. Otherwise the fallbacks are the
    /// remaining pool in plain cheapest-first order.
    /// </summary>
    private static (string Primary, IReadOnlyList<string> Fallbacks) ComposeEscalating(
        CatalogModelInfo? baselineEntry,
        decimal? baselinePrice,
        IReadOnlyList<CatalogModelInfo> pool,
        bool capAtBaseline,
        int maxFallbacks)
    {
        // The pool is non-empty here because the caller returns earlier on an empty pool, so index
        // 0 is always present.
        var primary = pool[0].FullId;
        var rest = pool.Skip(1).ToList();

        List<string> fallbacks;
        // Capping needs a priced baseline inside the pool; when the baseline is itself the
        // cheapest model it is already primary and the plain branch applies.
        if (capAtBaseline && baselineEntry is not null && !SameModel(baselineEntry.FullId, primary))
        {
            // Capped: only models cheaper than the baseline, then the baseline itself as the anchor.
            var cappedOne = rest
                .Where(m => !SameModel(m.FullId, baselineEntry.FullId)
                            && (baselinePrice is null ? true : m.Pricing!.InputPerMTok < baselinePrice.Value))
                .Select(m => m.FullId)
                .Take(Math.Max(0, maxFallbacks - 1))
                .ToList();
            // The baseline is appended after the Take, so the capped list can hold maxFallbacks
            // entries in total; with maxFallbacks 0 or 1 the baseline is the only fallback.
            cappedOne.Add(baselineEntry.FullId);
            fallbacks = cappedOne;
        }
        else
        {
            // Uncapped (or the baseline is the cheapest model itself): pure cheapest-first.
            fallbacks = rest.Select(m => m.FullId).Take(Math.Max(0, maxFallbacks)).ToList();
        }

        return (primary, Dedupe(primary, fallbacks));
    }

    /// <summary>Case-insensitive dedupe, keeping first occurrences; <paramref name="primary"/> is reserved.</summary>
    private static List<string> Dedupe(string primary, IEnumerable<string> fallbacks)
    {
        // The primary is seeded into the set first so it can never reappear as one of its own
        // fallbacks.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { primary };
        var result = new List<string>();
        foreach (var model in fallbacks)
        {
            if (seen.Add(model))
            {
                result.Add(model);
            }
        }
        return result;
    }

    /// <summary>
    /// OpenClaw's current default agent model — the baseline to keep. Gateway's own recorded baseline
    /// wins; otherwise OpenClaw's live default model is used.
    /// </summary>
    private string? ResolveBaselineModel()
    {
        // A recorded baseline is checked before the live default, so a default that OpenClaw
        // changes later does not move the anchor.
        if (costSettings.Read().BaselineModels.TryGetValue(BaselineAgentKey, out var recorded)
            && !string.IsNullOrWhiteSpace(recorded))
        {
            return recorded;
        }

        // A failed status read counts as "no baseline" instead of failing resolution; the caller
        // then returns a warning.
        try
        {
            var status = OpenClawModelService.GetModelStatus(OpenClawInstallMode.Unknown);
            return string.IsNullOrWhiteSpace(status.DefaultModel) ? null : status.DefaultModel;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read OpenClaw default model for routing-chain composition.");
            return null;
        }
    }

    /// <summary>A catalog entry is chain-eligible when its requestable id is serveable live.</summary>
    private static bool IsServeable(CatalogModelInfo model, HashSet<string> serveableKeys)
        => serveableKeys.Contains(model.FullId) || serveableKeys.Contains(model.BareId);

    /// <summary>True when a catalog entry is the given model id (full or bare-id form).</summary>
    private static bool MatchesModel(CatalogModelInfo model, string modelId)
    {
        var (_, bare) = SplitModel(modelId);
        return string.Equals(model.FullId, modelId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(model.BareId, bare, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameModel(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits an OpenClaw model id into (providerPrefix, bareId).
    /// "anthropic/claude-sonnet-4-5" → ("anthropic", "claude-sonnet-4-5").
    /// "gpt-5.5" → (null, "gpt-5.5").
    /// </summary>
    private static (string? Provider, string Bare) SplitModel(string modelId)
    {
        var slash = modelId.IndexOf('/');
        // A slash at position 0 or at the end leaves an empty provider or bare part, so the whole
        // id is treated as bare: "/x" → (null, "/x").
        if (slash <= 0 || slash >= modelId.Length - 1)
        {
            return (null, modelId);
        }
        return (modelId[..slash], modelId[(slash + 1)..]);
    }

    /// <summary>
    /// The bundled NorvaNo model catalog flattened into (provider, full id, bare id) entries with
    /// pricing resolved through the pricing table, for chain composition.
    /// </summary>
    private IReadOnlyList<CatalogModelInfo> FlattenCatalog()
    {
        var providers = catalogProvider();
        var result = new List<CatalogModelInfo>();
        foreach (var provider in providers)
        {
            foreach (var model in provider.Models)
            {
                result.Add(new CatalogModelInfo(
                    Provider: provider.Provider,
                    FullId: model.Id,
                    BareId: model.ProviderModelId,
                    Pricing: pricingTable.Resolve(provider.Provider, model.ProviderModelId)));
            }
        }
        return result;
    }

    /// <summary>
    /// One catalog entry: the provider it belongs to, its full id, its bare id (the provider's model
    /// id), and its resolved pricing — null for an unpriceable model, which is never a chain member.
    /// </summary>
    private sealed record CatalogModelInfo(string Provider, string FullId, string BareId, ModelPricing? Pricing);
}
