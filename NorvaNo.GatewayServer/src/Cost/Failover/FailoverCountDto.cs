namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>How many failovers one agent had today.</summary>
public sealed record FailoverCountDto
{
    public required string AgentId { get; init; }
    public int Count { get; init; }
}
