namespace NorvaNo.GatewayServer.Cost;

/// <summary>Measured prompt-cache figures for a period, one row per agent.</summary>
public sealed record CacheMetricsDto
{
    public required string Period { get; init; }
    public DateTimeOffset FromUtc { get; init; }
    public DateTimeOffset ToUtc { get; init; }
    public required IReadOnlyList<CacheAgentMetricsDto> Agents { get; init; }
    public required string Methodology { get; init; }
}
