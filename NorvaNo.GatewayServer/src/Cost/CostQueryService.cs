/*
 * Builds the cost dashboard's read-only views (summary, per-model, per-session, per-key session
 * usage, daily timeseries, savings and prompt-cache metrics) from usage records in the gateway
 * database. Most views resolve a period string into a UTC window, aggregate token counts inside
 * the database, then price each (provider, model) aggregate in memory through the shared pricing
 * resolver. A figure is left null whenever any contributing aggregate has no catalog entry,
 * instead of being reported as a partial sum. The savings and cache views load whole records in
 * the window because their arithmetic runs per record. Settings, hygiene, heartbeat and
 * aux-routing state are read fresh on each call, so changes show up on the next query.
 */
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Cost.Heartbeat;
using NorvaNo.GatewayServer.Cost.HermesAuxModels;
using NorvaNo.GatewayServer.Cost.Hygiene;
using NorvaNo.GatewayServer.Cost.Savings;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Read-side aggregations over the usage ledger for the management cost
/// dashboard. Token totals are collector-verified (OC response usage /
/// Hermes state.db). Dollar figures are priced at the QUERY-TIME catalog
/// (<see cref="PricingResolver"/>): session-cost.json wins per qualified
/// model and env-bundle ModelPricing otherwise, so a price fix applied
/// from the management UI re-prices all recorded history instantly
/// without ingesting anything. Δ cost (actual − default benchmark) is
/// priced by <see cref="SavingsCalculator"/> from the persisted counters
/// — the hygiene and heartbeat estimators included on a live-verified
/// snapshot — and is informational: nothing is deleted, trimmed, or
/// suppressed.
/// </summary>
public sealed class CostQueryService
{
    /// <summary>
    /// Milliseconds in one UTC day; integer-dividing an epoch-millisecond timestamp by it gives the
    /// day index used as the timeseries bucket key.
    /// </summary>
    private const long MsPerDay = 86_400_000L;

    // Hermes assignment every reading counter uses (HygieneEstimator::AgentId /
    // HeartbeatEstimator::AgentId) — the heartbeat gate.
    private const string HermesAgentId = "hermes";

    private readonly GatewayDbContext db;
    private readonly PricingResolver pricing;
    private readonly SavingsCalculator savingsCalculator;
    /// <summary>
    /// Read again on every query rather than cached, so baseline-model and collector toggles take
    /// effect on the next request.
    /// </summary>
    private readonly CostSettingsStore settingsStore;
    private readonly CollectorStatus collectorStatus;
    private readonly IOptions<GatewayOptions> gatewayOptions;
    private readonly HygieneStateStore hygieneState;
    private readonly HeartbeatStateStore heartbeatState;
    private readonly HermesAuxModelsSettingsStore auxModelsSettings;

    public CostQueryService(
        GatewayDbContext db,
        PricingResolver pricing,
        SavingsCalculator savingsCalculator,
        CostSettingsStore settingsStore,
        CollectorStatus collectorStatus,
        IOptions<GatewayOptions> gatewayOptions,
        HygieneStateStore hygieneState,
        HeartbeatStateStore heartbeatState,
        HermesAuxModelsSettingsStore auxModelsSettings)
    {
        this.db = db;
        this.pricing = pricing;
        this.savingsCalculator = savingsCalculator;
        this.settingsStore = settingsStore;
        this.collectorStatus = collectorStatus;
        this.gatewayOptions = gatewayOptions;
        this.hygieneState = hygieneState;
        this.heartbeatState = heartbeatState;
        this.auxModelsSettings = auxModelsSettings;
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so " Today " matches "today". Null, empty, "30d" and any
    /// unknown value all fall to the 30-day default, and the returned label is the normalized one,
    /// so the caller can report which window was actually used.
    /// </summary>
    public static (DateTimeOffset From, DateTimeOffset To, string Period) ResolvePeriod(string? period)
    {
        var now = DateTimeOffset.UtcNow;
        switch (period?.Trim().ToLowerInvariant())
        {
            case "today":
                // Starts at UTC midnight of the current day, not 24 hours back; at 09:15 UTC the
                // window covers 9h15m.
                return (new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero), now, "today");
            case "7d":
                // Rolling window: exactly seven days before now, ending now.
                return (now.AddDays(-7), now, "7d");
            default:
                return (now.AddDays(-30), now, "30d");
        }
    }

