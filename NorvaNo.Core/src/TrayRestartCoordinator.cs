/*
 * Every public restart method runs its work through RunGuardedAsync. That method lets only one
 * restart run at a time and turns a concurrent request into an immediate status message instead of
 * waiting. Each restart posts a starting message, awaits the controller and maps its outcome to
 * text. It posts that text and then fires the relaunch callback when the outcome asks for it.
 * Exceptions become status messages, so the returned tasks complete without faulting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.Core;

/// <summary>
/// Orchestrates tray-initiated service restarts with a single-flight guard, a status sink for feedback,
/// and a control-app relaunch callback fired when a restart outcome asks for it.
/// </summary>
public sealed class TrayRestartCoordinator
{
    private readonly IServiceRestartController _controller;
    private readonly Action<string> _onStatus;
    private readonly Action _relaunchControlApp;
    /// <summary>
    /// 0 means idle and 1 means a restart is running. It changes only through Interlocked and
    /// Volatile calls.
    /// </summary>
    private int _busy;

    public TrayRestartCoordinator(
        IServiceRestartController controller,
        Action<string> onStatus,
        Action relaunchControlApp)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _onStatus = onStatus ?? throw new ArgumentNullException(nameof(onStatus));
        _relaunchControlApp = relaunchControlApp ?? throw new ArgumentNullException(nameof(relaunchControlApp));
    }

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public Task RestartGatewayAsync(CancellationToken ct = default)
        => RunGuardedAsync(async () =>
        {
            _onStatus("Restarting Gateway…");
            var outcome = await _controller.RestartGatewayAsync(ct).ConfigureAwait(false);
            _onStatus(DescribeGateway(outcome));
            if (outcome.ShouldRelaunchControlApp)
            {
                _relaunchControlApp();
            }
        });

    public Task RestartExecutorAsync(CancellationToken ct = default)
        => RunGuardedAsync(async () =>
        {
            _onStatus("Restarting Executor…");
            var outcome = await _controller.RestartExecutorAsync(ct).ConfigureAwait(false);
            _onStatus(DescribeExecutor(outcome));
            if (outcome.ShouldRelaunchControlApp)
            {
                _relaunchControlApp();
            }
        });

    public Task RestartMcpBridgeAsync()
        => RunGuardedAsync(() =>
        {
            // A negative count from the controller is reported with the in-progress text. Any
            // other value is shown as the number of bridge processes stopped. The work is
            // synchronous, so a completed task is returned.
            var killed = _controller.RestartMcpBridge();
            _onStatus(killed < 0
                ? "A restart is already in progress."
                : $"MCP bridge stopped ({killed}); the agent will respawn it on the next tool call.");
            return Task.CompletedTask;
        });

    public Task RestartAllAsync(CancellationToken ct = default)
        => RunGuardedAsync(async () =>
        {
            _onStatus("Restarting all NorvaNo services…");
            var outcome = await _controller.RestartAllAsync(ct).ConfigureAwait(false);
            _onStatus(DescribeAll(outcome));
            // Only the gateway's outcome can trigger a relaunch; a null gateway outcome does not.
            if (outcome.Gateway?.ShouldRelaunchControlApp == true)
            {
                _relaunchControlApp();
            }
        });

    private async Task RunGuardedAsync(Func<Task> action)
    {
        // Atomically sets the flag to 1 only if it was 0. If two clicks arrive together, the first
        // runs and the second gets the in-progress message and returns.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            _onStatus("A restart is already in progress.");
            return;
        }

        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cancellation is also an Exception here, so it too is reported as a failure status
            // rather than thrown.
            _onStatus("Restart failed: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so a failed or cancelled restart never blocks later ones.
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>
    /// Any status other than the three listed maps to the in-progress message.
    /// </summary>
    private static string DescribeGateway(GatewayRestartOutcome outcome) => outcome.Status switch
    {
        ServiceRestartStatus.RestartedHealthy => "Gateway restarted.",
        ServiceRestartStatus.RestartedUnhealthy => "Gateway restarted but is not healthy yet.",
        ServiceRestartStatus.Failed => "Gateway restart failed: " + (outcome.Detail ?? "unknown error"),
        _ => "A restart is already in progress."
    };

    private static string DescribeExecutor(ServiceRestartOutcome outcome) => outcome.Status switch
    {
        ServiceRestartStatus.RestartedHealthy => "Executor restarted.",
        ServiceRestartStatus.RestartedUnhealthy => "Executor restarted but is not healthy yet.",
        ServiceRestartStatus.Failed => "Executor restart failed: " + (outcome.Detail ?? "unknown error"),
        _ => "A restart is already in progress."
    };

    private static string DescribeAll(RestartAllOutcome outcome)
    {
        if (outcome.SkippedAlreadyInProgress)
        {
            return "A restart is already in progress.";
        }

        // Warnings appear if any agent failed, or if the gateway or executor is missing or not
        // RestartedHealthy. For example, a gateway that is RestartedUnhealthy with everything else
        // healthy produces the warnings message.
        var agentFailures = outcome.Agents.Count(a => !a.Success);
        var gatewayOk = outcome.Gateway?.Status == ServiceRestartStatus.RestartedHealthy;
        var executorOk = outcome.Executor?.Status == ServiceRestartStatus.RestartedHealthy;
        if (agentFailures > 0 || !gatewayOk || !executorOk)
        {
            return "NorvaNo services restarted with warnings - check the dashboard.";
        }

        return "All NorvaNo services restarted.";
    }
}
