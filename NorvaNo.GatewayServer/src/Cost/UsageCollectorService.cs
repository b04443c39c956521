/*
 * Runs a hosted loop that re-reads cost settings each cycle and, when collection is enabled, polls
 * the control plane for per-session cumulative token and cost counters. For each session and
 * qualified model, the growth since the stored watermark is saved as a usage row, and then a
 * gateway-wide cost total is passed to the collector status. A semaphore ends the wait between
 * cycles early on a reconnect or a refresh request. Refresh callers queue completion sources that
 * receive the outcome of the cycle that finishes next. About once a day, old records and stale
 * watermarks are deleted; each database operation uses its own service scope.
 */
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Background usage collector: polls the OpenClaw session store every
/// <see cref="CostSettingsDocument.PollingIntervalSeconds"/> via the
/// <c>sessions.usage</c> API, converts per-session cumulative counters into
/// persisted delta <see cref="UsageRecordEntity"/> rows, and records the gateway's
/// <c>usage.cost</c> total. Wakes early on a control-plane reconnect and on
/// explicit refresh requests.
/// </summary>
public sealed class UsageCollectorService : BackgroundService
{
    /// <summary>
    /// The sweep runs at most once per this interval, measured from an in-memory timestamp that
    /// resets when the process restarts.
    /// </summary>
    private static readonly TimeSpan s_retentionSweepInterval = TimeSpan.FromHours(24);

    // Request at most 500 sessions and warn when the result reaches that cap.
    private const int SessionLimit = 500;

    private readonly IOpenClawControlPlaneClient _controlPlane;
    private readonly CostSettingsStore _settingsStore;
    private readonly CollectorStatus _status;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<UsageCollectorService> _logger;
    /// <summary>
    /// Starts at zero, so the wait in ExecuteAsync lasts the full polling interval unless a
    /// reconnect or refresh releases it.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly object _waitersLock = new();
    /// <summary>
    /// Shared between caller threads in RequestRefreshAsync and the loop, so it is only touched
    /// under _waitersLock.
    /// </summary>
    private readonly List<TaskCompletionSource<bool>> _refreshWaiters = new();
    /// <summary>
    /// MinValue makes the first enabled cycle run a sweep.
    /// </summary>
    private DateTimeOffset _lastRetentionSweep = DateTimeOffset.MinValue;

