/*
 * Each restart sends one target name ("gateway", "executor", "mcp-bridge" or "all") through the
 * private helper to the supervisor control client. The helper turns the supervisor's status string
 * into a ServiceRestartStatus, and each public method wraps that status and the detail in the
 * outcome type its caller expects. A null answer throws, and an unrecognised status string counts
 * as Failed.
 */
namespace NorvaNo.TrayAgent;

using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Core;
using NorvaNo.Core.SupervisorControl;

/// <summary>
/// The tray's restarts: each one is asked of the supervisor, which owns the processes, over its
/// signed control channel (<c>POST /supervisor/restart</c>).
/// </summary>
internal sealed class SupervisorRestartController(SupervisorControlClient control) : IServiceRestartController
{
    public async Task<GatewayRestartOutcome> RestartGatewayAsync(CancellationToken ct = default)
    {
        var (status, detail) = await RestartAsync("gateway", ct).ConfigureAwait(false);
        return new GatewayRestartOutcome { Status = status, Detail = detail };
    }

    public async Task<ServiceRestartOutcome> RestartExecutorAsync(CancellationToken ct = default)
    {
        var (status, detail) = await RestartAsync("executor", ct).ConfigureAwait(false);
        return new ServiceRestartOutcome { Status = status, Detail = detail };
    }

    /// <summary>The supervisor answers "Stopped N MCP bridge process(es)…"; N is the count.</summary>
    public int RestartMcpBridge()
    {
        // GetResult blocks the calling thread until the supervisor answers, and it rethrows a
        // failure without wrapping it in an AggregateException.
        var (status, detail) = RestartAsync("mcp-bridge", CancellationToken.None).GetAwaiter().GetResult();
        // Returning -1 keeps an in-progress restart apart from any stopped count, which is zero or
        // more.
        if (status == ServiceRestartStatus.SkippedAlreadyInProgress)
            return -1;
        if (status == ServiceRestartStatus.Failed)
            throw new InvalidOperationException(detail);
        // Takes the second space-separated word, so "Stopped 3 MCP bridge process(es)" gives 3. A
        // null detail or a non-numeric second word gives 0.
        return int.TryParse(detail?.Split(' ')[1], out var stopped) ? stopped : 0;
    }

    /// <summary>The supervisor's answer to "all" carries the gateway's outcome only.</summary>
    public async Task<RestartAllOutcome> RestartAllAsync(CancellationToken ct = default)
    {
        var (status, detail) = await RestartAsync("all", ct).ConfigureAwait(false);
        return new RestartAllOutcome
        {
            Gateway = new GatewayRestartOutcome { Status = status, Detail = detail },
            SkippedAlreadyInProgress = status == ServiceRestartStatus.SkippedAlreadyInProgress,
        };
    }

    private async Task<(ServiceRestartStatus Status, string? Detail)> RestartAsync(string target, CancellationToken ct)
    {
        var result = await control.RestartAsync(target, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("the supervisor did not answer.");
        // Detail passes through unchanged even when the status falls back to Failed.
        return (Enum.TryParse<ServiceRestartStatus>(result.Status, out var status) ? status : ServiceRestartStatus.Failed, result.Detail);
    }
}
