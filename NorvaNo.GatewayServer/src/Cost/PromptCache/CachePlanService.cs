using System.Linq;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Cost.Hygiene;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>
/// The pure prompt-cache-timing decision service. No I/O or clock access of its own: inputs are pulled
/// by the worker.
/// </summary>
public sealed class CachePlanService
{
    internal const int MinSampleRecords = 20;
    internal const int MinGaps = 10;
    internal const double EnterLongAbove = 0.10;
    internal const double ExitLongBelow = 0.02;
    internal const int ConfirmTicks = 3;
    internal const double KeepWarmEnterRatio = 1.5;
    internal const double KeepWarmExitRatio = 1.1;
    internal const int KeepWarmMinColdGaps = 3;
    internal const string KeepWarmIntervalValue = "55m";
    internal const int KeepWarmBeatMinutes = 55;
    internal const int ShortWindowMinutes = 5;
    internal const int LongWindowMinutes = 60;
    internal static readonly TimeSpan MinWindowSpan = TimeSpan.FromHours(6);
    internal static readonly TimeSpan MinDwell = TimeSpan.FromMinutes(30);
    internal const string LongPruningTtl = "1h";

    /// <summary>
    /// Computes the recommended plan from <paramref name="inputs"/>. Returns the plan plus the updated
    /// hysteresis state (the prior state unchanged when no recommendation is made).
    /// </summary>
    public (CachePlan Plan, CachePlanHysteresisState State) Compute(CachePlanInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var ordered = inputs.Records.OrderBy(r => r.ObservedAtUnixMs).ToList();

        var latestProvider = ordered.Count > 0 ? ordered[^1].Provider : null;

        // Only the newest record decides applicability; older non-Anthropic records are skipped
        // later instead of rejecting the plan.
        if (ordered.Count > 0 && !HygieneDecider.IsAnthropic(latestProvider))
        {
            return (new CachePlan
            {
                Applicable = false,
                NotApplicableReason = $"Latest usage is {(string.IsNullOrEmpty(latestProvider) ? "unknown" : latestProvider)}-backed; prompt-cache retention orchestration applies to Anthropic-backed agents only.",
                Confidence = CachePlanConfidence.Insufficient,
                Rationale = "Not applicable: the agent is not Anthropic-backed. No writes are made.",
                SampleRecords = ordered.Count,
                ComputedAtUtc = inputs.Now,
            }, inputs.Prior);
        }

        var priced = new List<(UsageRecordEntity Record, decimal InputRate, decimal ReadRate, decimal WriteRate, long Prompt)>();
        foreach (var r in ordered)
        {
            if (!HygieneDecider.IsAnthropic(r.Provider))
                continue;
            var rates = inputs.Pricing.Resolve(r.Provider, r.Model);
            if (rates is null)
                continue;
            var read = rates.CacheReadPerMTok;
            if (read is null)
                continue;
            var write = rates.CacheWritePerMTok;
            if (write is null)
                continue;
            // The cacheable prompt is fresh input plus cache reads; cache writes are priced
            // separately through the average write volume.
            var prompt = r.InputTokens + r.CacheReadTokens;
            if (prompt <= 0)
                continue;
            priced.Add((r, rates.InputPerMTok, read.Value, write.Value, prompt));
        }

        var count = priced.Count;
        var gaps = new List<double>(Math.Max(0, count - 1));
        for (var i = 1; i < count; i++)
            gaps.Add((priced[i].Record.ObservedAtUnixMs - priced[i - 1].Record.ObservedAtUnixMs) / 60000.0);

        // A single priced record gives a span of 0, so spanOk needs at least two; the 6h floor
        // keeps a short burst of fast turns from looking like a steady pattern.
        var windowSpan = count >= 2
            ? priced[^1].Record.ObservedAtUnixMs - priced[0].Record.ObservedAtUnixMs
            : 0;
        var spanOk = count >= 2 && windowSpan >= (long)MinWindowSpan.TotalMilliseconds;

        // Returning the prior state unchanged leaves pending ticks as they were, so a thin-data
        // tick neither advances nor resets confirmation.
        if (count < MinSampleRecords || gaps.Count < MinGaps || !spanOk)
        {
            return (new CachePlan
            {
                Applicable = true,
                Confidence = CachePlanConfidence.Insufficient,
                Rationale = $"Not enough Anthropic usage to recommend a retention tier yet: {count} priced records " +
                            $"({MinSampleRecords} needed), {gaps.Count} gaps ({MinGaps} needed)" +
                            (spanOk ? "" : $", window span under {MinWindowSpan.TotalHours:0}h") +
                            ". The plan stays at OpenClaw's defaults; no writes are made.",
                SampleRecords = count,
                GapCount = gaps.Count,
                ComputedAtUtc = inputs.Now,
            }, inputs.Prior);
        }

        // Prompt sizes are averaged as double and rounded, e.g. 1,000 and 1,001 average to
        // 1,000.5, which rounds to 1,000 (banker's rounding).
        var avgPrompt = (long)Math.Round(priced.Average(t => (double)t.Prompt));
        var avgWrite = (decimal)priced.Average(t => (double)t.Record.CacheWriteTokens);

        var p5 = gaps.Count(g => g <= ShortWindowMinutes) / (double)gaps.Count;
        var p60 = gaps.Count(g => g <= LongWindowMinutes) / (double)gaps.Count;

        // Rates are blended across records, weighted by prompt size.
        var totalPrompt = priced.Sum(t => (decimal)t.Prompt);
        // totalPrompt is positive here because every record kept has a prompt of at least 1 and
        // there are at least 20 records.
        var inputRate = priced.Sum(t => t.Prompt * t.InputRate) / totalPrompt;
        var readRate = priced.Sum(t => t.Prompt * t.ReadRate) / totalPrompt;
        var writeRate = priced.Sum(t => t.Prompt * t.WriteRate) / totalPrompt;

        // The catalog carries only the 5-minute write price; the 1-hour write price is derived as 2x input.
        var writeLong = 2m * inputRate;

        // Per-turn modeled cost: a gap inside the TTL reads the cached prompt and writes the new tail;
        // a gap past the TTL re-writes the whole prompt.
        var costShort = ((decimal)p5 * (avgPrompt * readRate + avgWrite * writeRate) +
                         (decimal)(1.0 - p5) * (avgPrompt * writeRate)) / 1_000_000m;
        var costLong  = ((decimal)p60 * (avgPrompt * readRate + avgWrite * writeLong) +
                         (decimal)(1.0 - p60) * (avgPrompt * writeLong)) / 1_000_000m;

        // Fraction of the short-tier cost saved by Long, e.g. short $0.010 and long $0.008 gives
        // 0.20. A zero short cost yields 0, which proposes Short.
        var advantage = costShort > 0m ? (double)((costShort - costLong) / costShort) : 0.0;
        var afterRetention = AdvanceRetention(inputs.Prior, advantage, inputs.Now);

        var heartbeatMinutes = inputs.HeartbeatCadenceMinutes ?? 0;
        // A heartbeat of 60 minutes or less already lands inside the 1-hour TTL, so extra beats
        // would add nothing; a null or non-positive cadence counts as no heartbeat.
        var cadenceAlreadyWarm = heartbeatMinutes > 0 && heartbeatMinutes <= LongWindowMinutes;

        // Keep-warm rent-vs-savings: each gap over 1h avoids a full 1-hour re-write in exchange for a read;
        // each extra 55m heartbeat is priced as 3,000 input tokens.
        var coldGaps = gaps.Count(g => g > LongWindowMinutes);
        // Each gap over 55 minutes needs floor(gap/55) extra beats, e.g. a 170-minute gap needs 3;
        // gaps of 55 minutes or less need none.
        var beats = gaps.Where(g => g > KeepWarmBeatMinutes).Sum(g => (long)Math.Floor(g / KeepWarmBeatMinutes));
        // Counts every gap over an hour as one avoided 1-hour re-write of the average prompt, less
        // the read that replaces it.
        var keepWarmSavings = (decimal)(coldGaps * avgPrompt) * (writeLong - readRate) / 1_000_000m;
        var beatCost = (decimal)(beats * 3000L) * inputRate / 1_000_000m;

        var afterWarm = AdvanceKeepWarm(afterRetention, keepWarmSavings, beatCost, coldGaps, cadenceAlreadyWarm, inputs.Now);

        var recommendation = afterWarm.Current;
        // Also gated on the tier, because the stored KeepWarmOn flag can be true only while the
        // state is Long.
        var keepWarmOn = recommendation == CacheRetentionTier.Long && afterWarm.KeepWarmOn;

        var rationale = BuildRationale(
            advantage, costShort, costLong, count, gaps.Count, p5, p60, avgPrompt, recommendation,
            coldGaps, keepWarmSavings, beatCost, keepWarmOn, cadenceAlreadyWarm);

        var plan = new CachePlan
        {
            Applicable = true,
            Confidence = CachePlanConfidence.Ok,
            RecommendedRetention = recommendation,
            RecommendedPruningTtl = recommendation == CacheRetentionTier.Long ? LongPruningTtl : null,
            KeepWarmSupported = keepWarmOn,
            KeepWarmInterval = keepWarmOn ? KeepWarmIntervalValue : null,
            Rationale = rationale,
            SampleRecords = count,
            GapCount = gaps.Count,
            GapFracWithin5m = p5,
            GapFracWithin60m = p60,
            AvgPromptTokens = avgPrompt,
            CostShortUsdPerTurn = costShort,
            CostLongUsdPerTurn = costLong,
            KeepWarmSavingsUsd = keepWarmSavings,
            KeepWarmBeatCostUsd = beatCost,
            ComputedAtUtc = inputs.Now,
        };

        return (plan, afterWarm);
    }

