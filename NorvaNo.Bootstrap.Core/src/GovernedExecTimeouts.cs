namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Fixed constants for NorvaNo <c>governed_exec</c> timeouts.
/// </summary>
public static class GovernedExecTimeouts
{
    /// <summary>
    /// The stall window is this value minus the stall margin, so with 300 and 60 it comes to 240
    /// seconds.
    /// </summary>
    public const int AgentMcpTimeoutSeconds = 300;

    public const int StallMarginSeconds = 60;

    /// <summary>Stall window derived from <see cref="AgentMcpTimeoutSeconds"/> and <see cref="StallMarginSeconds"/>.</summary>
    public static int StallWindowSeconds => AgentMcpTimeoutSeconds - StallMarginSeconds;
}
