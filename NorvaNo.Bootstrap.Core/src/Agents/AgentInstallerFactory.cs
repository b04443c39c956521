/*
 * Maps an agent id to its installer after normalizing it, so case and surrounding spaces are
 * ignored and a blank id selects the openclaw installer; any unmatched id throws
 * ArgumentOutOfRangeException.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>The installer for an agent id ("openclaw", "hermes").</summary>
public static class AgentInstallerFactory
{
    public static IAgentInstaller Create(string agentId, OpenClawSetupService openClawService)
    {
        ArgumentNullException.ThrowIfNull(openClawService);
        return ActiveAgentStore.Normalize(agentId) switch
        {
            OpenClawAgentInstaller.Id => new OpenClawAgentInstaller(openClawService),
            HermesAgentInstaller.Id => new HermesAgentInstaller(),
            var other => throw new ArgumentOutOfRangeException(nameof(agentId), other, "Unsupported agent id."),
        };
    }
}
