/*
 * One day's point in a cost timeseries, holding token counts for a UTC day and a cost that may be
 * null.
 */
namespace NorvaNo.GatewayServer.Cost;

public sealed record CostTimeseriesPointDto
{
    /// <summary>UTC day, formatted yyyy-MM-dd.</summary>
    public required string DayUtc { get; init; }

    public decimal? CostUsd { get; init; }

    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    public long CacheReadTokens { get; init; }

    public long TotalTokens { get; init; }
}
