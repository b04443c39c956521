using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Tuning;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Polls a running Hermes API server for per-session token usage and records
/// DELTAS against persisted watermarks.
///
/// <para>
/// Hermes' session counters are cumulative and reset when a session ends or a
/// new one starts, so the collector treats a counter that went BACKWARDS as a
/// fresh session (re-baseline, record no negative delta) and a counter that
/// went FORWARD as usage since the last poll.
/// </para>
///
/// <para>
/// Nothing is recorded when the session surface is not advertised.
/// </para>
/// </summary>
public sealed class HermesUsageCollector : BackgroundService
{
    internal const string AgentId = "hermes";
    private const string Source = "api/sessions";

    private readonly IHermesUsageSource _usage;
    private readonly CostSettingsStore _settingsStore;
    private readonly HermesCollectorStatus _status;
    private readonly IAgentVersionProvider _versionProvider;
    private readonly IOptions<GatewayOptions> _options;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HermesUsageCollector> _logger;

    // The loop sleeps for the configured polling interval unless woken; a
    // refresh request releases the semaphore so the next cycle runs at once.
    // Bursts of requests coalesce into a single wake.
    private readonly SemaphoreSlim _wake = new(initialCount: 0);

    // Waiters blocked in RequestRefreshAsync, completed with the outcome of
    // the next cycle. A cycle that is pre-empted (Hermes not installed,
    // collector disabled) completes them with false.
    private readonly object _waitersLock = new();
    private readonly List<TaskCompletionSource<bool>> _refreshWaiters = new();

