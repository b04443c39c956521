namespace NorvaNo.GatewayServer.Cost.Heartbeat;

/// <summary>Which invisible-work slots the Local Fast Path takes over.</summary>
public sealed record HeartbeatLocalFastPathSlots
{
    public bool Subagents { get; init; }
}