    /// <returns>
    /// The <see cref="AuxRoutingSignal"/> for the upstream aux-model
    /// routing estimator once the signal contract is met —
    /// <see cref="AuxRoutingSignal.Applied"/> with the routed targets from
    /// the config toggle + the non-empty per-task routes — else
    /// <see langword="null"/> (estimator skips with reason *2b*).
    /// </returns>
    private static AuxRoutingSignal? BuildAuxRoutingSignal(HermesAuxModelsSettingsDocument doc)
    {
        // With the config toggle off, no signal is built even if routes are configured.
        if (!doc.EnableAuxRouting)
        {
            return null;
        }

        // Skips routes whose kind is Off and trims provider and model. It keeps only routes where
        // both are non-empty and collapses duplicates case-insensitively, keeping the first
        // spelling. For example, "p/m" and "P/M" become one entry.
        var routed = doc.Tasks.Values
            .Where(r => r.Kind != AuxRouteKind.Off)
            .Select(r => (Provider: r.Provider?.Trim(), Model: r.Model?.Trim()))
            .Where(r => !string.IsNullOrEmpty(r.Provider) && !string.IsNullOrEmpty(r.Model))
            .Select(r => $"{r.Provider}/{r.Model}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A toggle that is on but has no usable route also yields null, so the estimator sees the
        // same "no signal" case as a disabled toggle.
        return routed.Count == 0
            ? null
            : new AuxRoutingSignal { Applied = true, AgentId = HermesAgentId, RoutedModels = routed };
    }

    public async Task<CostSummaryDto> GetSummaryAsync(string? periodQuery, CancellationToken ct)
    {
        // The window bounds are converted to epoch milliseconds because records store their
        // observation time as Unix ms.
        var (from, to, period) = ResolvePeriod(periodQuery);
        var fromMs = from.ToUnixTimeMilliseconds();
        var toMs = to.ToUnixTimeMilliseconds();

        // The database groups by (provider, model), so each catalog lookup and pricing call runs
        // once per model, not once per record.
        var groups = await LoadModelGroupsAsync(fromMs, toMs, ct).ConfigureAwait(false);

        long input = 0, output = 0, cacheRead = 0, cacheWrite = 0;
        decimal totalCost = 0m;
        int pricedRecords = 0, unpricedRecords = 0;
        // Case-insensitive and sorted, so model names differing only in case are listed once and
        // the output order is stable.
        var unpricedModels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // Token legs are summed for every group, priced or not. Token totals therefore stay
        // complete even when the dollar total is withheld.
        foreach (var group in groups)
        {
            input += group.Input;
            output += group.Output;
            cacheRead += group.CacheRead;
            cacheWrite += group.CacheWrite;

            // A null catalog means the resolver knows no rate for this model. The group's records
            // are counted as unpriced and its qualified name is recorded for the coverage report.
            var catalog = pricing.Resolve(group.Provider, group.Model);
            if (catalog is not null)
            {
                totalCost += SavingsMath.PriceTokens(
                    group.Input, group.Output, group.CacheRead, group.CacheWrite, catalog);
                pricedRecords += group.RecordCount;
            }
            else
            {
                unpricedRecords += group.RecordCount;
                unpricedModels.Add(Qualified(group.Provider, group.Model));
            }
        }

        // Hit rate is cache reads over all prompt-side tokens that were not cache writes. For
        // example, 600 input and 400 cache-read give 400 / 1000 = 40.0%. With no input and no
        // cache reads the rate is reported as 0 instead of dividing by zero.
        var hitDenominator = input + cacheRead;
        var snapshot = collectorStatus.Snapshot;
        var settings = settingsStore.Read();
        // Hermes counts as installed only when the collector setting is enabled and the coverage
        // check on the gateway options also passes.
        var hermesInstalled = settings.HermesCollectorEnabled
            && CostAgentCoverage.HermesInstalled(gatewayOptions.Value);
        return new CostSummaryDto
        {
            Period = period,
            FromUtc = from,
            ToUtc = to,
            // Never compute a dollar figure for a range where any record
            // has no known rate — a partial sum presents as a confident
            // total lower than the real spend (e.g. custom-maas records
            // unpriced while the rest sum to $1.34). Same discipline as
            // the sessions endpoint's HasPricing gate.
            TotalCostUsd = unpricedRecords > 0 ? null : totalCost,
            InputTokens = input,
            OutputTokens = output,
            CacheReadTokens = cacheRead,
            CacheWriteTokens = cacheWrite,
            TotalTokens = input + output + cacheRead + cacheWrite,
            CacheHitRatePct = hitDenominator > 0
                ? Math.Round(100d * cacheRead / hitDenominator, 1)
                : 0d,
            AgentSupport = CostAgentCoverage.Describe(hermesInstalled),
            OpenClawReportedUsd = snapshot.OpenClawReportedUsd,
            PricingCoverage = new PricingCoverageDto
            {
                PricedRecords = pricedRecords,
                UnpricedRecords = unpricedRecords,
                UnpricedModels = new WrappedArray<string>(unpricedModels.ToArray()),
            },
        };
    }

    /// <summary>
    /// One (provider, model) aggregate over the requested range: summed
    /// token legs and the number of records behind them.
    /// </summary>
    private sealed record ModelGroup(
        string Provider,
        string Model,
        long Input,
        long Output,
        long CacheRead,
        long CacheWrite,
        int RecordCount);

    /// <summary>
    /// Shared by the summary and model views. The range filter is inclusive at both ends, and
    /// grouping and summing happen in the database, so only one row per (provider, model) is
    /// materialized.
    /// </summary>
    private async Task<List<ModelGroup>> LoadModelGroupsAsync(
        long fromMs, long toMs, CancellationToken ct)
    {
        return await db.UsageRecords
            .Where(r => r.ObservedAtUnixMs >= fromMs && r.ObservedAtUnixMs <= toMs)
            .GroupBy(r => new { r.Provider, r.Model })
            .Select(g => new ModelGroup(
                g.Key.Provider,
                g.Key.Model,
                g.Sum(r => r.InputTokens),
                g.Sum(r => r.OutputTokens),
                g.Sum(r => r.CacheReadTokens),
                g.Sum(r => r.CacheWriteTokens),
                g.Count()))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each model row is priced on its own, so one unpriced model does not null out the others.
    /// </summary>
    public async Task<IReadOnlyList<CostModelRowDto>> GetModelsAsync(string? periodQuery, CancellationToken ct)
    {
        var (from, to, _) = ResolvePeriod(periodQuery);
        var groups = await LoadModelGroupsAsync(from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds(), ct)
            .ConfigureAwait(false);

        // Unpriced rows sort as cost 0, so they fall below every priced row with positive cost.
        // Ties, including all unpriced rows, are ordered by total tokens descending.
        var rows = groups
            .Select(ToModelRow)
            .OrderByDescending(r => r.CostUsd ?? 0m)
            .ThenByDescending(r => r.TotalTokens)
            .ToList();

        return new WrappedList<CostModelRowDto>(rows);
    }

    public async Task<IReadOnlyList<CostSessionRowDto>> GetSessionsAsync(string? periodQuery, CancellationToken ct)
    {
        var (from, to, _) = ResolvePeriod(periodQuery);
        var fromMs = from.ToUnixTimeMilliseconds();
        var toMs = to.ToUnixTimeMilliseconds();

        // The first grouping runs in the database at (session, provider, model) level, because
        // pricing depends on the model. Rows are then regrouped by session in memory.
        var groups = await db.UsageRecords
            .Where(r => r.ObservedAtUnixMs >= fromMs && r.ObservedAtUnixMs <= toMs)
            .GroupBy(r => new { r.SessionId, r.Provider, r.Model })
            .Select(g => new
            {
                g.Key.SessionId,
                g.Key.Provider,
                g.Key.Model,
                Input = g.Sum(r => r.InputTokens),
                Output = g.Sum(r => r.OutputTokens),
                CacheRead = g.Sum(r => r.CacheReadTokens),
                CacheWrite = g.Sum(r => r.CacheWriteTokens),
                LastMs = g.Max(r => r.ObservedAtUnixMs),
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Each session's cost is the sum over its model groups. If any one model is unpriced, the
        // session's CostUsd is null and HasPricing is false, even though its tokens are still
        // totalled.
        var rows = groups
            .GroupBy(g => g.SessionId)
            .Select(session =>
            {
                decimal cost = 0m;
                bool allPriced = true;
                long tokens = 0;
                foreach (var row in session)
                {
                    // Cache writes count toward total tokens alongside input, output and cache
                    // reads.
                    tokens += row.Input + row.Output + row.CacheRead + row.CacheWrite;
                    var price = pricing.Resolve(row.Provider, row.Model);
                    if (price is not null)
                    {
                        cost += SavingsMath.PriceTokens(
                            row.Input, row.Output, row.CacheRead, row.CacheWrite, price);
                    }
                    else
                    {
                        allPriced = false;
                    }
                }

                // The model list uses the default case-sensitive comparison, unlike the summary's
                // unpriced-model set.
                return new CostSessionRowDto
                {
                    SessionId = session.Key,
                    Models = new WrappedList<string>(session
                        .Select(r => Qualified(r.Provider, r.Model))
                        .Distinct()
                        .ToList()),
                    TotalTokens = tokens,
                    CostUsd = allPriced ? cost : null,
                    HasPricing = allPriced,
                    LastActivityUtc = DateTimeOffset.FromUnixTimeMilliseconds(
                        session.Max(x => x.LastMs)),
                };
            })
            .OrderByDescending(r => r.LastActivityUtc)
            .ToList();

        return new WrappedList<CostSessionRowDto>(rows);
    }

    /// <summary>
    /// Priced usage rollup for ONE session key — the chat ticker's data
    /// source. Totals span EVERY record sharing the key: the device
    /// threading rule (CostSessionDerivation layer 1) lifts all turns of
    /// one conversation/thread/turn id under a shared threading-id key, so
    /// this is the whole session, and computing it server-side returns the
    /// session's usage even while its newest turn is still upstream.
    /// </summary>
    public async Task<ChatSessionUsageDto> GetSessionUsageByKeyAsync(string sessionKey, CancellationToken ct)
    {
        // No time filter is applied here: every record ever stored under the key contributes,
        // whatever dashboard period is selected.
        var groups = await db.UsageRecords
            .Where(r => r.SessionId == sessionKey)
            .GroupBy(r => new { r.Provider, r.Model })
            .Select(g => new
            {
                g.Key.Provider,
                g.Key.Model,
                Input = g.Sum(r => r.InputTokens),
                Output = g.Sum(r => r.OutputTokens),
                CacheRead = g.Sum(r => r.CacheReadTokens),
                CacheWrite = g.Sum(r => r.CacheWriteTokens),
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // A key with no records returns the empty DTO instead of a zero-valued one marked as
        // having data.
        if (groups.Count == 0)
        {
            return ChatSessionUsageDto.Empty(sessionKey);
        }

        decimal cost = 0m;
        bool allPriced = true;
        long input = 0, output = 0, cacheRead = 0, cacheWrite = 0;
        // Tokens always accumulate, but cost is kept only while every (provider, model) group
        // resolves a catalog. A single unpriced group makes CostUsd null and HasPricing false.
        foreach (var g in groups)
        {
            input += g.Input;
            output += g.Output;
            cacheRead += g.CacheRead;
            cacheWrite += g.CacheWrite;
            var price = pricing.Resolve(g.Provider, g.Model);
            if (price is not null)
            {
                cost += SavingsMath.PriceTokens(g.Input, g.Output, g.CacheRead, g.CacheWrite, price);
            }
            else
            {
                allPriced = false;
            }
        }

        return new ChatSessionUsageDto
        {
            SessionKey = sessionKey,
            InputTokens = input,
            OutputTokens = output,
            CacheReadTokens = cacheRead,
            CacheWriteTokens = cacheWrite,
            TotalTokens = input + output + cacheRead + cacheWrite,
            CostUsd = allPriced ? cost : null,
            HasPricing = allPriced,
            HasData = true,
        };
    }

    public async Task<IReadOnlyList<CostTimeseriesPointDto>> GetTimeseriesAsync(string? periodQuery, CancellationToken ct)
    {
        var (from, to, _) = ResolvePeriod(periodQuery);
        var fromMs = from.ToUnixTimeMilliseconds();
        var toMs = to.ToUnixTimeMilliseconds();

        // The day key is computed in the query by integer division of epoch ms. For example,
        // 90,000,000 / 86,400,000 = 1, which is the day starting 1970-01-02 UTC. Buckets are whole
        // UTC days regardless of the window start.
        var groups = await db.UsageRecords
            .Where(r => r.ObservedAtUnixMs >= fromMs && r.ObservedAtUnixMs <= toMs)
            .GroupBy(r => new { Day = r.ObservedAtUnixMs / MsPerDay, r.Provider, r.Model })
            .Select(g => new
            {
                g.Key.Day,
                g.Key.Provider,
                g.Key.Model,
                Input = g.Sum(r => r.InputTokens),
                Output = g.Sum(r => r.OutputTokens),
                CacheRead = g.Sum(r => r.CacheReadTokens),
                CacheWrite = g.Sum(r => r.CacheWriteTokens),
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var days = new List<CostTimeseriesPointDto>();
        // Days are emitted in ascending order, and only days that have records appear; days with
        // no usage produce no point.
        foreach (var day in groups.GroupBy(g => g.Day).OrderBy(day => day.Key))
        {
            decimal cost = 0m;
            bool allPriced = true;
            long input = 0, output = 0, cacheRead = 0, total = 0;
            foreach (var row in day)
            {
                input += row.Input;
                output += row.Output;
                cacheRead += row.CacheRead;
                // The total includes cache-write tokens, while only input, output and cache reads
                // are reported as separate fields on the point.
                total += row.Input + row.Output + row.CacheRead + row.CacheWrite;

                var price = pricing.Resolve(row.Provider, row.Model);
                if (price is not null)
                {
                    cost += SavingsMath.PriceTokens(
                        row.Input, row.Output, row.CacheRead, row.CacheWrite, price);
                }
                else
                {
                    allPriced = false;
                }
            }

            // The bucket start is rebuilt from the day index and formatted with the invariant
            // culture, so the date string does not vary with server locale.
            days.Add(new CostTimeseriesPointDto
            {
                DayUtc = DateTimeOffset.FromUnixTimeMilliseconds(day.Key * MsPerDay)
                    .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CostUsd = allPriced ? cost : null,
                InputTokens = input,
                OutputTokens = output,
                CacheReadTokens = cacheRead,
                TotalTokens = total,
            });
        }

        return new WrappedList<CostTimeseriesPointDto>(days);
    }

    public async Task<CostSavingsDto> GetSavingsAsync(string? periodQuery, CancellationToken ct)
    {
        var (from, to, period) = ResolvePeriod(periodQuery);
        var fromMs = from.ToUnixTimeMilliseconds();
        var toMs = to.ToUnixTimeMilliseconds();

        // Whole records are loaded instead of aggregates, because both the savings calculator and
        // the per-record pricing below work record by record.
        var records = await db.UsageRecords
            .Where(r => r.ObservedAtUnixMs >= fromMs && r.ObservedAtUnixMs <= toMs)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var settings = settingsStore.Read();
        // The calculator is given the same resolver instance used for the actual spend below, so
        // both sides of the Δ are priced from one catalog.
        var report = savingsCalculator.Calculate(new SavingsContext
        {
            Records = records,
            Pricing = pricing,
            BaselineModels = settings.BaselineModels,
            // The requested period bounds the estimators' range.
            From = from,
            To = to,
            // Live persisted hygiene snapshot — the estimator's verified
            // gate (matching-agent persisted record + Hermes hooks
            // enrolled). Detached snapshot taken outside the estimator.
            Hygiene = hygieneState.Snapshot(),
            Heartbeat = heartbeatState.Snapshot(),
            // Signal contract: the flag that switched aux-model routing
            // off + the routed target(s), gated by the config toggle and a
            // non-empty route map.
            AuxRouting = BuildAuxRoutingSignal(auxModelsSettings.Read()),
        });

        // Actual spend priced the same way the Δ basis is: models MISSING
        // from session-cost.json still price through the same
        // PricingResolver fallback the Δ default primitive uses (fallback
        // catalog, else env-bundle ModelPricing). Null stays ONLY when a
        // record's model has no known rate at all; a non-null actual
        // reconciles with actual + savings ≈ estimated-unoptimized.
        decimal actual = 0m;
        bool allPriced = true;
        // Any record that prices to null withholds the whole actual figure, matching the
        // all-or-nothing rule used by the other views.
        foreach (var record in records)
        {
            var priced = SavingsMath.PriceRecord(record, pricing);
            if (priced is not null)
            {
                actual += priced.Value;
            }
            else
            {
                allPriced = false;
            }
        }

        decimal? actualCost = allPriced ? actual : null;
        // The unoptimized estimate adds only the measured savings to actual spend; modeled savings
        // are reported separately. For example, actual $10.00 plus measured $2.50 gives $12.50.
        // The estimate is null whenever actual is null.
        return new CostSavingsDto
        {
            Period = period,
            ActualCostUsd = actualCost,
            MeasuredSavingsUsd = report.MeasuredTotalUsd,
            ModeledSavingsUsd = report.ModeledTotalUsd,
            EstimatedUnoptimizedUsd = actualCost is null ? null : actualCost.Value + report.MeasuredTotalUsd,
            BaselineModels = settings.BaselineModels,
            Estimators = new WrappedList<SavingsEstimateDto>(
                report.Estimates.Select(SavingsEstimateDto.From).ToList()),
        };
    }

    /// <summary>
    /// Prompt-cache observation for <c>GET /api/cost/cache</c> — measured
    /// (never modeled) cache arithmetic over the records in the requested
    /// period, grouped by agent origin.
    /// </summary>
    /// <remarks>
    /// Identical per-record arithmetic to the Savings estimator's
    /// CacheReads/CacheWrites primitives:
    /// claim = cacheRead × max(0, inputRate − cacheReadRate) and
    /// write = cacheWrite × max(0, cacheWriteRate − inputRate), with rates
    /// from the same session-cost.json-wins <see cref="PricingResolver"/>
    /// resolution. See <see cref="CacheAgentMetricsDto"/> for the
    /// unpriced-record policy and the 5-minute-TTL write-rate caveat.
    /// </remarks>
    public async Task<CacheMetricsDto> GetCacheMetricsAsync(string? periodQuery, CancellationToken ct)
    {
        var (from, to, period) = ResolvePeriod(periodQuery);
        var fromMs = from.ToUnixTimeMilliseconds();
        var toMs = to.ToUnixTimeMilliseconds();

        // Loaded per record because each record's cache rates are resolved and clamped
        // individually.
        var records = await db.UsageRecords
            .Where(r => r.ObservedAtUnixMs >= fromMs && r.ObservedAtUnixMs <= toMs)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // One row per agent id, compared ordinally and listed in ordinal order, so agent ids that
        // differ only in case form separate rows.
        var agents = records
            .GroupBy(r => r.AgentId, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(agent =>
            {
                long input = 0, cacheRead = 0, cacheWrite = 0;
                decimal readSavings = 0m, writePremium = 0m;
                int pricedRecords = 0, unpricedRecords = 0;
                foreach (var record in agent)
                {
                    // Tokens are added before the pricing check, so hit rate and token totals
                    // include records later counted as unpriced.
                    input += record.InputTokens;
                    cacheRead += record.CacheReadTokens;
                    cacheWrite += record.CacheWriteTokens;

                    var catalog = pricing.Resolve(record.Provider, record.Model);
                    // A record needs both a cache-read and a cache-write rate to be priced. A
                    // catalog missing either, or no catalog at all, sends the record to the
                    // unpriced count and leaves it out of every dollar figure.
                    if (catalog?.CacheReadPerMTok is not { } cacheReadRate ||
                        catalog.CacheWritePerMTok is not { } cacheWriteRate)
                    {
                        unpricedRecords++;
                        continue;
                    }

                    pricedRecords++;
                    // Each side is clamped at zero per record, so a rate inversion adds nothing
                    // instead of a negative amount. For example, 2,000,000 cache-read tokens at
                    // $3.00 input and $0.30 cache-read rate save 2 × 2.70 = $5.40. Likewise,
                    // 1,000,000 write tokens at $3.75 against $3.00 input cost a $0.75 premium,
                    // for a net of $4.65.
                    readSavings += Math.Max(
                        0m, record.CacheReadTokens * (catalog.InputPerMTok - cacheReadRate) / 1_000_000m);
                    writePremium += Math.Max(
                        0m, record.CacheWriteTokens * (cacheWriteRate - catalog.InputPerMTok) / 1_000_000m);
                }

                // Uses the same hit-rate definition and zero-denominator handling as the summary
                // view, applied per agent.
                var denominator = input + cacheRead;
                return new CacheAgentMetricsDto
                {
                    AgentId = agent.Key,
                    InputTokens = input,
                    CacheReadTokens = cacheRead,
                    CacheWriteTokens = cacheWrite,
                    HitRatePct = denominator > 0
                        ? Math.Round(100d * cacheRead / denominator, 1)
                        : 0d,
                    ReadSavingsUsd = readSavings,
                    WritePremiumUsd = writePremium,
                    NetUsd = readSavings - writePremium,
                    PricedRecords = pricedRecords,
                    UnpricedRecords = unpricedRecords,
                };
            })
            .ToList();

        return new CacheMetricsDto
        {
            Period = period,
            FromUtc = from,
            ToUtc = to,
            Agents = agents,
            Methodology =
                "Measured from usage records. Read savings: cacheRead × (input price − cache-read " +
                "price) per record, clamped at 0 - identical to the savings line's 'Prompt caching' " +
                "row, and accrues from provider caching regardless of NorvaNo. Write premium: " +
                "cacheWrite × (cache-write price − input price) per record, clamped at 0, at the " +
                "catalog's 5-minute write price (1.25x input); while 1-hour retention is active the " +
                "true premium is ~1.6x larger (2x input) - records carry no per-tier attribution, so " +
                "the bias is stated rather than guessed. Net = read savings − write premium. Records " +
                "without cache pricing are excluded from the USD figures and counted as unpriced.",
        };
    }

    /// <summary>
    /// Records with an empty provider show as the bare model name; otherwise the form is
    /// provider/model.
    /// </summary>
    private static string Qualified(string provider, string model)
        => string.IsNullOrEmpty(provider) ? model : $"{provider}/{model}";

    /// <summary>
    /// Prices one model aggregate on its own. HasPricing and a non-null CostUsd always go together,
    /// because both are decided by the same catalog lookup.
    /// </summary>
    private CostModelRowDto ToModelRow(ModelGroup group)
    {
        var catalog = pricing.Resolve(group.Provider, group.Model);
        return new CostModelRowDto
        {
            Model = group.Model,
            Provider = group.Provider,
            InputTokens = group.Input,
            OutputTokens = group.Output,
            CacheReadTokens = group.CacheRead,
            CacheWriteTokens = group.CacheWrite,
            TotalTokens = group.Input + group.Output + group.CacheRead + group.CacheWrite,
            CostUsd = catalog is null
                ? null
                : SavingsMath.PriceTokens(
                    group.Input, group.Output, group.CacheRead, group.CacheWrite, catalog),
            HasPricing = catalog is not null,
        };
    }
}
