namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// The network mode read from network-mode.json at start: in Server Mode the gateway also listens
/// on PublicPort, where loopback-only surfaces are refused.
/// </summary>
public sealed class NetworkModeState
{
    public bool ServerModeActive { get; init; }
    public int PublicPort { get; init; }
}
