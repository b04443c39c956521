namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>Why a control-plane call produced no answer from the gateway.</summary>
public enum ControlPlaneErrorCode
{
    /// <summary>No connection (or it dropped before the answer came).</summary>
    Unavailable,

    /// <summary>The gateway did not answer within the call timeout.</summary>
    Timeout,
}
