namespace NorvaNo.GatewayServer.Cost.PromptCache;

public static class CacheRetentionTierExtensions
{
    /// <summary>The tier as OpenClaw's config writes it: "5m" or "1h".</summary>
    public static string ToConfigValue(this CacheRetentionTier tier) => tier == CacheRetentionTier.Long ? "1h" : "5m";
}
