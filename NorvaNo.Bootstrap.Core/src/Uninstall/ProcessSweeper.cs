using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Kills running NorvaNo processes outside the calling process (and an explicit exclusion
/// list) before the config root is hard-deleted. Without this, a GUI or another elevated
/// instance holding file handles leaves a half-removed install.
/// </summary>
public static class ProcessSweeper
{
    /// <summary>
    /// Best-effort: enumerates processes whose name starts with "NorvaNo" (case-insensitive),
    /// skips any whose PID is this process or whose name matches an entry in
    /// <paramref name="excludeProcessNames"/>, and kills the rest. Per-process failures are
    /// logged and swallowed so one stubborn process cannot abort the sweep.
    /// </summary>
    public static void KillNorvaNoProcesses(Action<string>? log, params string[] excludeProcessNames)
    {
        // The caller's own process is always skipped, even when its name starts with "NorvaNo".
        int selfPid = System.Environment.ProcessId;
        var exclude = new HashSet<string>(excludeProcessNames, StringComparer.OrdinalIgnoreCase);

        Process[] snapshot;
        try
        {
            // A snapshot: processes started after this call are not seen.
            snapshot = Process.GetProcesses();
        }
        catch (Exception ex)
        {
            log?.Invoke($"Could not enumerate processes: {ex.Message}");
            return;
        }

        foreach (var process in snapshot)
        {
            try
            {
                if (process.Id == selfPid)
                {
                    continue;
                }

                string name;
                try
                {
                    name = process.ProcessName;
                }
                catch
                {
                    // Process has already exited or access was denied reading its name.
                    continue;
                }

                // Prefix match, so any process whose name begins with "NorvaNo" in any case is a
                // target unless excluded by exact name.
                if (!name.StartsWith("NorvaNo", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (exclude.Contains(name))
                {
                    continue;
                }

                log?.Invoke($"Killing {name} (PID {process.Id})");
                // Children are killed too, so helpers holding handles under the config root go
                // with their parent.
                process.Kill(entireProcessTree: true);
                // Waits at most three seconds; a process still exiting after that is left and the
                // sweep moves on.
                process.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Failed to kill PID {process.Id}: {ex.Message}");
            }
            finally
            {
                // Every snapshot entry is disposed, including skipped ones.
                process.Dispose();
            }
        }
    }
}
