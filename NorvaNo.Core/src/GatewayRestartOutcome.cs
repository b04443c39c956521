using NorvaNo.Core;

namespace NorvaNo.Core;

/// <summary>
/// Outcome of a gateway restart attempt.
/// </summary>
public sealed record GatewayRestartOutcome
{
    /// <summary>Final classification of the restart attempt.</summary>
    public required ServiceRestartStatus Status { get; init; }

    /// <summary>Operator-facing diagnostic detail.</summary>
    public string? Detail { get; init; }

    /// <summary>True when the restart finished healthy.</summary>
    public bool ShouldRelaunchControlApp => Status == ServiceRestartStatus.RestartedHealthy;
}
