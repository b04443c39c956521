namespace NorvaNo.Core;

using NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Shutdown stops every installed agent's runtime: OpenClaw and Hermes, each through a
/// caller-supplied callback.
/// </summary>
public static class AgentShutdownRouter
{
    public static void StopInstalledAgentRuntimes(
        IReadOnlyList<string> installedAgents,
        Action stopOpenClaw,
        Action stopHermes)
    {
        ArgumentNullException.ThrowIfNull(installedAgents);
        ArgumentNullException.ThrowIfNull(stopOpenClaw);
        ArgumentNullException.ThrowIfNull(stopHermes);

        var stopOpenClawGateway = false;
        var stopHermesGateway = false;
        // Every non-Hermes id, including unknown ones, counts as OpenClaw. Each callback runs at
        // most once however many ids map to it.
        foreach (var id in installedAgents)
        {
            if (ActiveAgentStore.IsHermes(id))
                stopHermesGateway = true;
            else
                stopOpenClawGateway = true;
        }

        // OpenClaw is always stopped before Hermes; an exception from stopOpenClaw skips
        // stopHermes.
        if (stopOpenClawGateway)
            stopOpenClaw();
        if (stopHermesGateway)
            stopHermes();
    }

    /// <summary>
    /// Removes the OpenClaw config once if any installed agent is not Hermes.
    /// </summary>
    public static void RemoveAgentConfigIfOpenClawInstalled(
        IReadOnlyList<string> installedAgents,
        Action removeOpenClawConfig)
    {
        ArgumentNullException.ThrowIfNull(installedAgents);
        ArgumentNullException.ThrowIfNull(removeOpenClawConfig);

        // An empty list or one holding only Hermes ids never calls the callback.
        foreach (var id in installedAgents)
        {
            if (!ActiveAgentStore.IsHermes(id))
            {
                removeOpenClawConfig();
                return;
            }
        }
    }
}