    /// <summary>
    /// Advances the retention hysteresis once per tick. An advantage at or above 10% proposes Long, at or
    /// below 2% proposes Short; between the thresholds the prior side holds.
    /// A non-held proposal must win <see cref="ConfirmTicks"/> consecutive ticks and respect the
    /// dwell minimum before flipping.
    /// </summary>
    internal static CachePlanHysteresisState AdvanceRetention(
        CachePlanHysteresisState prior,
        double advantage,
        DateTimeOffset now)
    {
        var proposed = advantage >= EnterLongAbove ? CacheRetentionTier.Long
                     : advantage <= ExitLongBelow ? CacheRetentionTier.Short
                     : prior.Current; // dead-zone holds the prior side regardless of its confirmation state

        // Matching the held tier clears any pending counter, so one contrary tick in a run resets
        // confirmation back to 1.
        if (proposed == prior.Current)
            return prior with { Pending = null, PendingTicks = 0 };

        // A proposal that differs from the pending one restarts the count at 1; three consecutive
        // ticks are needed, so a flip takes at least three ticks.
        var ticks = prior.Pending == proposed ? prior.PendingTicks + 1 : 1;
        // Dwell is measured from the last flip, not from when the proposal started: a proposal
        // confirmed within 30 minutes of a flip stays pending with its tick count still rising,
        // and flips on the first tick after the dwell passes.
        var dwellOk = prior.LastFlipAt is null || now - prior.LastFlipAt.Value >= MinDwell;

        if (ticks >= ConfirmTicks && dwellOk)
        {
            return prior with
            {
                Current = proposed,
                Pending = null,
                PendingTicks = 0,
                LastFlipAt = now,
            };
        }

        return prior with { Pending = proposed, PendingTicks = ticks };
    }

