/*
 * Runs the OpenClaw CLI as a child process and returns a success flag, the exit code and the
 * combined output. Run first defers to the RunOverride seam, then rejects DockerCompose mode, and
 * then resolves the executable through ResolveOpenClawExe. Next it builds the start info (through
 * cmd.exe for Windows shims and bare names), overlays the extra environment and the managed Node
 * PATH, and waits with a timeout. Failures after argument validation come back as (false, -1,
 * message) instead of exceptions.
 */
using System.Diagnostics;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Runs arbitrary openclaw CLI subcommands (e.g. secrets apply).
/// </summary>
/// <remarks>
/// Process execution goes through <see cref="Run"/>; unit tests can inject <see cref="RunOverride"/>
/// and/or <see cref="ResolveExeOverride"/> so the resolver and the process runner stay independently mockable.
/// </remarks>
public static class OpenClawCli
{
    /// <summary>
    /// When set, this is used even if it returns null, so the real resolver is bypassed entirely.
    /// </summary>
    internal static Func<OpenClawInstallMode, string?>? ResolveExeOverride { get; set; }
    internal static RunHandler? RunOverride { get; set; }

    internal delegate (bool Success, int ExitCode, string Output) RunHandler(
        OpenClawInstallMode mode,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string>? extraEnv,
        int timeoutMs);

    /// <summary>
    /// Resolves an OpenClaw executable using the given install mode. Honors
    /// <see cref="ResolveExeOverride"/> for tests; otherwise delegates to
    /// <see cref="OpenClawBinaryResolver.FindBinary(OpenClawInstallMode)"/>.
    /// </summary>
    public static string? ResolveOpenClawExe(OpenClawInstallMode mode)
    {
        if (ResolveExeOverride is not null)
            return ResolveExeOverride(mode);
        return OpenClawBinaryResolver.FindBinary(mode);
    }

    /// <summary>
    /// Invokes openclaw with the given arguments and optional environment. The
    /// <see cref="RunOverride"/> seam short-circuits process execution for unit tests.
    /// </summary>
    public static (bool Success, int ExitCode, string Output) Run(
        OpenClawInstallMode mode,
        IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string>? extraEnv = null,
        int timeoutMs = 30000)
    {
        // A null args list throws before the override is consulted.
        ArgumentNullException.ThrowIfNull(args);

        if (RunOverride is not null)
            return RunOverride(mode, args, extraEnv, timeoutMs);

        // Docker mode fails immediately without starting any process.
        if (mode == OpenClawInstallMode.DockerCompose)
        {
            return (false, -1, "Docker-mode 'openclaw' invocation is not supported yet. secrets apply requires a host-managed OpenClaw install.");
        }

        var exe = ResolveOpenClawExe(mode);
        if (string.IsNullOrWhiteSpace(exe))
            return (false, -1, "openclaw executable not found.");

        try
        {
            var startInfo = BuildStartInfo(exe, args);
            if (extraEnv is not null)
            {
                // Caller values are applied before ManagedNodeEnvironment.PrependToPath runs, so
                // that call sees them.
                foreach (var pair in extraEnv)
                    startInfo.Environment[pair.Key] = pair.Value;
            }
            Prerequisites.ManagedNodeEnvironment.PrependToPath(startInfo.Environment);

            using var process = Process.Start(startInfo);
            if (process is null)
                return (false, -1, "Failed to start openclaw process.");

            // Both streams are drained asynchronously before waiting, so a full pipe cannot stall
            // the child during WaitForExit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // On timeout the process tree is killed and the timeout value is reported in the
            // message.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return (false, -1, $"openclaw timed out after {timeoutMs}ms and was terminated.");
            }

            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();
            var combined = CombineOutput(stdout, stderr);
            // Success means only that the exit code is 0; the output is returned either way.
            return (process.ExitCode == 0, process.ExitCode, combined);
        }
        catch (Exception ex)
        {
            // Start failures, such as a path that does not exist, surface here as the exception
            // message.
            return (false, -1, ex.Message);
        }
    }

    private static ProcessStartInfo BuildStartInfo(string exe, IReadOnlyList<string> args)
    {
        var isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows);
        ProcessStartInfo startInfo;
        // For example, openclaw.cmd with ["secrets", "apply"] becomes cmd.exe /s /c "openclaw.cmd
        // secrets apply". With /s, cmd strips only the outer quote pair.
        if (isWindows && NeedsShell(exe))
        {
            var joined = BuildQuotedCommandLine(exe, args);
            startInfo = new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/s /c \"" + joined + "\""
            };
        }
        else
        {
            // ArgumentList passes each argument separately, so no manual quoting is needed on this
            // path.
            startInfo = new ProcessStartInfo(exe);
            foreach (var a in args)
                startInfo.ArgumentList.Add(a);
        }
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        return startInfo;
    }

    private static bool NeedsShell(string exe)
    {
        // For example, "openclaw" has no extension and is not rooted, so it returns true.
        // "C:\x\openclaw.exe" returns false, and so does a rooted path without an extension.
        var extension = Path.GetExtension(exe);
        if (extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".bat", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Allow bare command names (e.g. "openclaw") to resolve via PATH through cmd.exe.
        return string.IsNullOrEmpty(extension) && !Path.IsPathRooted(exe);
    }

    private static string BuildQuotedCommandLine(string exe, IReadOnlyList<string> args)
    {
        var sb = new StringBuilder();
        sb.Append(QuoteIfNeeded(exe));
        foreach (var arg in args)
        {
            sb.Append(' ');
            sb.Append(QuoteIfNeeded(arg));
        }
        return sb.ToString();
    }

    private static string QuoteIfNeeded(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";
        // An argument is quoted when it holds whitespace, a quote or a cmd metacharacter; embedded
        // quotes are backslash-escaped. For example, a&b becomes "a&b", and an empty string
        // becomes "".
        if (value.IndexOfAny([' ', '\t', '"', '&', '|', '<', '>', '^', '(', ')']) < 0)
            return value;
        var escaped = value.Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }

    private static string CombineOutput(string? stdout, string? stderr)
    {
        var o = stdout?.Trim() ?? string.Empty;
        var e = stderr?.Trim() ?? string.Empty;
        // Stdout comes first and stderr follows on a new line; an empty side is dropped without
        // adding a separator.
        if (o.Length == 0) return e;
        if (e.Length == 0) return o;
        return o + System.Environment.NewLine + e;
    }
}
