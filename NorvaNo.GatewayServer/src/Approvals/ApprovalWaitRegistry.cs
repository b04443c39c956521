/*
 * Lets one code path wait for an approval's outcome while another delivers it: Register stores a
 * completion source per approval id, Signal completes it, and the returned Registration awaits it
 * within a time window and removes its entry when disposed.
 */
using System.Collections.Concurrent;
using NorvaNo.Contracts.Approvals;

namespace NorvaNo.GatewayServer.Approvals;

public sealed class ApprovalWaitRegistry
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ApprovalStatus>> _waiters = new();

    public Registration Register(string approvalId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalId);
        // Continuations run asynchronously, so Signal's TrySetResult does not run the waiter's
        // code on the signaling thread.
        var tcs = new TaskCompletionSource<ApprovalStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A repeat Register for the same id replaces the entry, and the earlier Registration's
        // Dispose leaves the newer one in place.
        _waiters[approvalId] = tcs;
        return new Registration(this, approvalId, tcs);
    }

    public void Signal(string approvalId, ApprovalStatus status)
    {
        if (string.IsNullOrWhiteSpace(approvalId))
        {
            return;
        }
        // A signal for an id with no current waiter is dropped, so Register must happen before
        // whatever leads to Signal.
        if (_waiters.TryGetValue(approvalId, out var tcs))
        {
            tcs.TrySetResult(status);
        }
    }

    public sealed class Registration : IDisposable
    {
        private readonly ApprovalWaitRegistry _owner;
        private readonly string _approvalId;
        private readonly TaskCompletionSource<ApprovalStatus> _tcs;

        internal Registration(ApprovalWaitRegistry owner, string approvalId, TaskCompletionSource<ApprovalStatus> tcs)
        {
            _owner = owner;
            _approvalId = approvalId;
            _tcs = tcs;
        }

        public async Task<ApprovalStatus?> WaitAsync(TimeSpan window, CancellationToken cancellationToken)
        {
            using var timeoutCts = new CancellationTokenSource(window);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
            using var reg = linked.Token.Register(static state => ((TaskCompletionSource<ApprovalStatus>)state!).TrySetCanceled(), _tcs);

            try
            {
                return await _tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only the caller's token rethrows; if just the window expired, null tells the
                // caller that no decision arrived in time.
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }
        }

        public void Dispose()
        {
            _owner._waiters.TryRemove(new KeyValuePair<string, TaskCompletionSource<ApprovalStatus>>(_approvalId, _tcs));
        }
    }
}
