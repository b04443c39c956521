/*
 * Finds the OpenClaw CLI by checking ordered lists of candidate file paths chosen by install mode,
 * and falls back to a `where`/`which` lookup on PATH. FindBinary returns the first candidate that
 * exists on disk, and BuildCommand turns that result into a quoted command string. The npm-global
 * list combines the managed bin dir, fixed per-OS locations and the prefix reported by running
 * `npm prefix -g`. ManagedBinDirProbe and NpmPrefixRunner are shared static seams; when set, they
 * replace the managed-dir lookup and the npm process run for every later call.
 */
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Encapsulates every OpenClaw command resolution path.
/// </summary>
public static class OpenClawBinaryResolver
{
    /// <summary>
    /// When set, its result is used first; a null result still falls through to
    /// ManagedNodeEnvironment.GetManagedBinDir through the `??` in ResolveManagedBinDir.
    /// </summary>
    internal static Func<string?>? ManagedBinDirProbe;
    /// <summary>
    /// Receives the npm executable and the PATH value to run it with, and returns the exit code and
    /// the first stdout line.
    /// </summary>
    internal static Func<string, string, (int Code, string? Stdout)>? NpmPrefixRunner;

    private static string? ResolveManagedBinDir() =>
        ManagedBinDirProbe?.Invoke()
        ?? ManagedNodeEnvironment.GetManagedBinDir();

    /// <summary>
    /// Returns the executable path for OpenClaw based on <paramref name="mode"/>.
    /// Unknown and NpmGlobal check known npm-global bin locations; Unknown and script installs check
    /// script locations; all modes then fall back to plain 'openclaw' on PATH.
    /// </summary>
    public static string? FindBinary(OpenClawInstallMode mode = OpenClawInstallMode.Unknown)
    {
        if (mode is OpenClawInstallMode.Unknown or OpenClawInstallMode.NpmGlobal)
        {
            // The whole candidate list is built before any File.Exists check, so `npm prefix -g`
            // runs even when an earlier candidate already exists. List order sets priority.
            var npmPath = GetNpmGlobalCandidatePaths().FirstOrDefault(File.Exists);
            if (npmPath is not null)
                return npmPath;
        }

        if (mode is OpenClawInstallMode.Unknown or OpenClawInstallMode.Script)
        {
            var scriptPath = GetScriptCandidatePaths().FirstOrDefault(File.Exists);
            if (scriptPath is not null)
                return scriptPath;
        }

        // This fallback returns the bare name rather than a full path, leaving resolution to the
        // OS when the command is launched.
        if (IsCommandAvailable("openclaw"))
            return "openclaw";

        return null;
    }

    /// <summary>
    /// Returns a full command string for OpenClaw, quoted appropriately for the current OS.
    /// </summary>
    public static string BuildCommand(string arguments, OpenClawInstallMode mode = OpenClawInstallMode.Unknown)
    {
        // A command string is always produced; when nothing is found, the bare name is used.
        var exe = FindBinary(mode) ?? "openclaw";
        // The path is wrapped only when it contains a space and is not already quoted. For
        // example, C:\Program Files\nodejs\openclaw.cmd with "status" becomes "C:\Program
        // Files\nodejs\openclaw.cmd" status. The arguments are appended verbatim.
        if (exe.Contains(' ') && !exe.StartsWith('"'))
            exe = $"\"{exe}\"";

        return $"{exe} {arguments}";
    }

    internal static IReadOnlyList<string> GetNpmGlobalCandidatePaths()
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows);
        var exeName = isWindows ? "openclaw.cmd" : "openclaw";

        var candidates = new List<string>();

        // The managed bin dir is added first, so it outranks every system location.
        var managedBinDir = ResolveManagedBinDir();
        if (managedBinDir is not null)
            candidates.Add(Path.Combine(managedBinDir, exeName));

        // Non-Windows: Bootstrap-managed prefix (see ManagedOpenClawNpmEnvironment).
        if (!isWindows)
            candidates.Add(ManagedOpenClawNpmEnvironment.GetCliPath());

        if (isWindows)
        {
            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // GetFolderPath returns an empty string when the folder is unavailable, so empty
            // values are skipped rather than producing a relative path.
            if (!string.IsNullOrEmpty(appData))
                candidates.Add(Path.Combine(appData, "npm", exeName));

            var programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles))
                candidates.Add(Path.Combine(programFiles, "nodejs", exeName));
        }
        else
        {
            candidates.Add("/usr/local/bin/openclaw");
            candidates.Add("/usr/bin/openclaw");
            candidates.Add(Path.Combine(home, ".npm-global", "bin", "openclaw"));
        }

        var npmPrefix = GetNpmGlobalPrefix();
        if (!string.IsNullOrWhiteSpace(npmPrefix))
        {
            // npm places global shims directly in the prefix on Windows and under prefix/bin
            // elsewhere.
            var prefixPath = isWindows
                ? Path.Combine(npmPrefix, "openclaw.cmd")
                : Path.Combine(npmPrefix, "bin", "openclaw");
            candidates.Add(prefixPath);
        }

        return candidates;
    }

    internal static IReadOnlyList<string> GetScriptCandidatePaths()
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows);
        var exeName = isWindows ? "openclaw.exe" : "openclaw";

        // The fixed /opt location is checked before the per-user ~/.local/bin location.
        return
        [
            "/opt/openclaw/openclaw",
            Path.Combine(home, ".local", "bin", exeName)
        ];
    }

    internal static string? GetNpmGlobalPrefix()
    {
        try
        {
            var npmCommand = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows) ? "npm.cmd" : "npm";
            var managedBinDir = ResolveManagedBinDir();
            var npmExe = managedBinDir is not null
                ? Path.Combine(managedBinDir, npmCommand)
                : npmCommand;
            // The managed dir is prepended to the inherited PATH so the npm child finds tools
            // there first.
            var pathValue = managedBinDir is null
                ? System.Environment.GetEnvironmentVariable("PATH")
                : managedBinDir + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");

            var (code, stdout) = NpmPrefixRunner is not null
                ? NpmPrefixRunner(npmExe, pathValue!)
                : DefaultNpmPrefixRunner(npmExe, pathValue!);
            // A nonzero exit or blank output yields null. Any exception, such as npm not being
            // installed, is caught below and also yields null.
            return code == 0 && !string.IsNullOrWhiteSpace(stdout) ? stdout.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private static (int Code, string? Stdout) DefaultNpmPrefixRunner(string npmExe, string pathValue)
    {
        var startInfo = new ProcessStartInfo(npmExe, "prefix -g")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Setting an entry in Environment starts from a copy of the current process environment,
        // so only PATH changes.
        startInfo.Environment["PATH"] = pathValue;
        using var process = Process.Start(startInfo);
        if (process is null)
            return (-1, null);
        // Only the first line of output is read; the read starts before waiting, so the prefix is
        // captured while the exit wait still applies its timeout.
        var stdoutTask = process.StandardOutput.ReadLineAsync();
        // The wait is bounded at 5 seconds. On timeout the whole process tree is killed and the
        // call reports failure with no output.
        if (!process.WaitForExit(5000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return (-1, null);
        }
        return (process.ExitCode, stdoutTask.GetAwaiter().GetResult());
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    internal static bool IsCommandAvailable(string command)
    {
        try
        {
            var startInfo = new ProcessStartInfo(
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows) ? "where" : "which",
                command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            // If the lookup is still running after 3 seconds, reading ExitCode throws, and the
            // catch turns that into false. A null process gives null == 0, which is also false.
            process?.WaitForExit(3000);
            return process?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
