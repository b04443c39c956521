using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>Reorders Hermes's configured fallback chain cheapest-first, as a client concern.</summary>
/// <remarks>
/// <para>
/// Hermes itself imposes no order on its configured fallback chain — it just walks it as written. Reordering
/// the chain cheapest-first means a failover lands on the least costly alternative first.
/// </para>
/// <para>
/// <b>Layering:</b> the only input is the bundled pricing catalog (<see cref="PricingResolver"/>). The ordering
/// is <b>advisory</b>: Hermes keeps walking its configured chain unchanged; NorvaNo offers the cheapest-first
/// arrangement as a suggestion the human can apply, or leave.
/// </para>
/// <para>
/// <b>Ordering rule:</b> entries are ordered cheapest-first by blended <c>InputPerMTok + OutputPerMTok</c>, with
/// <b>unpriced entries placed last</b> (unknown cost is never assumed cheap). With fewer than two priced entries
/// the configured order is kept.
/// Ordering is deterministic: price ascending, then the original (configured) index ascending.
/// </para>
/// </remarks>
public sealed class FallbackChainCostOrderer
{
    private readonly PricingResolver pricing;

    /// <summary>Initializes the orderer over the given catalog-backed pricing resolver.</summary>
    public FallbackChainCostOrderer(PricingResolver pricing)
    {
        this.pricing = pricing;
    }

    /// <summary>
    /// Orders <paramref name="entries"/> cheapest-first, placing unpriced entries last. Ties (including
    /// all-unpriced chains) preserve the original configured order.
    /// </summary>
    /// <param name="entries">The configured fallback chain, in Hermes's walk order.</param>
    /// <returns>The reordered chain, as ordered <see cref="OrderedChainEntry"/> rows, flagged when the configured
    /// order was kept.</returns>
    public FallbackChainOrdering Order(IReadOnlyList<HermesFallbackEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        List<RankedEntry> ranked = Rank(entries);

        // Fewer than two priced entries leaves nothing to compare, so the configured order is kept and flagged.
        int priced = ranked.Count(r => r.Blended is not null);
        // This also covers chains with no priced entries at all, and single-entry chains. In both
        // cases the configured order is returned with the flag set.
        if (priced < 2)
        {
            IReadOnlyList<OrderedChainEntry> original = [.. ranked.Select(r => r.ToDto())];
            return new FallbackChainOrdering(original, true);
        }

        // The first key sends unpriced entries after all priced ones. Then price ascends, and the
        // configured index breaks ties. Example: blended prices 3, unpriced, 1 give the order 1,
        // 3, unpriced.
        List<OrderedChainEntry> ordered = ranked
            .OrderBy(r => r.Blended is null ? 1 : 0)
            .ThenBy(r => r.Blended ?? 0m)
            .ThenBy(r => r.Index)
            .Select(r => r.ToDto())
            .ToList();

        return new FallbackChainOrdering(ordered, false);
    }

    /// <summary>
    /// Annotates <paramref name="entries"/> with their blended input+output price, keeping the original
    /// order — a read-only price tag the Fallback Chain Advisor UI renders next to each model. Reordering, by
    /// contrast, is only ever offered as an explicit client suggestion.
    /// </summary>
    /// <param name="entries">The configured fallback chain, in Hermes's walk order.</param>
    /// <returns>The same entries, in configured order, each with its resolved blended price (if catalogued).</returns>
    public IReadOnlyList<OrderedChainEntry> Annotate(IReadOnlyList<HermesFallbackEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Rank preserves the input order, so this only attaches prices and never reorders.
        IReadOnlyList<OrderedChainEntry> annotated = [.. Rank(entries).Select(r => r.ToDto())];

        return annotated;
    }

    // ---- Cost-conserving degradation ----------------------------------------------------------------------

    /// <summary>
    /// Orders a degrade chain for a downgraded primary model: priced alternatives in a cheaper-or-equal price
    /// tier, capped at <paramref name="cap"/> entries (default 3), most-capable within the cost band first.
    /// </summary>
    /// <param name="primary">The downgraded (primary) model entry; candidates of the same provider+model are excluded.</param>
    /// <param name="candidates">The candidate pool, in any order.</param>
    /// <param name="cap">The chain length cap (default 3).</param>
    /// <returns>The suggested degrade chain with an advisory note, in the server's wire shape.</returns>
    public FallbackChainDegradation OrderDegradation(
        HermesFallbackEntry primary,
        IReadOnlyList<HermesFallbackEntry> candidates,
        int cap = 3)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(candidates);

        ModelPricing? primaryPrice = pricing.Resolve(primary.Provider, primary.Model);
        decimal? primaryBlended = primaryPrice is null ? null : primaryPrice.InputPerMTok + primaryPrice.OutputPerMTok;
        // An unpriced primary gets int.MaxValue as its tier, so in phase 1 every priced candidate
        // passes the tier filter, whatever its price.
        int primaryTier = primaryBlended is decimal b ? PriceTier(b) : int.MaxValue;

