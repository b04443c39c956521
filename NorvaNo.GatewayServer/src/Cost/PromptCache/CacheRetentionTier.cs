namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>Anthropic prompt-cache retention: the 5-minute or the 1-hour cache.</summary>
public enum CacheRetentionTier
{
    Short,
    Long,
}
