using System.Collections.Concurrent;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core.SupervisorControl;

namespace NorvaNo.Core.Supervision;

/// <summary>
/// Hands actions that need the signed-in desktop (a firewall change behind an elevation prompt)
/// to the tray, which long-polls for them over the control channel and posts the result back.
/// </summary>
public sealed class DesktopActionBroker
{
    private readonly ConcurrentQueue<SupervisorDesktopAction> _queue = new();
    private readonly SemaphoreSlim _available = new(0);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FirewallHelperResult>> _pending = new(StringComparer.Ordinal);

    /// <summary>True while an action waits for a desktop session to take it.</summary>
    public bool WaitingForDesktopSession => !_queue.IsEmpty;

    /// <summary>Queues the firewall step for the tray and waits for its result.</summary>
    public async Task<FirewallHelperResult> RunFirewallViaDesktopAsync(PendingNetworkModeChange pending, CancellationToken ct)
    {
        var action = new SupervisorDesktopAction(Guid.NewGuid().ToString("N"), SupervisorDesktopAction.FirewallKind, pending);
        var completion = new TaskCompletionSource<FirewallHelperResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[action.ActionId] = completion;
        _queue.Enqueue(action);
        _available.Release();
        try
        {
            return await completion.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(action.ActionId, out _);
        }
    }

    /// <summary>Waits up to <paramref name="hold"/> for the next action; null when none came.</summary>
    public async Task<SupervisorDesktopAction?> TryTakeNextAsync(TimeSpan hold, CancellationToken ct)
    {
        if (!await _available.WaitAsync(hold, ct).ConfigureAwait(false))
            return null;
        return _queue.TryDequeue(out var action) ? action : null;
    }

    /// <summary>Completes a queued firewall action; false when no action has that id.</summary>
    public bool CompleteFirewall(string actionId, FirewallHelperResult result)
        => _pending.TryGetValue(actionId, out var completion) && completion.TrySetResult(result);
}