        // Unpriced candidates and any candidate with the primary's provider and model are dropped
        // here, so they can never appear in a degrade chain.
        List<PricedCandidate> pool = Rank(candidates)
            .Where(r => r.Blended is not null && !IsSameModel(r.Entry, primary))
            .Select(r => new PricedCandidate(r.Entry, r.Index, r.Blended!.Value, PriceTier(r.Blended!.Value)))
            .ToList();

        List<HermesFallbackEntry> chosen = [];
        // Seeding the set with the primary's provider keeps phase 1 to other providers only. The
        // primary's own provider can enter only through phase 2.
        HashSet<string> usedProviders = new(StringComparer.OrdinalIgnoreCase) { primary.Provider };

        // Phase 1 — cost-conserving with preserved quality: cheaper-or-equal price TIER, one model per distinct
        // provider (capability spread), most-capable first within the band.
        while (chosen.Count < cap)
        {
            // Within the allowed tier band, the higher blended price is taken as the more capable
            // model. Equal prices fall back to the candidate's position in the pool.
            PricedCandidate? next = pool
                .Where(c => !usedProviders.Contains(c.Entry.Provider)
                            && c.Tier <= primaryTier
                            && !chosen.Any(e => IsSameModel(e, c.Entry)))
                .OrderByDescending(c => c.Blended)
                .ThenBy(c => c.Index)
                .FirstOrDefault();

            if (next is null)
            {
                break;
            }

            chosen.Add(next.Entry);
            usedProviders.Add(next.Entry.Provider);
        }

        // Phase 2 — same-provider spillover, only when the catalog cannot fill the cap from distinct
        // providers: fill the cap with the remaining candidates, strictly cheaper than the primary when it is
        // priced, most-capable first.
        if (chosen.Count < cap)
        {
            IEnumerable<PricedCandidate> filler = pool
                .Where(c => !chosen.Any(e => IsSameModel(e, c.Entry)));

            // A priced primary limits the spillover to strictly cheaper models, so an equal-priced
            // sibling is skipped. An unpriced primary applies no price limit at all.
            if (primaryBlended is decimal pb)
            {
                filler = filler.Where(c => c.Blended < pb);
            }

            foreach (PricedCandidate c in filler.OrderByDescending(c => c.Blended).ThenBy(c => c.Index))
            {
                // Stops at the cap. A cap of zero or less never enters either phase and returns an
                // empty chain.
                if (chosen.Count >= cap)
                {
                    break;
                }

                chosen.Add(c.Entry);
            }
        }

        // True when at least one priced candidate comes from a provider other than the primary's.
        // The single-provider note below is written only when this is false.
        bool fellBackToSameProvider = pool.Any(c =>
            !string.Equals(c.Entry.Provider, primary.Provider, StringComparison.OrdinalIgnoreCase));

        // With a priced primary, the note is null when the chain is empty or when a priced
        // candidate from another provider exists.
        string? note = primaryBlended is null
            ? "The current primary model has no known price, so NorvaNo couldn't gauge comparable "
              + "capability; the suggestion favors provider diversity, most-capable first."
            : chosen.Count > 0 && !fellBackToSameProvider
                ? $"Only {primary.Provider} is connected, so the suggested chain steps down to cheaper "
                  + $"{primary.Provider} models. Connect another provider for cross-provider failover."
                : null;

        return new FallbackChainDegradation(chosen, note);
    }

    /// <summary>Coarse price tier by blended price. Tier 0: free; 1: (0, 5]; 2: (5, 20]; 3: (20, 60]; 4: over 60.</summary>
    internal static int PriceTier(decimal blendedPerMTok)
    {
        // Bounds are inclusive at the top of each tier. For example, 5 falls in tier 1 and 5.01 in
        // tier 2. A zero or negative blend is tier 0.
        return blendedPerMTok switch
        {
            <= 0m => 0,
            <= 5m => 1,
            <= 20m => 2,
            <= 60m => 3,
            _ => 4
        };
    }

    private static bool IsSameModel(HermesFallbackEntry a, HermesFallbackEntry b)
    {
        // A null model compares equal to an empty one, and both fields ignore case.
        return string.Equals(a.Provider, b.Provider, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.Model ?? string.Empty, b.Model ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private List<RankedEntry> Rank(IReadOnlyList<HermesFallbackEntry> entries)
    {
        List<RankedEntry> ranked = new(entries.Count);
        // The loop position is kept as Index, so later sorts can restore the configured order on
        // ties.
        for (int i = 0; i < entries.Count; i++)
        {
            HermesFallbackEntry entry = entries[i];
            ModelPricing? price = pricing.Resolve(entry.Provider, entry.Model);
            // The blend is a plain sum of the two rates. For example, input 3 plus output 15 gives
            // 18 per million tokens, which is tier 2.
            decimal? blended = price is null ? null : price.InputPerMTok + price.OutputPerMTok;
            ranked.Add(new RankedEntry(entry, i, blended));
        }
        return ranked;
    }

    private readonly record struct RankedEntry(HermesFallbackEntry Entry, int Index, decimal? Blended)
    {
        /// <summary>The public client wire shape for this ranked entry.</summary>
        public OrderedChainEntry ToDto() => new(Entry, Blended is not null, Blended);
    }

    private sealed record PricedCandidate(HermesFallbackEntry Entry, int Index, decimal Blended, int Tier);
}
