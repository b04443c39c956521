/*
 * Presents OpenClaw under the shared runtime-supervisor contract with agent id "openclaw",
 * forwarding running, health, stop and restart calls to OpenClawProcessManager with an unknown
 * install mode.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Uniform lifecycle adapter over the existing OpenClaw runtime. Delegates to
/// <see cref="OpenClawProcessManager" /> so OpenClaw behaviour is unchanged.
/// </summary>
public sealed class OpenClawRuntimeSupervisor : IAgentRuntimeSupervisor
{
    /// <inheritdoc />
    public string AgentId => "openclaw";

    /// <inheritdoc />
    public Task<bool> IsRunningAsync(CancellationToken ct)
        => OpenClawProcessManager.IsRunningAsync(ct);

    /// <inheritdoc />
    public Task<bool> WaitForHealthyAsync(TimeSpan? timeout, CancellationToken ct)
        => OpenClawProcessManager.WaitForHealthyAsync(timeout, ct);

    /// <inheritdoc />
    public async Task<(bool Success, string? Error)> StartAsync(Action<string>? onOutput, CancellationToken ct)
    {
        // Start is two steps: launch the process, then poll health for the default startup
        // timeout; a launch failure returns before any health wait, and a process that launches
        // but never reports healthy is still a failure.
        var start = OpenClawProcessManager.TryStartDetailed(OpenClawInstallMode.Unknown, null, null);
        if (!start.Started)
        {
            // Describe() supplies the launch details for the error text.
            return (false, $"Failed to start OpenClaw process: {start.Describe()}");
        }

        var healthy = await OpenClawProcessManager.WaitForHealthyAsync(AgentRuntimeHealthDefaults.StartupTimeout, ct).ConfigureAwait(false);
        return healthy
            ? (true, null)
            : (false, "OpenClaw started but did not become healthy within timeout.");
    }

    /// <inheritdoc />
    public Task StopAsync(Action<string>? onOutput, CancellationToken ct)
        => OpenClawProcessManager.StopAsync(OpenClawInstallMode.Unknown, onOutput, ct);

    /// <inheritdoc />
    public Task<(bool Success, string? Error)> RestartAsync(Action<string>? onOutput, CancellationToken ct)
        => OpenClawProcessManager.RestartAsync(OpenClawInstallMode.Unknown, onOutput, ct);
}
