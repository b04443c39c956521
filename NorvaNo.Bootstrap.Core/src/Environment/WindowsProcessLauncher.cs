/*
 * Builds a cmd.exe command line that appends a command's output and errors to a log file. It
 * starts that command hidden, with the caller's environment variables added, and returns its
 * process id without waiting for it.
 */
using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Starts a long-running command on Windows without a console window, its output appended to a
/// log file (<c>cmd.exe /d /s /c "&lt;command&gt; &gt;&gt; "&lt;log&gt;" 2&gt;&amp;1"</c>).
/// </summary>
public static class WindowsProcessLauncher
{
    public sealed record LaunchSpec(
        string FileName,
        string Arguments,
        string? WorkingDirectory,
        IReadOnlyDictionary<string, string> Environment);

    public static LaunchSpec BuildSpec(
        string command,
        string logFilePath,
        IReadOnlyDictionary<string, string> environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);
        // With /s, cmd strips the outer quote pair and runs the rest as written, which keeps the
        // log path's own quotes. So node app.js with C:\logs\gw.log becomes /d /s /c "node app.js
        // >> "C:\logs\gw.log" 2>&1", run in C:\logs.
        return new LaunchSpec(
            "cmd.exe",
            $"/d /s /c \"{command} >> \"{logFilePath}\" 2>&1\"",
            Path.GetDirectoryName(logFilePath),
            environment);
    }

    /// <summary>Starts the command detached; false when it could not be started.</summary>
    public static bool TryStartDetached(
        string command,
        string logFilePath,
        IReadOnlyDictionary<string, string> environment,
        out int pid)
    {
        pid = 0;
        var spec = BuildSpec(command, logFilePath, environment);
        // Creating the log folder first lets the >> redirect open the file and gives the process a
        // working directory that exists.
        if (!string.IsNullOrEmpty(spec.WorkingDirectory))
            Directory.CreateDirectory(spec.WorkingDirectory);

        var psi = new ProcessStartInfo
        {
            FileName = spec.FileName,
            Arguments = spec.Arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = spec.WorkingDirectory ?? string.Empty,
        };
        foreach (var kvp in spec.Environment)
            psi.Environment[kvp.Key] = kvp.Value;
        // Runs after the caller's entries are copied, so it acts on the merged environment.
        Prerequisites.ManagedNodeEnvironment.PrependToPath(psi.Environment);

        try
        {
            var process = Process.Start(psi);
            if (process is null)
                return false;
            // The id is that of the cmd.exe wrapper, not of the command it runs.
            pid = process.Id;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A start failure of either kind leaves pid at 0.
            return false;
        }
    }
}
