using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Starts the session's agent runtime (OpenClaw gateway or Hermes gateway) through its NorvaNo.Bootstrap.Core
/// supervisor when it does not answer its health check yet.
/// </summary>
public sealed class AgentRuntimeGate(IOptions<GatewayOptions> options) : IAgentRuntimeGate
{
    public async Task<(bool Ready, string? Error)> EnsureRunningAsync(string? agentId, CancellationToken cancellationToken)
    {
        IAgentRuntimeSupervisor supervisor = AgentSelector.IsHermes(agentId, options.Value.ActiveAgent)
            ? new HermesRuntimeSupervisor(options.Value.DataDirectory)
            : new OpenClawRuntimeSupervisor();
        if (await supervisor.IsRunningAsync(cancellationToken).ConfigureAwait(false))
        {
            return (true, null);
        }

        var (started, error) = await supervisor.StartAsync(null, cancellationToken).ConfigureAwait(false);
        return (started, started ? null : error);
    }
}