    /// <summary>
    /// Advances the keep-warm hysteresis once per tick, applying the same dwell/confirm discipline as
    /// the retention axis. Outside Long retention, or when the heartbeat cadence already keeps the cache
    /// warm, the axis collapses off and its pending state is cleared. KeepWarm is only ever On under Long.
    /// </summary>
    internal static CachePlanHysteresisState AdvanceKeepWarm(
        CachePlanHysteresisState prior,
        decimal savingsUsd,
        decimal beatCostUsd,
        int coldGaps,
        bool cadenceAlreadyWarm,
        DateTimeOffset now)
    {
        // Keyed on the already-advanced retention state, so a retention flip to Short on this tick
        // also switches keep-warm off on the same tick, without confirmation or dwell.
        if (prior.Current != CacheRetentionTier.Long || cadenceAlreadyWarm)
            return prior with { KeepWarmOn = false, KeepWarmPending = null, KeepWarmPendingTicks = 0 };

        // Entering needs a ratio of at least 1.5 and at least 3 cold gaps; staying on only needs
        // the ratio above 1.1, so a ratio between 1.1 and 1.5 holds whichever side is current.
        // With zero beat cost, any positive saving counts as worth it.
        var proposedKw = prior.KeepWarmOn
            ? (beatCostUsd <= 0m ? savingsUsd > 0m : (double)(savingsUsd / beatCostUsd) > KeepWarmExitRatio)
            : coldGaps >= KeepWarmMinColdGaps
              && (beatCostUsd <= 0m ? savingsUsd > 0m : (double)(savingsUsd / beatCostUsd) >= KeepWarmEnterRatio);

        if (proposedKw == prior.KeepWarmOn)
            return prior with { KeepWarmPending = null, KeepWarmPendingTicks = 0 };

        var ticks = prior.KeepWarmPending == proposedKw ? prior.KeepWarmPendingTicks + 1 : 1;
        var dwellOk = prior.KeepWarmLastFlipAt is null || now - prior.KeepWarmLastFlipAt.Value >= MinDwell;

        if (ticks >= ConfirmTicks && dwellOk)
        {
            return prior with
            {
                KeepWarmOn = proposedKw,
                KeepWarmPending = null,
                KeepWarmPendingTicks = 0,
                KeepWarmLastFlipAt = now,
            };
        }

        return prior with { KeepWarmPending = proposedKw, KeepWarmPendingTicks = ticks };
    }

