using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Real process operations for <see cref="OllamaSupervisor"/>. On Unix the server is started
/// through <c>/bin/sh</c> with its output redirected to the log file and then <c>exec</c>'d, so it
/// owns no pipe to this process and outlives it; the PID is the server's own.
/// </summary>
internal sealed partial class DefaultOllamaProcessRunner : IOllamaProcessRunner
{
    private const int SigTerm = 15;

    public Task<(bool Started, int? Pid)> StartDetachedAsync(
        string command, string logFilePath, IReadOnlyDictionary<string, string> environment, CancellationToken ct)
    {
        var argv = SplitCommand(command);
        if (argv.Count == 0)
        {
            return Task.FromResult<(bool, int?)>((false, null));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)!);
        var psi = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
        if (OperatingSystem.IsWindows())
        {
            psi.FileName = argv[0];
            foreach (var arg in argv.Skip(1)) psi.ArgumentList.Add(arg);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
        }
        else
        {
            // The log path and argv are positional parameters, never part of the script text.
            psi.FileName = "/bin/sh";
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add("log=\"$1\"; shift; exec \"$@\" >>\"$log\" 2>&1 </dev/null");
            psi.ArgumentList.Add("sh");
            psi.ArgumentList.Add(logFilePath);
            foreach (var arg in argv) psi.ArgumentList.Add(arg);
        }

        foreach (var (key, value) in environment)
        {
            psi.Environment[key] = value;
        }

        try
        {
            var process = Process.Start(psi);
            if (process is null)
            {
                return Task.FromResult<(bool, int?)>((false, null));
            }

            if (OperatingSystem.IsWindows())
            {
                var log = new StreamWriter(logFilePath, append: true) { AutoFlush = true };
                process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (log) log.WriteLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (log) log.WriteLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return Task.FromResult<(bool, int?)>((true, process.Id));
            }

            // The server writes straight to the log file, so nothing here needs the handle.
            using (process)
            {
                return Task.FromResult<(bool, int?)>((true, process.Id));
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return Task.FromResult<(bool, int?)>((false, null));
        }
    }

    public async Task<bool> TryGracefulStopAsync(int pid, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            // taskkill without /F asks the process to close.
            var psi = new ProcessStartInfo("taskkill", ["/PID", pid.ToString()]) { UseShellExecute = false, CreateNoWindow = true };
            using var taskkill = Process.Start(psi);
            if (taskkill is null) return false;
            await taskkill.WaitForExitAsync(ct).ConfigureAwait(false);
            return taskkill.ExitCode == 0;
        }

        return Kill(pid, SigTerm) == 0;
    }

    public bool TryKillProcessTree(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    // Splits "binary args" into argv: a double-quoted token may hold spaces.
    internal static List<string> SplitCommand(string command)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        var hasToken = false;
        foreach (var c in command)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                hasToken = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasToken) result.Add(current.ToString());
                current.Clear();
                hasToken = false;
            }
            else
            {
                current.Append(c);
                hasToken = true;
            }
        }

        if (hasToken) result.Add(current.ToString());
        return result;
    }

    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int pid, int signal);
}
