namespace NorvaNo.Core;

/// <summary>
/// Ordered teardown for the manual "Shut down NorvaNo" button only.
/// Agents stop first, then the MCP bridge, then the core services, then the
/// dashboard. Dev mode also kills the SPA proxy dev server.
/// </summary>
public static class ServiceTeardown
{
    /// <summary>
    /// Every callback except onStatus must be non-null even when unused, so killSpaProxyDevServer
    /// is checked outside dev mode too.
    /// </summary>
    public static void Run(
        bool devMode,
        Action<string>? onStatus,
        Action stopAgents,
        Action killMcpBridge,
        Action stopCoreServices,
        Action killControlApp,
        Action killSpaProxyDevServer)
    {
        ArgumentNullException.ThrowIfNull(stopAgents);
        ArgumentNullException.ThrowIfNull(killMcpBridge);
        ArgumentNullException.ThrowIfNull(stopCoreServices);
        ArgumentNullException.ThrowIfNull(killControlApp);
        ArgumentNullException.ThrowIfNull(killSpaProxyDevServer);

        // Steps run strictly in this order and each runs even if an earlier one threw.
        Step(onStatus, "Stopping agents…", stopAgents);
        Step(onStatus, "Stopping MCP bridge…", killMcpBridge);
        Step(onStatus, "Stopping core services…", stopCoreServices);
        Step(onStatus, "Closing dashboard…", killControlApp);

        if (devMode)
        {
            Step(onStatus, "Stopping dev client…", killSpaProxyDevServer);
        }
    }

    private static void Step(Action<string>? onStatus, string message, Action action)
    {
        // The status is reported before the action, so it shows even when that step fails.
        onStatus?.Invoke(message);
        try
        {
            action();
        }
        catch
        {
            // Best-effort — one failing kill shouldn't skip the rest.
        }
    }
}
