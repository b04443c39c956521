/*
 * Launches the Hermes gateway as a background process logging to a file, runs the launcher's
 * gateway stop command, and kills a process tree by PID. StartDetachedAsync creates the log
 * directory, then takes a Windows path built from WindowsProcessLauncher.BuildSpec or a Unix path
 * that backgrounds the command under bash and reads back its PID. Launch failures come back as
 * (false, null) rather than exceptions, and a started process whose PID cannot be read comes back
 * as (true, null).
 */
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Default runner that starts, stops, and terminates the Hermes gateway as an external child
/// process owned by the launcher.
/// </summary>
internal sealed class DefaultHermesRuntimeRunner : IHermesRuntimeRunner
{
    /// <summary>
    /// Environment variable that hands the log path to bash, so the path is never spliced into the
    /// shell text; the quoted expansion keeps a path with spaces as one word.
    /// </summary>
    private const string LogFileVariable = "LAUNCHER_GATEWAY_LOG_FILE";

    public Task<(bool Started, int? Pid)> StartDetachedAsync(string command, string logFilePath, IReadOnlyDictionary<string, string> environment, CancellationToken ct)
    {
        // Created first because the Unix redirection appends to this file and fails if its
        // directory is missing; a bare file name has no directory and is skipped.
        var logFileDirectory = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrWhiteSpace(logFileDirectory))
        {
            Directory.CreateDirectory(logFileDirectory);
        }

        return OperatingSystem.IsWindows()
            ? Task.FromResult(StartDetachedWindows(command, logFilePath, environment))
            : Task.FromResult(StartDetachedUnix(command, logFilePath, environment));
    }

    private static (bool Started, int? Pid) StartDetachedWindows(string command, string logFilePath, IReadOnlyDictionary<string, string> environment)
    {
        var spec = WindowsProcessLauncher.BuildSpec(command, logFilePath, environment);

        var psi = new ProcessStartInfo
        {
            FileName = spec.FileName,
            Arguments = spec.Arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            RedirectStandardInput = false
        };
        if (!string.IsNullOrEmpty(spec.WorkingDirectory))
        {
            psi.WorkingDirectory = spec.WorkingDirectory;
        }
        foreach (var kvp in spec.Environment)
        {
            psi.Environment[kvp.Key] = kvp.Value;
        }

        try
        {
            var proc = Process.Start(psi);
            return proc is null ? (false, null) : (true, proc.Id);
        }
        catch
        {
            return (false, null);
        }
    }

    private static (bool Started, int? Pid) StartDetachedUnix(string command, string logFilePath, IReadOnlyDictionary<string, string> environment)
    {
        // The command runs in the background under /bin/bash with stdout/stderr appended to the
        // log file, echoing the background job's PID.
        var bashCommand = $"nohup {command} >> \"${LogFileVariable}\" 2>&1 & echo $!";

        var psi = new ProcessStartInfo("/bin/bash")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(bashCommand);
        foreach (var kvp in environment)
        {
            psi.Environment[kvp.Key] = kvp.Value;
        }
        // Set after the caller's entries, so it replaces any same-named key they passed.
        psi.Environment[LogFileVariable] = logFilePath;

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return (false, null);
            }
            // The first stdout line is what echo $! printed, the background job's PID: "12345"
            // yields (true, 12345), while an empty or non-numeric line still counts as started but
            // with no PID.
            var line = proc.StandardOutput.ReadLine();
            // Bash exits right after echo because the job is backgrounded; the wait is capped at
            // 3000 ms and its result is not checked.
            proc.WaitForExit(3000);
            return int.TryParse(line?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid)
                ? (true, pid)
                : (true, null);
        }
        catch
        {
            return (false, null);
        }
    }

    public async Task<(int ExitCode, string Output)> RunStopAsync(string hermesLauncher, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(hermesLauncher)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("gateway");
        psi.ArgumentList.Add("stop");

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return (-1, "Failed to start 'hermes gateway stop'.");
            }
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            var stderr = await proc.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            // Stdout is preferred; stderr is returned only when stdout is empty or whitespace.
            var output = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
            return (proc.ExitCode, output);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates; a cancellation from any other
            // source falls to the handler below and becomes exit code -1.
            throw;
        }
        catch (Exception ex)
        {
            // Any failure to run the stop command is reported as a failed exit rather than
            // leaking the raw exception.
            return (-1, ex.Message);
        }
    }

    public bool TryKillProcessTree(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            // Waits at most 3000 ms and returns true whether or not the exit was seen; false comes
            // only when lookup or kill throws, such as for a PID with no running process.
            process.WaitForExit(3000);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
