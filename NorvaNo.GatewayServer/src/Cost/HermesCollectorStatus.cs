namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Process-local status holder for the Hermes collector. The collector writes through
/// this; readers get a single consistent snapshot at a time.
/// </summary>
public sealed class HermesCollectorStatus
{
    private readonly object _lock = new();
    private HermesCollectorStatusSnapshot _snapshot = new()
    {
        State = HermesCollectorState.Starting,
        ConsecutiveFailures = 0,
        LastSuccessAt = null,
        LastAttemptAt = null,
        LastError = null,
        DetectedVersion = null,
        HermesReportedUsd = null,
    };

    /// <summary>Captures the most recently observed collector state.</summary>
    public HermesCollectorStatusSnapshot Snapshot
    {
        // Records are immutable, so returning the reference under the lock gives the caller a
        // stable copy.
        get { lock (_lock) { return _snapshot; } }
    }

    /// <summary>Internal seam: collector transitions into Disabled.</summary>
    internal void RecordDisabled() => SetState(HermesCollectorState.Disabled);

    /// <summary>Internal seam: collector signals that Hermes is not installed.</summary>
    internal void RecordNotInstalled() => SetState(HermesCollectorState.NotInstalled);

    internal void RecordSuccess(decimal? hermesReportedUsd, string? detectedVersion)
    {
        lock (_lock)
        {
            var prior = _snapshot;
            // Each update swaps in a whole new record under the lock, so a reader holding an older
            // snapshot never sees a half-applied change.
            _snapshot = _snapshot with
            {
                State = HermesCollectorState.Ok,
                LastAttemptAt = DateTimeOffset.UtcNow,
                LastSuccessAt = DateTimeOffset.UtcNow,
                ConsecutiveFailures = 0,
                LastError = null,
                DetectedVersion = detectedVersion,
                HermesReportedUsd = hermesReportedUsd ?? prior.HermesReportedUsd,
            };
        }
    }

    internal void RecordFailure(HermesCollectorState state, string error, string? detectedVersion = null)
    {
        lock (_lock)
        {
            // State is taken from the caller, so each failure kind keeps its own state while the
            // failure count still rises by one per call.
            _snapshot = _snapshot with
            {
                State = state,
                LastAttemptAt = DateTimeOffset.UtcNow,
                ConsecutiveFailures = _snapshot.ConsecutiveFailures + 1,
                LastError = error,
                DetectedVersion = detectedVersion ?? _snapshot.DetectedVersion,
            };
        }
    }

    private void SetState(HermesCollectorState state)
    {
        lock (_lock)
        {
            // Disabled and not-installed change only the state; timestamps, failure count and the
            // last error carry over from earlier polls.
            _snapshot = _snapshot with { State = state };
        }
    }
}
