namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>State of the WebSocket to the OpenClaw gateway: Connected once hello-ok arrived.</summary>
public enum ControlPlaneConnectionState
{
    Disconnected,
    Connected,
}
