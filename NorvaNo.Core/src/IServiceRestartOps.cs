/*
 * These are the OS-level pieces a core restart is assembled from. They cover killing helper
 * processes, stopping and starting the Gateway and Executor with health waits, rotating or
 * releasing the channel generation, and restarting installed agents. DevMode is exposed so callers
 * can branch on it.
 */
namespace NorvaNo.Core;

/// <summary>The OS-level operations a core restart is made of.</summary>
internal interface IServiceRestartOps
{
    bool DevMode { get; }

    int KillControlApp();

    int KillSpaProxyDevServer();

    int KillMcpBridgeChildren();

    bool StopGateway();

    bool StopExecutor();

    void RotateChannelGeneration();

    void ReleaseChannelGeneration();

    bool TryStartGateway();

    Task<bool> WaitGatewayHealthyAsync(CancellationToken ct);

    bool TryStartExecutor();

    Task<bool> WaitExecutorHealthyAsync(CancellationToken ct);

    IReadOnlyList<string> InstalledAgents();

    Task<AgentRestartResult> RestartAgentAsync(string agentId, CancellationToken ct);
}
