namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>Whether there was enough usage to recommend a retention tier.</summary>
public enum CachePlanConfidence
{
    Insufficient,
    Ok,
}
