using System.Diagnostics;
namespace NorvaNo.Core;

/// <summary>
/// Kills sibling service processes, either by process name or by the port
/// they listen on.
/// </summary>
public static class ServiceProcessKiller
{
    /// <summary>Canonical process name without the .exe suffix. This is what
    /// <see cref="Process.GetProcessesByName(string)"/> expects.</summary>
    public const string ControlAppProcessName = "NorvaNo.ControlApp";

    /// <summary>Canonical process name for the MCP bridge, without the .exe suffix.</summary>
    public const string McpBridgeProcessName = "NorvaNo.McpBridge";

    /// <summary>Per-process wait for exit after a kill, in milliseconds.</summary>
    private const int PerKillWaitMs = 3000;

    /// <summary>
    /// Kills every running instance of NorvaNo.ControlApp. Returns the count
    /// of instances killed (zero if none were running). Safe to call when
    /// nothing is running — it no-ops cleanly.
    /// </summary>
    public static int KillControlApp(Action<string>? log = null)
    {
        return KillByName(ControlAppProcessName, log);
    }

    /// <summary>
    /// Kills every running NorvaNo.McpBridge instance together with its
    /// process tree. Returns the count of instances killed.
    /// </summary>
    public static int KillMcpBridgeChildren(Action<string>? log = null)
    {
        return KillByName(McpBridgeProcessName, log);
    }

    /// <summary>Default port of the SpaProxy dev server.</summary>
    public const int SpaProxyDevServerPort = 56688;

    /// <summary>
    /// Kill whatever process is listening on <paramref name="port"/>. No-op if the
    /// port is free.
    /// </summary>
    public static int KillSpaProxyDevServer(int port = SpaProxyDevServerPort, Action<string>? log = null)
    {
        int killed = 0;
        // If the lookup returns several PIDs, for example one per address family, each is killed
        // in turn. An empty result returns 0.
        foreach (var pid in TcpPortOwnerLookup.FindListenerPids(port))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                log?.Invoke($"Killing SpaProxy dev server (PID {pid}, port {port})");
                // The whole tree is killed so child processes of the dev server do not keep the
                // port held.
                process.Kill(entireProcessTree: true);
                // The return value is ignored, so a process that is still exiting after 3 s is
                // counted as killed.
                process.WaitForExit(PerKillWaitMs);
                killed++;
            }
            catch (Exception ex)
            {
                // One failing PID, for example one that already exited or had access denied, does
                // not stop the loop over the rest.
                log?.Invoke($"Could not kill SpaProxy dev server PID {pid}: {ex.Message}");
            }
        }
        return killed;
    }

    /// <summary>
    /// Kill every process whose name matches <paramref name="processName"/>,
    /// tolerating processes that exit before we can reach them or refuse the
    /// kill (already dying, different user, etc.). Best-effort with a bounded
    /// wait — if a process hasn't exited within the timeout we move on rather
    /// than block indefinitely on a stuck handle.
    /// </summary>
    private static int KillByName(
        string processName,
        Action<string>? log)
    {
        int killed = 0;
        try
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Each Process from the enumeration is disposed, including the ones whose kill
                // throws.
                using (process)
                {
                    try
                    {
                        log?.Invoke($"Killing {processName} (PID {process.Id})");
                        process.Kill(entireProcessTree: true);
                        // Bounded sync wait.
                        process.WaitForExit(PerKillWaitMs);
                        // Counted once Kill returns, whether or not the process exited within the
                        // wait.
                        killed++;
                    }
                    catch (Exception ex)
                    {
                        // Process may have exited between enumeration and Kill,
                        // or it may be protected. Either way, we keep sweeping
                        // the remaining instances.
                        log?.Invoke($"Failed to kill {processName} PID {process.Id}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // GetProcessesByName itself can fail on locked-down hosts; treat
            // it as "no instances found" rather than an exception since the
            // caller just wants a kill-all-best-effort sweep.
            log?.Invoke($"Error enumerating {processName} processes: {ex.Message}");
        }

        return killed;
    }
}
