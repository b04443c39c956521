namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// What the flush pipeline did with one <see cref="PendingChange"/>. The write
/// tool always hears back — even an apply that touched nothing reports itself
/// as <see cref="SkippedNoop"/> so "nothing happened" is distinguishable
/// from "a safe edit succeeded".
/// </summary>
public enum ConfigChangeOutcome
{
    /// <summary>The change reached the gateway in this flush and is live.</summary>
    Applied,

    /// <summary>
    /// The change targets a path that requires a gateway restart.
    /// It's queued but held, because applying it without a gateway restart would
    /// either silently do nothing or leave the loaded state inconsistent with the file.
    /// </summary>
    Deferred,

    /// <summary>The value was already what it needed to be — nothing expected of the gateway.</summary>
    SkippedNoop,

    /// <summary>The gateway is reachable but refused to patch while in a restart-none state.</summary>
    SkippedRestart,

    /// <summary>The patch was attempted and the gateway returned a validation failure.</summary>
    Failed
}
