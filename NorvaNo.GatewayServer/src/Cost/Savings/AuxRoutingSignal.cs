namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>Hermes aux-model routing in force: the agent and the models its side tasks go to.</summary>
public sealed record AuxRoutingSignal
{
    public bool Applied { get; init; }
    public required string AgentId { get; init; }
    public required IReadOnlyList<string> RoutedModels { get; init; }
}