    public HermesUsageCollector(
        IHermesUsageSource usage,
        CostSettingsStore settingsStore,
        HermesCollectorStatus status,
        IAgentVersionProvider versionProvider,
        IOptions<GatewayOptions> options,
        IServiceScopeFactory scopeFactory,
        ILogger<HermesUsageCollector> logger)
    {
        _usage = usage;
        _settingsStore = settingsStore;
        _status = status;
        _versionProvider = versionProvider;
        _options = options;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var settings = _settingsStore.Read();
            var cycleCompleted = false;

            if (!IsHermesInstalled())
            {
                _status.RecordNotInstalled();
            }
            else if (!settings.HermesCollectorEnabled)
            {
                _status.RecordDisabled();
            }
            else
            {
                cycleCompleted = await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }

            // Every cycle reports to the pending waiters; pre-empted cycles
            // report false.
            CompleteRefreshWaiters(cycleCompleted);

            try
            {
                // The interval is re-read from settings every cycle, so a change takes effect at
                // the next sleep. A timeout returns false and simply starts the next cycle.
                await _wake.WaitAsync(TimeSpan.FromSeconds(settings.PollingIntervalSeconds), stoppingToken)
                    .ConfigureAwait(false);
                // Coalesce: a burst of refresh requests is one wake.
                while (_wake.CurrentCount > 0)
                {
                    await _wake.WaitAsync(0, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the sleep is the only exit. The pending waiters are then
                // completed with false below.
                break;
            }
        }

        // Gateway shutting down: nothing will ever run the canceled cycle, so
        // don't leave its waiter hanging out the full caller timeout.
        CompleteRefreshWaiters(false);
    }

    /// <summary>
    /// Wakes the poll loop and waits for the outcome of the next cycle.
    /// Returns false when the timeout elapses first.
    /// </summary>
    public async Task<bool> RequestRefreshAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Continuations run asynchronously, so completing waiters from the poll loop never runs a
        // caller's code inline on the collector.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the wake is released, so the cycle that the release
        // triggers is sure to see it. A cycle already in progress also completes it.
        lock (_waitersLock) _refreshWaiters.Add(waiter);
        _wake.Release();
        try
        {
            // Cancelling through the token throws to the caller. The waiter stays listed until the
            // next cycle drops it with TrySetResult.
            return await waiter.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private void CompleteRefreshWaiters(bool outcome)
    {
        List<TaskCompletionSource<bool>> pending;
        lock (_waitersLock)
        {
            if (_refreshWaiters.Count == 0)
            {
                return;
            }

            // The list is copied and cleared under the lock, and completion happens outside it. A
            // waiter added meanwhile waits for the following cycle.
            pending = _refreshWaiters.ToList();
            _refreshWaiters.Clear();
        }

        foreach (var w in pending)
        {
            w.TrySetResult(outcome);
        }
    }

    private bool IsHermesInstalled()
        => CostAgentCoverage.HermesInstalled(_options.Value);

    /// <summary>
    /// Runs one fetch-and-persist cycle. Returns true when the sessions were
    /// fetched and persisted; false when a failure was recorded instead.
    /// </summary>
    internal async Task<bool> PollOnceAsync(CancellationToken ct)
    {
        string? detected = null;
        try
        {
            detected = await _versionProvider
                .GetRunningVersionAsync(TuningAgent.Hermes, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Advisory only — a detection failure must not block the read.
            _logger.LogDebug("Hermes version detection failed (advisory): {Message}.", ex.Message);
        }

        // A blank or failed detection skips the version check and still reads usage.
        if (!string.IsNullOrWhiteSpace(detected)
            && !HermesFailoverTuner.VersionSupported(detected, HermesFailoverTuner.ExpectedVersion))
        {
            // An unsupported version refuses rather than guessing at a
            // shifted surface.
            _status.RecordFailure(
                HermesCollectorState.UnsupportedVersion,
                $"Detected Hermes {detected}; cost visibility targets {HermesFailoverTuner.ExpectedVersion}.",
                detected);
            return false;
        }

        var result = await _usage.FetchSessionsAsync(ct).ConfigureAwait(false);
        if (!result.Success)
        {
            var state = result.Outcome == HermesUsageFetchOutcome.SurfaceUnavailable
                ? HermesCollectorState.SurfaceUnavailable
                : HermesCollectorState.Degraded;
            // When the source supplies no error text, a placeholder keeps the status message
            // non-empty.
            _status.RecordFailure(state, result.Error ?? "unknown error", detected);
            return false;
        }

        try
        {
            await PersistDeltasAsync(result.Sessions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status.RecordFailure(
                HermesCollectorState.Degraded,
                "usage persistence failed: " + ex.Message,
                detected);
            return false;
        }

        // The cost passed here is the server's overall estimate from the fetch, not the sum of the
        // deltas just recorded.
        _status.RecordSuccess(result.EstimatedCostUsd, detected);
        return true;
    }

    private async Task PersistDeltasAsync(
        IReadOnlyList<HermesSessionsParser.HermesSessionUsage> sessions,
        CancellationToken ct)
    {
        // An empty session list opens no scope and writes nothing. The cycle still counts as a
        // success.
        if (sessions.Count == 0)
        {
            return;
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<GatewayDbContext>();

        // This loads every stored model's watermark for the sessions seen, keyed the same way as
        // the lookup below.
        var sessionIds = sessions.Select(s => s.SessionId).Distinct().ToList();
        var watermarks = await db.UsageWatermarks
            .Where(w => sessionIds.Contains(w.SessionId))
            .ToDictionaryAsync(w => (w.SessionId, w.Model), ct)
            .ConfigureAwait(false);

        // All rows written in one cycle share this timestamp.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        foreach (var s in sessions)
        {
            // Watermarks are keyed by the qualified model, while the usage record stores Provider
            // and Model separately.
            var key = (s.SessionId, s.QualifiedModel);
            watermarks.TryGetValue(key, out var mark);

            // A missing watermark counts as a zero baseline, so the first time a (session, model)
            // pair appears, its full cumulative totals are recorded as one delta. If a watermark
            // holds 1000 input tokens and Hermes now reports 1500, the record carries 500.
            var inputDelta = s.InputTokens - (mark?.CumulativeInputTokens ?? 0);
            var outputDelta = s.OutputTokens - (mark?.CumulativeOutputTokens ?? 0);
            var cacheReadDelta = s.CacheReadTokens - (mark?.CumulativeCacheReadTokens ?? 0);
            var cacheWriteDelta = s.CacheWriteTokens - (mark?.CumulativeCacheWriteTokens ?? 0);
            var costDelta = (s.EstimatedCostUsd ?? 0m) - (mark?.CumulativeReportedCostUsd ?? 0m);

            // A single counter moving backwards re-baselines the whole pair, even if the other
            // counters advanced. None of the growth seen in that cycle is recorded.
            var wentBackwards = inputDelta < 0 || outputDelta < 0
                || cacheReadDelta < 0 || cacheWriteDelta < 0;
            // Cost plays no part in this test. If only the reported cost changed, nothing is
            // recorded and the watermark keeps its old cost.
            var advanced = inputDelta > 0 || outputDelta > 0
                || cacheReadDelta > 0 || cacheWriteDelta > 0;

            if (wentBackwards)
            {
                // The session ended or restarted; the counters reset under us.
                // Take the new totals as the next baseline and record nothing
                // for this cycle rather than a negative charge.
                _logger.LogInformation(
                    "Hermes usage counters for session {Session} model {Model} went backwards; re-baselining.",
                    s.SessionId,
                    s.QualifiedModel);
            }
            else if (advanced)
            {
                db.UsageRecords.Add(new UsageRecordEntity
                {
                    SessionId = s.SessionId,
                    AgentId = AgentId,
                    Provider = s.Provider,
                    Model = s.Model,
                    InputTokens = inputDelta,
                    OutputTokens = outputDelta,
                    CacheReadTokens = cacheReadDelta,
                    CacheWriteTokens = cacheWriteDelta,
                    ReportedCostUsd = costDelta > 0 ? costDelta : null,
                    ObservedAtUnixMs = nowMs,
                    Source = Source,
                });
            }
            else
            {
                // With no change at all, only the watermark's UpdatedAtUnixMs is refreshed, so a
                // session that is still listed keeps its baseline through the retention sweep.
                if (mark is not null)
                {
                    mark.UpdatedAtUnixMs = nowMs;
                }

                continue;
            }

            if (mark is null)
            {
                mark = new UsageWatermarkEntity { SessionId = s.SessionId, Model = s.QualifiedModel };
                db.UsageWatermarks.Add(mark);
                // The new watermark is cached so that a later entry with the same key in this
                // batch reads it as its baseline. Without this, a second entity would be added for
                // the same key.
                watermarks[key] = mark;
            }

            mark.CumulativeInputTokens = s.InputTokens;
            mark.CumulativeOutputTokens = s.OutputTokens;
            mark.CumulativeCacheReadTokens = s.CacheReadTokens;
            mark.CumulativeCacheWriteTokens = s.CacheWriteTokens;
            mark.CumulativeReportedCostUsd = s.EstimatedCostUsd ?? (wentBackwards ? null : mark.CumulativeReportedCostUsd);
            mark.UpdatedAtUnixMs = nowMs;
        }

        // Records and watermark updates are saved in one call. If the save fails, neither is
        // persisted, and the next cycle computes the same deltas again from the old watermarks.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public override void Dispose()
    {
        // The semaphore is disposed before the base class stops the loop. A refresh request made
        // after disposal would throw at Release.
        _wake.Dispose();
        base.Dispose();
    }
}
