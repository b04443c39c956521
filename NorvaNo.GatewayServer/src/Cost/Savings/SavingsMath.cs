using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>Token counts priced at per-million-token rates.</summary>
public static class SavingsMath
{
    /// <summary>Cache legs without their own rate are priced at the input rate.</summary>
    public static decimal PriceTokens(long input, long output, long cacheRead, long cacheWrite, ModelPricing pricing)
        => (input * pricing.InputPerMTok
            + output * pricing.OutputPerMTok
            + cacheRead * (pricing.CacheReadPerMTok ?? pricing.InputPerMTok)
            + cacheWrite * (pricing.CacheWritePerMTok ?? pricing.InputPerMTok)) / 1_000_000m;

    /// <summary>Null when the record's model has no known rate.</summary>
    public static decimal? PriceRecord(UsageRecordEntity record, PricingResolver pricing)
        => pricing.Resolve(record.Provider, record.Model) is { } price
            ? PriceTokens(record.InputTokens, record.OutputTokens, record.CacheReadTokens, record.CacheWriteTokens, price)
            : null;
}
