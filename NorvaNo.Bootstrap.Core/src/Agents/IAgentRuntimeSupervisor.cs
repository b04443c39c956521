namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>Start, stop and health of one agent runtime (OpenClaw gateway, Hermes gateway).</summary>
public interface IAgentRuntimeSupervisor
{
    /// <summary>The agent id ("openclaw", "hermes").</summary>
    string AgentId { get; }

    /// <summary>True when the runtime answers its health check now.</summary>
    Task<bool> IsRunningAsync(CancellationToken ct);

    /// <summary>Polls the health check until it answers or the timeout passes.</summary>
    Task<bool> WaitForHealthyAsync(TimeSpan? timeout, CancellationToken ct);

    /// <summary>Starts the runtime and waits for it to become healthy.</summary>
    Task<(bool Success, string? Error)> StartAsync(Action<string>? onOutput, CancellationToken ct);

    /// <summary>Stops the runtime.</summary>
    Task StopAsync(Action<string>? onOutput, CancellationToken ct);

    /// <summary>Stops, then starts the runtime.</summary>
    Task<(bool Success, string? Error)> RestartAsync(Action<string>? onOutput, CancellationToken ct);
}
