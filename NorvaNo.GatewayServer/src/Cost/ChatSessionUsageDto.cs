namespace NorvaNo.GatewayServer.Cost;

public sealed record ChatSessionUsageDto
{
    public required string SessionKey { get; init; }

    public long InputTokens { get; init; }

    public long OutputTokens { get; init; }

    public long CacheReadTokens { get; init; }

    public long CacheWriteTokens { get; init; }

    public long TotalTokens { get; init; }

    public decimal? CostUsd { get; init; }

    /// <summary>false when at least one usage row had no pricing to apply.</summary>
    public bool HasPricing { get; init; }

    /// <summary>false only when the session has no messages at all.</summary>
    public bool HasData { get; init; }

    /// <summary>
    /// Zero counts and null cost, but HasPricing true so a session with no messages is not reported
    /// as missing pricing; HasData false marks it empty.
    /// </summary>
    public static ChatSessionUsageDto Empty(string sessionKey) => new()
    {
        SessionKey = sessionKey,
        HasPricing = true,
        HasData = false
    };
}
