namespace NorvaNo.GatewayServer.Cost;

/// <summary>Where the cost collector stands — OK, DEGRADED, or DISABLED.</summary>
public sealed record CostCollectorStatusSnapshot
{
    public CostCollectorState State { get; init; } = CostCollectorState.Starting;
    public DateTimeOffset? LastSuccessAt { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public int ConsecutiveFailures { get; init; }
    public string? LastError { get; init; }
    public decimal? OpenClawReportedUsd { get; init; }
    public long OpenClawMissingCostEntries { get; init; }
}

/// <summary>
/// The cost collector's status. A successful read returns it to OK and
/// clears the failure count; each failed read marks it DEGRADED and counts
/// consecutive failures; a disabled collector reports DISABLED. The last
/// reported OpenClaw amount is kept when a successful read reports none.
/// </summary>
public sealed class CollectorStatus
{
    private readonly object _lock = new();
    private CostCollectorStatusSnapshot _snapshot = new();

    /// <summary>
    /// The lock only guards swapping the reference; the returned record is immutable, so readers
    /// get a consistent snapshot without holding the lock.
    /// </summary>
    public CostCollectorStatusSnapshot Snapshot { get { lock (_lock) return _snapshot; } }

    internal void RecordDisabled()
    {
        // Only the state changes; timestamps, failure count and last error from earlier reads are
        // kept.
        lock (_lock) _snapshot = _snapshot with { State = CostCollectorState.Disabled };
    }

    internal void RecordSuccess(decimal? openClawReportedUsd, long missingCostEntries)
    {
        lock (_lock)
        {
            _snapshot = _snapshot with
            {
                State = CostCollectorState.Ok,
                LastAttemptAt = DateTimeOffset.UtcNow,
                LastSuccessAt = DateTimeOffset.UtcNow,
                ConsecutiveFailures = 0,
                LastError = null,
                OpenClawReportedUsd = openClawReportedUsd ?? _snapshot.OpenClawReportedUsd,
                OpenClawMissingCostEntries = missingCostEntries
            };
        }
    }

    internal void RecordFailure(string error)
    {
        lock (_lock)
        {
            _snapshot = _snapshot with
            {
                State = CostCollectorState.Degraded,
                LastAttemptAt = DateTimeOffset.UtcNow,
                ConsecutiveFailures = _snapshot.ConsecutiveFailures + 1,
                LastError = error
            };
        }
    }
}
