namespace NorvaNo.GatewayServer.Cost.Failover;

/// <summary>One observed failover (a FailoverEventEntity): from which model to which, and why.</summary>
public sealed record FailoverEventDto
{
    public required DateTimeOffset At { get; init; }
    public required string AgentId { get; init; }
    public required string FromModel { get; init; }
    public required string ToModel { get; init; }
    public required string FailureReason { get; init; }
    public string? SessionId { get; init; }
}
