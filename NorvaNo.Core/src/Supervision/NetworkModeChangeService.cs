/*
 * Polls config/network-mode.json every 5 seconds. When the record read differs from the last
 * applied one, it runs the injected firewall step, restarts the Gateway through the restart
 * controller, writes a result file and reports status strings. _applied starts as the file read at
 * construction and is replaced by a fresh read after each applied change, so the loop compares
 * against what the Gateway was last restarted with. No polling happens until Start is called;
 * Dispose stops the loop.
 */
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.Supervision;

/// <summary>
/// Applies a change of <c>config/network-mode.json</c>: the firewall step for the new mode, then a
/// Gateway restart so it listens as the file says, and a result record for Settings. A Server
/// Mode change whose firewall step does not allow it falls back to Local-only, as setup does.
/// </summary>
public sealed class NetworkModeChangeService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly string _dataRoot;
    private readonly IServiceRestartController _restarts;
    private readonly Action<string> _onStatus;
    private readonly Func<PendingNetworkModeChange, CancellationToken, Task<FirewallHelperResult>> _applyFirewall;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// After construction this is read and replaced only on the polling task.
    /// </summary>
    private NetworkModeRecord _applied;
    private Task? _loop;

    public NetworkModeChangeService(
        string dataRoot,
        string adminKey,
        IServiceRestartController restarts,
        Action<string> onStatus,
        Func<PendingNetworkModeChange, CancellationToken, Task<FirewallHelperResult>> applyFirewall,
        int consoleHttpPort,
        ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        _dataRoot = dataRoot;
        _restarts = restarts;
        _onStatus = onStatus;
        _applyFirewall = applyFirewall;
        _logger = logger;
        // The Gateway now running was started with the mode on disk.
        _applied = NetworkModeFile.Read(dataRoot);
    }

    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    /// <summary>
    /// Server mode adds the firewall rule for the public port, and any other mode removes the rule
    /// for that port; its delegate shape matches the applyFirewall parameter.
    /// </summary>
    public static Task<FirewallHelperResult> ApplyFirewallForPendingChangeAsync(PendingNetworkModeChange pending, CancellationToken ct)
        => pending.Mode == GatewayNetworkMode.Server
            ? ServerModeFirewall.AddRuleAsync(pending.PublicPort, ct)
            : ServerModeFirewall.RemoveRuleAsync(pending.PublicPort, ct);

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Interval, ct).ConfigureAwait(false);
                var wanted = NetworkModeFile.Read(_dataRoot);
                // Compared by record equality, so an unchanged file costs only one read per
                // interval.
                if (wanted == _applied)
                    continue;
                // Each detected difference gets a new change id, which the result file carries
                // back for Settings.
                await ApplyAsync(new PendingNetworkModeChange(Guid.NewGuid().ToString("N"), wanted.Mode, wanted.PublicPort, DateTimeOffset.UtcNow), ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Network mode change failed");
            }
        }
    }

    private async Task ApplyAsync(PendingNetworkModeChange pending, CancellationToken ct)
    {
        _onStatus($"Applying network mode {pending.Mode}...");
        var firewall = await _applyFirewall(pending, ct).ConfigureAwait(false);
        var mode = pending.Mode;
        // Falls back when Server Mode is wanted but the firewall result does not allow it. The
        // file is rewritten as Local-only with the default local port, so the Gateway restarted
        // next listens locally.
        if (mode == GatewayNetworkMode.Server && !firewall.AllowsServerMode)
        {
            mode = GatewayNetworkMode.LocalOnly;
            NetworkModeFile.Write(_dataRoot, mode, NetworkModeFile.DefaultLocalPort);
        }

        // The Gateway is restarted whatever the firewall outcome was, and its restart status is
        // only recorded, not checked.
        var restart = await _restarts.RestartGatewayAsync(ct).ConfigureAwait(false);
        // Re-reads the file instead of keeping the pending values, so that after a fallback
        // rewrite the next poll sees no difference and does not apply the change again.
        _applied = NetworkModeFile.Read(_dataRoot);
        var message = mode == pending.Mode
            ? $"Network mode {mode} applied."
            : "The firewall step did not allow Server Mode; the Gateway stays Local-only.";
        // The result keeps the requested public port even when the fallback wrote the default
        // local port, alongside the firewall and restart statuses as text.
        NetworkModeChangeFiles.WriteResult(_dataRoot, new NetworkModeApplyResult(
            pending.ChangeId, mode, pending.PublicPort, firewall.Status.ToString(), firewall.Detail,
            restart.Status.ToString(), message, DateTimeOffset.UtcNow));
        _onStatus(message);
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits up to 5 seconds for the loop to end, swallowing an AggregateException, before
        // disposing the token source.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
