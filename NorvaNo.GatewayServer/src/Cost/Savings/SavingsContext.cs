using NorvaNo.GatewayServer.Cost.Heartbeat;
using NorvaNo.GatewayServer.Cost.Hygiene;
using NorvaNo.GatewayServer.Persistence;

namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>The usage records of a period and the signals the savings lines are judged on.</summary>
public sealed record SavingsContext
{
    public required IReadOnlyList<UsageRecordEntity> Records { get; init; }
    public required PricingResolver Pricing { get; init; }
    public required IReadOnlyDictionary<string, string> BaselineModels { get; init; }
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
    public required HygieneStateSnapshot Hygiene { get; init; }
    public required HeartbeatStateSnapshot Heartbeat { get; init; }
    public AuxRoutingSignal? AuxRouting { get; init; }
}
