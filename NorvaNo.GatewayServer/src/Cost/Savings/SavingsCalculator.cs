/*
 * Turns a period's usage records and feature signals into savings lines. Calculate sums measured
 * prompt-cache savings over the records, then builds one measured line and three modeled lines
 * whose activity comes only from the context's signals.
 */
namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>
/// The savings lines for a period. Prompt caching is measured from the records (cache reads
/// priced at the input rate minus the cache-read rate, clamped at 0); context hygiene, heartbeat
/// collapse and aux-model routing are reported active or not from their signals, with no modeled
/// amount while no counters for them exist.
/// </summary>
public sealed class SavingsCalculator
{
    public SavingsReport Calculate(SavingsContext context)
    {
        decimal cacheSavings = 0m;
        var cacheReads = false;
        foreach (var record in context.Records)
        {
            // A record is skipped when it has no cache reads, cannot be priced, or its pricing has
            // no cache-read rate, so it neither marks caching active nor adds to the total.
            if (record.CacheReadTokens <= 0 || context.Pricing.Resolve(record.Provider, record.Model) is not { CacheReadPerMTok: { } readRate } price)
            {
                continue;
            }

            // This is set even when the record's saving clamps to 0, so caching can show as active
            // with zero savings.
            cacheReads = true;
            // At input 3 and cache-read 0.30 per MTok, 2,000,000 read tokens give 2,000,000 × 2.70
            // / 1,000,000 = 5.40 USD.
            cacheSavings += Math.Max(0m, record.CacheReadTokens * (price.InputPerMTok - readRate) / 1_000_000m);
        }

        // The modeled lines leave SavedUsd unset and show a hint only while their signal is off; a
        // null aux signal counts as off.
        var estimates = new List<SavingsEstimate>
        {
            new()
            {
                Key = "prompt-caching",
                DisplayName = "Prompt caching",
                Active = cacheReads,
                Confidence = SavingsConfidence.Measured,
                SavedUsd = cacheSavings,
                Methodology = "cacheRead × (input price − cache-read price) per priced record, clamped at 0.",
            },
            new()
            {
                Key = "context-hygiene",
                DisplayName = "Context hygiene",
                Active = context.Hygiene.Verified,
                Confidence = SavingsConfidence.Modeled,
                Methodology = "Active while the Hermes context-hygiene hooks are verified.",
                ActivationHint = context.Hygiene.Verified ? null : "Turn on context hygiene in the Hermes settings.",
            },
            new()
            {
                Key = "heartbeat-collapse",
                DisplayName = "Heartbeat collapse",
                Active = context.Heartbeat.Verified,
                Confidence = SavingsConfidence.Modeled,
                Methodology = "Active while heartbeat collapse is verified for the agent.",
                ActivationHint = context.Heartbeat.Verified ? null : "Turn on heartbeat collapse.",
            },
            new()
            {
                Key = "aux-routing",
                DisplayName = "Aux-model routing",
                Active = context.AuxRouting?.Applied == true,
                Confidence = SavingsConfidence.Modeled,
                Methodology = "Active while Hermes side tasks are routed to " + string.Join(", ", context.AuxRouting?.RoutedModels ?? []) + ".",
                ActivationHint = context.AuxRouting?.Applied == true ? null : "Route Hermes side tasks to a cheaper model.",
            },
        };

        // The second amount is passed as zero, so only the caching sum feeds a figure here.
        return new SavingsReport(cacheSavings, 0m, estimates);
    }
}
