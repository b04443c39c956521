namespace NorvaNo.GatewayServer.Chat;

/// <summary>Starts a session's agent runtime on first chat traffic.</summary>
public interface IAgentRuntimeGate
{
    /// <summary>
    /// Makes sure the runtime of <paramref name="agentId"/> (the active agent when null) answers;
    /// false with the reason when it cannot be started.
    /// </summary>
    Task<(bool Ready, string? Error)> EnsureRunningAsync(string? agentId, CancellationToken cancellationToken);
}
