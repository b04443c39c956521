/*
 * Counts direct rejections for two audit reasons into fixed-width time buckets keyed by bucket
 * start and reason, and sends finished buckets to the audit client. Callers may call Record at any
 * time, while a background loop wakes every five seconds. That loop copies the closed buckets
 * under the same lock, then commits them oldest first with the lock released. A row is removed
 * only after its commit succeeds. The table never holds more than eight rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

internal sealed record DirectRejectionBucket(long BucketStartUnixMilliseconds, ExecutionAuditReason Reason, uint Count);

internal sealed class DirectRejectionAggregator : BackgroundService {
    private readonly object _sync = new();
    /// <summary>
    /// Each value is the running count for one bucket start and reason pair. All access goes
    /// through _sync.
    /// </summary>
    private readonly Dictionary<(long BucketStart, ExecutionAuditReason Reason), uint> _buckets = [];

    public DirectRejectionAggregator(ExecutorChannelState channel, IExecutorAuditClient auditClient, ILogger<DirectRejectionAggregator> logger) {
        _channel = channel;
        _auditClient = auditClient;
        _logger = logger;
    }

    private readonly ExecutorChannelState _channel;
    private readonly IExecutorAuditClient _auditClient;
    private readonly ILogger<DirectRejectionAggregator> _logger;

    public void Record(ExecutionAuditReason reason) {
        // Only the two reasons a direct-rejection summary may carry are counted; any other reason throws.
        if (reason is not (ExecutionAuditReason.RequestRejected or ExecutionAuditReason.GatewayUnavailable)) {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }
        long now = _channel.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // Rounds down to the bucket boundary. For example, with a width of 60000 and now at
        // 125000, start becomes 120000.
        long start = now - (now % ExecutionAuditProtocolConstants.DirectRejectionBucketMilliseconds);
        lock (_sync) {
            var key = (start, reason);
            if (_buckets.TryGetValue(key, out uint count)) {
                // The count saturates at uint.MaxValue instead of wrapping to zero.
                _buckets[key] = count == uint.MaxValue ? uint.MaxValue : count + 1;
                return;
            }
            // When the table is full, the row with the smallest start is dropped to make room,
            // with reason order breaking ties. Its uncommitted count is lost.
            if (_buckets.Count >= 8) {
                var oldest = _buckets.Keys.OrderBy(item => item.BucketStart).ThenBy(item => item.Reason).First();
                _buckets.Remove(oldest);
            }
            _buckets.Add(key, 1);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(5), _channel.TimeProvider);
        try {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false)) {
                await FlushClosedBucketsAsync(stoppingToken).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // Stopping during service shutdown loses at most this bounded aggregate evidence.
        }
    }

    private async Task FlushClosedBucketsAsync(CancellationToken cancellationToken) {
        long now = _channel.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        List<DirectRejectionBucket> ready;
        lock (_sync) {
            // A bucket is closed once start plus width is at or before now. The snapshot copies
            // the counts so that the awaits below run without holding the lock.
            ready = _buckets
                .Where(item => item.Key.BucketStart + ExecutionAuditProtocolConstants.DirectRejectionBucketMilliseconds <= now)
                .OrderBy(item => item.Key.BucketStart)
                .ThenBy(item => item.Key.Reason)
                .Select(item => new DirectRejectionBucket(item.Key.BucketStart, item.Key.Reason, item.Value))
                .ToList();
        }

        foreach (DirectRejectionBucket bucket in ready) {
            // Stopping at the first failure keeps commits in order, so later buckets wait behind
            // the failed one.
            if (!await _auditClient.CommitDirectRejectionSummaryAsync(bucket.Reason, bucket.BucketStartUnixMilliseconds, bucket.Count, cancellationToken).ConfigureAwait(false)) {
                // Keep closed rows in this bounded in-memory table for the next flush.
                return;
            }
            lock (_sync) {
                _buckets.Remove((bucket.BucketStartUnixMilliseconds, bucket.Reason));
            }
            _logger.LogInformation("Committed bounded Executor rejection evidence for reason {Reason} bucket {BucketStart}", bucket.Reason, bucket.BucketStartUnixMilliseconds);
        }
    }
}
