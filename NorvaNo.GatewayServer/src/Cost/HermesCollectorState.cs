namespace NorvaNo.GatewayServer.Cost;

/// <summary>Where the Hermes usage collector stands.</summary>
public enum HermesCollectorState
{
    Starting,
    Ok,
    Disabled,
    NotInstalled,
    UnsupportedVersion,
    SurfaceUnavailable,
    Degraded,
}