    // Term-by-term inline dollar math, so any margin can be re-derived and audited line by line.
    private static string BuildRationale(
        double advantage, decimal costShort, decimal costLong,
        int records, int gapCount, double p5, double p60, long avgPrompt, CacheRetentionTier recommendation,
        int coldGaps, decimal keepWarmSavings, decimal beatCost, bool keepWarmSupported, bool cadenceAlreadyWarm)
    {
        // Invariant formatting so the rationale renders the same on every host.
        static string Inv(System.FormattableString f) => System.FormattableString.Invariant(f);

        var parts =
            Inv($"Long-cache advantage {advantage:P0}: modeled per-turn cost ${costShort:0.####} (short, 5-min cache) ") +
            Inv($"vs ${costLong:0.####} (long, 1-hour cache) over {records} priced records / {gapCount} gaps ") +
            Inv($"({p5:P0} within 5m, {p60:P0} within 60m; avg cacheable prompt {avgPrompt:N0} tokens). ") +
            Inv($"Recommendation: {recommendation.ToConfigValue()}. ") +
            // The catalog's write price is the 5-minute rate; the 1-hour write price is derived as 2x input,
            // and write volume is observed under the current tier.
            "1-hour write price derived as 2x input (the catalog carries Anthropic's 5-minute write price; " +
            "write volume is observed under the current tier, absorbed by the 10% enter margin).";

        var keepWarm = cadenceAlreadyWarm
            ? " Keep-warm: not applicable - the existing heartbeat cadence already keeps the cache warm."
            : recommendation != CacheRetentionTier.Long
                ? " Keep-warm: not applicable under short retention."
                : Inv($" Keep-warm: {coldGaps} gaps over 1h; avoided re-writes ${keepWarmSavings:0.####} vs ") +
                  Inv($"~${beatCost:0.####} of extra 55m heartbeats -> ") +
                  (keepWarmSupported
                      ? "supported (55m cadence)."
                      : "not worth it.");

        return parts + keepWarm;
    }
}
