namespace NorvaNo.GatewayServer.Cost;

/// <summary>Point-in-time snapshot of the Hermes cost collector health.</summary>
public sealed record HermesCollectorStatusSnapshot
{
    /// <summary>Current state of the collector.</summary>
    public HermesCollectorState State { get; init; } = HermesCollectorState.Starting;

    /// <summary>Timestamp of the last successful poll.</summary>
    public DateTimeOffset? LastSuccessAt { get; init; }

    /// <summary>Timestamp of the last poll attempt, including failures.</summary>
    public DateTimeOffset? LastAttemptAt { get; init; }

    /// <summary>Number of consecutive failed polls.</summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>Error string from the most recent failed poll, if any.</summary>
    public string? LastError { get; init; }

    /// <summary>Detected Hermes version, if known.</summary>
    public string? DetectedVersion { get; init; }

    /// <summary>Hermes-reported lifetime total in USD, if known.</summary>
    public decimal? HermesReportedUsd { get; init; }
}