    public UsageCollectorService(
        IOpenClawControlPlaneClient controlPlane,
        CostSettingsStore settingsStore,
        CollectorStatus status,
        IServiceScopeFactory scopeFactory,
        ILogger<UsageCollectorService> logger)
    {
        _controlPlane = controlPlane;
        _settingsStore = settingsStore;
        _status = status;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only the Connected state wakes the loop; other state changes are ignored.
        _controlPlane.StateChanged += state =>
        {
            if (state == ControlPlaneConnectionState.Connected)
            {
                _wake.Release();
            }
        };

        while (!stoppingToken.IsCancellationRequested)
        {
            // Settings are read each cycle, so enablement, interval and retention changes apply
            // without a restart.
            var settings = _settingsStore.Read();
            var polled = false;
            if (settings.CollectorEnabled)
            {
                polled = await PollOnceAsync(settings, stoppingToken).ConfigureAwait(false);
                await SweepRetentionIfDueAsync(settings, stoppingToken).ConfigureAwait(false);
            }
            else
            {
                // When collection is disabled, neither a poll nor a sweep runs, and any pending
                // refresh callers receive false.
                _status.RecordDisabled();
            }

            // Also completes waiters that registered while the poll was running, giving them this
            // cycle's result.
            CompleteRefreshWaiters(polled);

            try
            {
                // Ends after the interval (for example, 60 seconds) or at the first release; the
                // boolean result is ignored either way.
                await _wake.WaitAsync(
                    TimeSpan.FromSeconds(settings.PollingIntervalSeconds),
                    stoppingToken).ConfigureAwait(false);
                // Coalesce a burst of wakeups (reconnect + refresh) into one poll.
                while (_wake.CurrentCount > 0)
                {
                    // Zero-timeout waits consume the leftover releases without blocking, so queued
                    // wakeups do not trigger extra back-to-back polls.
                    await _wake.WaitAsync(0, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Refresh callers still waiting at shutdown get false instead of waiting out their
        // timeout.
        CompleteRefreshWaiters(false);
    }

    /// <summary>
    /// Request an immediate poll and wait (bounded) for it to complete. Returns false
    /// on timeout. Concurrent callers share the next poll outcome.
    /// </summary>
    public async Task<bool> RequestRefreshAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Asynchronous continuations stop TrySetResult from running caller code inline on the
        // collector loop.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_waitersLock)
        {
            _refreshWaiters.Add(waiter);
        }

        // Releasing only after the waiter is listed ensures that the cycle this release wakes will
        // complete this waiter.
        _wake.Release();
        try
        {
            // A timeout becomes false, but cancellation of ct propagates; a timed-out waiter stays
            // listed until the loop completes it.
            return await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private void CompleteRefreshWaiters(bool outcome)
    {
        List<TaskCompletionSource<bool>> waiters;
        lock (_waitersLock)
        {
            if (_refreshWaiters.Count == 0)
            {
                return;
            }

            // The list is swapped under the lock and completed outside it; waiters added
            // afterwards wait for the next cycle.
            waiters = _refreshWaiters.ToList();
            _refreshWaiters.Clear();
        }

        foreach (var waiter in waiters)
        {
            waiter.TrySetResult(outcome);
        }
    }

    /// <summary>
    /// One poll + persist cycle. Returns false when the poll itself failed (status
    /// records the reason).
    /// </summary>
    internal async Task<bool> PollOnceAsync(CostSettingsDocument settings, CancellationToken ct)
    {
        // Sessions beyond SessionLimit are not returned, so their usage is not counted in this
        // cycle.
        var result = await _controlPlane.CallAsync(
            "sessions.usage",
            new { mode = "all", limit = SessionLimit },
            ct).ConfigureAwait(false);
        if (!result.Success)
        {
            // The message falls back to the error code, then to a fixed text.
            _status.RecordFailure(result.ErrorMessage ?? result.ErrorCode?.ToString() ?? "unknown error");
            return false;
        }

        IReadOnlyList<SessionsUsageParser.UsageSnapshot> snapshots;
        try
        {
            snapshots = SessionsUsageParser.Parse(result.Value);
        }
        catch (Exception exception)
        {
            _status.RecordFailure($"sessions.usage parse failed: {exception.Message}");
            return false;
        }

        // A count exactly at the cap cannot be told apart from a truncated list, so it also warns.
        if (snapshots.Count >= SessionLimit)
        {
            _logger.LogWarning(
                "sessions.usage returned {Count} snapshots at the {Limit}-session cap; older sessions may be uncounted.",
                snapshots.Count, SessionLimit);
        }

        try
        {
            // Cancellation is not recorded as a failure and propagates to the caller.
            await PersistDeltasAsync(snapshots, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _status.RecordFailure($"usage persistence failed: {exception.Message}");
            return false;
        }

        decimal? reportedUsd = null;
        long missingEntries = 0;
        // A failed or malformed cost reply does not fail the cycle; the deltas are already saved,
        // and success is recorded with a null total.
        var costResult = await _controlPlane.CallAsync("usage.cost", new { }, ct).ConfigureAwait(false);
        if (costResult.Success && costResult.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (costResult.Value.TryGetProperty("totals", out var totals) &&
                totals.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (totals.TryGetProperty("totalCost", out var totalCost) &&
                    totalCost.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    reportedUsd = totalCost.GetDecimal();
                }

                if (totals.TryGetProperty("missingCostEntries", out var missing) &&
                    missing.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // The count is read as a double and truncated, so 3.0 becomes 3.
                    missingEntries = (long)missing.GetDouble();
                }
            }
        }

        _status.RecordSuccess(reportedUsd, missingEntries);
        return true;
    }

    private async Task PersistDeltasAsync(
        IReadOnlyList<SessionsUsageParser.UsageSnapshot> snapshots,
        CancellationToken ct)
    {
        // An empty list opens no scope and refreshes no watermarks.
        if (snapshots.Count == 0)
        {
            return;
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GatewayDbContext>();

        // One query loads every baseline for the listed sessions; the key includes the model
        // because one session can report several.
        var sessionIds = snapshots.Select(s => s.SessionId).Distinct().ToList();
        var watermarks = await db.UsageWatermarks
            .Where(w => sessionIds.Contains(w.SessionId))
            .ToDictionaryAsync(w => (w.SessionId, w.Model), ct)
            .ConfigureAwait(false);

        // One timestamp is shared by every row and watermark written in this batch.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var snapshot in snapshots)
        {
            var key = (snapshot.SessionId, snapshot.QualifiedModel);
            watermarks.TryGetValue(key, out var watermark);
            // With no watermark the baseline is zero, so a session's first sighting records its
            // full totals as growth.
            var previousInput = watermark?.CumulativeInputTokens ?? 0;
            var previousOutput = watermark?.CumulativeOutputTokens ?? 0;
            var previousCacheRead = watermark?.CumulativeCacheReadTokens ?? 0;
            var previousCacheWrite = watermark?.CumulativeCacheWriteTokens ?? 0;
            var previousCost = watermark?.CumulativeReportedCostUsd ?? 0m;

            var deltaInput = snapshot.InputTokens - previousInput;
            var deltaOutput = snapshot.OutputTokens - previousOutput;
            var deltaCacheRead = snapshot.CacheReadTokens - previousCacheRead;
            var deltaCacheWrite = snapshot.CacheWriteTokens - previousCacheWrite;
            // Example: a stored cost of 1.20 and a reported 1.50 give 0.30; a missing stored cost
            // counts as 0, and a missing reported cost gives null.
            var deltaCost = snapshot.ReportedCostUsd is { } cost ? cost - previousCost : (decimal?)null;

            // Example: a stored input of 1000 and a reported 400 give -600, so no row is written
            // and the baseline is reset to 400 below.
            var wentBackwards = deltaInput < 0 || deltaOutput < 0 || deltaCacheRead < 0 || deltaCacheWrite < 0;
            // A change in cost alone, with no token change, does not count as growth.
            var hasGrowth = deltaInput > 0 || deltaOutput > 0 || deltaCacheRead > 0 || deltaCacheWrite > 0;

            if (wentBackwards)
            {
                // A backwards counter means the session file was pruned/replaced;
                // re-baseline without emitting a negative delta.
                _logger.LogInformation(
                    "Usage counters for session {Session} model {Model} went backwards; re-baselining.",
                    snapshot.SessionId, snapshot.QualifiedModel);
            }
            else if (hasGrowth)
            {
                // The row holds only deltas, and cost is kept only when its delta is positive. The
                // row stores the unqualified model, while the watermark key uses the qualified
                // one.
                db.UsageRecords.Add(new UsageRecordEntity
                {
                    SessionId = snapshot.SessionId,
                    AgentId = "openclaw",
                    Provider = snapshot.Provider,
                    Model = snapshot.Model,
                    InputTokens = deltaInput,
                    OutputTokens = deltaOutput,
                    CacheReadTokens = deltaCacheRead,
                    CacheWriteTokens = deltaCacheWrite,
                    ReportedCostUsd = deltaCost > 0 ? deltaCost : null,
                    ObservedAtUnixMs = nowMs,
                    Source = "sessions.usage",
                });
            }
            else
            {
                // With no change at all, only the watermark's UpdatedAtUnixMs is refreshed, so a
                // session that is still listed keeps its baseline through the retention sweep.
                if (watermark is not null)
                {
                    watermark.UpdatedAtUnixMs = nowMs;
                }

                // Skips the baseline overwrite, so an unseen session reporting all zeros gets no
                // watermark.
                continue;
            }

            // Storing the new watermark in the dictionary makes a repeated key later in the batch
            // reuse it instead of adding a second entity.
            if (watermark is null)
            {
                watermark = new UsageWatermarkEntity
                {
                    SessionId = snapshot.SessionId,
                    Model = snapshot.QualifiedModel,
                };
                db.UsageWatermarks.Add(watermark);
                watermarks[key] = watermark;
            }

            // Both the backwards and growth cases take the current totals as the new baseline for
            // the next delta.
            watermark.CumulativeInputTokens = snapshot.InputTokens;
            watermark.CumulativeOutputTokens = snapshot.OutputTokens;
            watermark.CumulativeCacheReadTokens = snapshot.CacheReadTokens;
            watermark.CumulativeCacheWriteTokens = snapshot.CacheWriteTokens;
            watermark.CumulativeReportedCostUsd = snapshot.ReportedCostUsd;
            watermark.UpdatedAtUnixMs = nowMs;
        }

        // One save covers all rows and watermarks. If it fails, nothing is stored, and the next
        // poll measures from the old baselines, so the growth is recorded then instead.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    internal async Task SweepRetentionIfDueAsync(CostSettingsDocument settings, CancellationToken ct)
    {
        if (DateTimeOffset.UtcNow - _lastRetentionSweep < s_retentionSweepInterval)
        {
            return;
        }

        _lastRetentionSweep = DateTimeOffset.UtcNow; // set first so failures don't busy-loop
        try
        {
            // Example: RetentionDays 30 puts the cutoff 30 days before now, in Unix milliseconds.
            var cutoffMs = DateTimeOffset.UtcNow.AddDays(-settings.RetentionDays).ToUnixTimeMilliseconds();
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<GatewayDbContext>();

            // ExecuteDeleteAsync deletes the rows in the database with one statement, without
            // loading or tracking entities.
            var removedRecords = await db.UsageRecords
                .Where(r => r.ObservedAtUnixMs < cutoffMs)
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);
            // A session removed here that reappears later starts from a zero baseline, so its full
            // totals are recorded again.
            var removedWatermarks = await db.UsageWatermarks
                .Where(w => w.UpdatedAtUnixMs < cutoffMs)
                .ExecuteDeleteAsync(ct).ConfigureAwait(false);

            if (removedRecords > 0 || removedWatermarks > 0)
            {
                _logger.LogInformation(
                    "Usage retention sweep removed {Records} records and {Watermarks} watermarks older than {Days} days.",
                    removedRecords, removedWatermarks, settings.RetentionDays);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Because the timestamp was set before the attempt, the next try waits a full
            // interval.
            _logger.LogWarning(exception, "Usage retention sweep failed; will retry on the next daily window.");
        }
    }

    public override void Dispose()
    {
        _wake.Dispose();
        base.Dispose();
    }
}
