namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// One agent's prompt-cache figures. Records without both cache rates count as unpriced: their
/// tokens feed the hit rate but not the USD figures.
/// </summary>
public sealed record CacheAgentMetricsDto
{
    public required string AgentId { get; init; }
    public long InputTokens { get; init; }
    public long CacheReadTokens { get; init; }
    public long CacheWriteTokens { get; init; }
    public double HitRatePct { get; init; }
    public decimal ReadSavingsUsd { get; init; }
    public decimal WritePremiumUsd { get; init; }
    public decimal NetUsd { get; init; }
    public int PricedRecords { get; init; }
    public int UnpricedRecords { get; init; }
}
