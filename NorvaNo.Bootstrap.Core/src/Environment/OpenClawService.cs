using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Shared OpenClaw host helpers: the NorvaNo data folder, shell command runs, PATH refresh and
/// the known top-level keys of openclaw.json.
/// </summary>
public static class OpenClawService
{
    private static readonly TimeSpan DefaultCommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Top-level sections of openclaw.json that a rewrite carries over from the existing file.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownConfigTopLevelKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "meta", "env", "wizard", "diagnostics", "logging", "update", "browser", "ui", "auth",
        "models", "nodeHost", "agents", "tools", "bindings", "broadcast", "audio", "media",
        "messages", "commands", "approvals", "session", "cron", "hooks", "web", "channels",
        "discovery", "canvasHost", "talk", "gateway", "memory", "skills", "plugins", "mcp",
        "secrets", "acp",
    };

    /// <summary>
    /// NORVANO_DATA_DIR made absolute when set, else .norvano under the user profile (the rule
    /// of NorvaNo.Logging, the ControlApp and BootstrapOptions).
    /// </summary>
    public static string GetNorvaNoDataDirectory()
    {
        var envOverride = System.Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");
        return !string.IsNullOrWhiteSpace(envOverride)
            ? Path.GetFullPath(envOverride)
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".norvano");
    }

    /// <summary>The NorvaNo gateway URL on this machine.</summary>
    public static string GetDefaultGatewayUrl() => "http://localhost:5100";

    /// <summary>
    /// Re-reads PATH (machine and user on Windows) and puts the managed Node bin folder in front,
    /// so a CLI installed after this process started is found.
    /// </summary>
    public static void RefreshEnvironment()
    {
        if (OperatingSystem.IsWindows())
        {
            var machine = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? string.Empty;
            var user = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? string.Empty;
            var merged = string.Join(Path.PathSeparator,
                new[] { machine, user }.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (!string.IsNullOrWhiteSpace(merged))
                System.Environment.SetEnvironmentVariable("PATH", merged);
        }

        ManagedNodeEnvironment.SeedCurrentProcessPath();
    }

    /// <summary>
    /// Runs <paramref name="command"/> through the platform shell and returns its exit code and
    /// standard output (standard error when the output is empty). A timeout kills the process
    /// tree and returns exit code -1.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunCommandAsync(
        string command,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/d", "/s", "/c", command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Could not start: {command}");
        var stdoutTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderrTask = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout ?? DefaultCommandTimeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            ct.ThrowIfCancellationRequested();
            return (-1, $"Command timed out: {command}");
        }

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        return (process.ExitCode, string.IsNullOrWhiteSpace(stdout) ? stderr : stdout);
    }
}
