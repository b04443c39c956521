using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>
/// Typed outcome of a service-restart attempt.
/// </summary>
public enum ServiceRestartStatus
{
    /// <summary>
    /// Zero is the default value, so an outcome record created without an explicit Status reads as
    /// NotRun.
    /// </summary>
    NotRun = 0,

    RestartedHealthy,

    RestartedUnhealthy,

    Failed,

    SkippedAlreadyInProgress,

    NoBootstrapState,
}

/// <summary>
/// Outcome of a service restart attempt.
/// </summary>
public sealed record ServiceRestartOutcome
{
    public required ServiceRestartStatus Status { get; init; }

    /// <summary>Operator-facing diagnostic detail.</summary>
    public string? Detail { get; init; }

    /// <summary>Gateway subsystem outcome, if any.</summary>
    public ServiceRestartStatus? GatewayStatus { get; init; }

    /// <summary>Computed: control app may relaunch only when the gateway restarted healthy.</summary>
    public bool ShouldRelaunchControlApp =>
        GatewayStatus == ServiceRestartStatus.RestartedHealthy;
}
