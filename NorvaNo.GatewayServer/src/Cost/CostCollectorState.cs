namespace NorvaNo.GatewayServer.Cost;

/// <summary>Where the OpenClaw usage collector stands.</summary>
public enum CostCollectorState
{
    Starting,
    Ok,
    Degraded,
    Disabled,
}
