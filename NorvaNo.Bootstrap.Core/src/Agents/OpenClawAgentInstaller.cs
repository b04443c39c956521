/*
 * Drives OpenClaw's setup steps: detection maps the detector's install modes onto the shared enum,
 * installing downloads the platform's official script to a temp file and runs it under bash or
 * PowerShell, and configuring and verifying go through OpenClawSetupService. The gateway URL given
 * to ConfigureAsync is kept in the instance and reused by VerifyAsync, so verification should
 * follow configuration on the same instance. Update reruns the install, and a managed Git
 * environment, when set, is layered onto the installer's environment.
 */
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Agents.Releases;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Installs OpenClaw with its official installer script (npm "latest" into NorvaNo's managed
/// npm prefix), then writes and verifies NorvaNo's part of openclaw.json through
/// <see cref="OpenClawSetupService"/>. No release pin: <see cref="LastReleaseSelection"/> stays null.
/// </summary>
public sealed class OpenClawAgentInstaller : IAgentInstaller, IManagedGitEnvironmentConsumer
{
    public const string Id = "openclaw";

    /// <summary>Minimum supported OpenClaw release (the tuning catalog's audited version).</summary>
    public const string MinRuntimeVersion = "2026.1.29";

    public const string InstallerUrlWindows = "https://openclaw.ai/install.ps1";
    public const string InstallerUrlUnix = "https://openclaw.ai/install.sh";

    /// <summary>
    /// One client serves every download, with the timeout from the release limits.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = AgentReleaseLimits.InstallerDownloadTimeout };

    private readonly OpenClawSetupService _setup;
    private ManagedGitEnvironment? _managedGitEnvironment;
    /// <summary>
    /// Starts as the default URL; ConfigureAsync replaces it only when OpenClaw is detected, and
    /// VerifyAsync checks against it.
    /// </summary>
    private string _gatewayUrl = OpenClawService.GetDefaultGatewayUrl();

    public OpenClawAgentInstaller(OpenClawSetupService setup)
    {
        _setup = setup ?? throw new ArgumentNullException(nameof(setup));
    }

    public string AgentId => Id;

    public string MinimumRuntimeVersion => MinRuntimeVersion;

    public AgentReleaseSelection? LastReleaseSelection => null;

    public string GetDefaultGatewayUrl() => OpenClawService.GetDefaultGatewayUrl();

    public void SetManagedGitEnvironment(ManagedGitEnvironment environment)
        => _managedGitEnvironment = environment ?? throw new ArgumentNullException(nameof(environment));

    public AgentInstallMode Detect() => OpenClawInstallDetector.DetectInstallMode() switch
    {
        OpenClawInstallMode.DockerCompose => AgentInstallMode.Docker,
        OpenClawInstallMode.NpmGlobal or OpenClawInstallMode.Script => AgentInstallMode.OfficialScript,
        _ => AgentInstallMode.Unknown,
    };

    /// <summary>The version the installed OpenClaw CLI reports, or null when none answers.</summary>
    public string? ObserveInstalledVersion()
    {
        // The cache is cleared first, so the version is read fresh from the CLI rather than from
        // an earlier result.
        OpenClawSchemaCache.Invalidate();
        return OpenClawSchemaCache.GetInstalledOpenClawVersion(OpenClawInstallDetector.DetectInstallMode());
    }

    public Task<(bool healthy, string? error)> ProbeRuntimeAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Healthy needs the CLI to run within 30 seconds, exit 0 and print none of the
        // broken-runtime markers; the output is returned as the second value either way.
        var (success, exitCode, output) = OpenClawCli.Run(OpenClawInstallDetector.DetectInstallMode(), ["--version"], timeoutMs: 30000);
        var ok = success && exitCode == 0 && !AgentRuntimeFailure.IsBrokenRuntime(output);
        return Task.FromResult<(bool, string?)>((ok, output));
    }

    public async Task<(bool success, string? error)> InstallAsync(Action<string>? onOutput, CancellationToken ct)
    {
        var windows = OperatingSystem.IsWindows();
        // A new GUID per call keeps concurrent or leftover runs from sharing a file, and the
        // extension matches the interpreter chosen below.
        var installerPath = Path.Combine(Path.GetTempPath(), $"norvano-openclaw-{Guid.NewGuid():N}{(windows ? ".ps1" : ".sh")}");
        try
        {
            var url = windows ? InstallerUrlWindows : InstallerUrlUnix;
            onOutput?.Invoke($"Downloading OpenClaw installer from {url}...");
            // The using block closes the downloaded file before the interpreter opens it.
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var destination = File.Create(installerPath);
                await source.CopyToAsync(destination, ct).ConfigureAwait(false);
            }

            onOutput?.Invoke("Official OpenClaw installer downloaded.");

            // Bypass applies to this PowerShell process only, letting the downloaded script run
            // regardless of the machine's execution policy.
            var (executable, arguments) = windows
                ? ("powershell", new[] { "-ExecutionPolicy", "Bypass", "-File", installerPath })
                : ("/bin/bash", new[] { installerPath });
            onOutput?.Invoke("Running official OpenClaw installer: " + executable + " " + string.Join(" ", arguments));

            var (exitCode, tail) = await RunInstallerAsync(executable, arguments, BuildInstallerEnvironment(windows), onOutput, ct).ConfigureAwait(false);
            // Both refreshes run whatever the exit code, so later detection and version reads see
            // the state the installer left.
            OpenClawService.RefreshEnvironment();
            OpenClawSchemaCache.Invalidate();
            return exitCode == 0
                ? (true, tail)
                : (false, $"OpenClaw install failed (exit {exitCode}).\n{tail}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, "OpenClaw install failed: " + ex.Message);
        }
        finally
        {
            // The script is deleted on every path; an IOException from deleting it is ignored.
            try { File.Delete(installerPath); } catch (IOException) { }
        }
    }

    public Task<(bool success, string? error)> ConfigureAsync(string gatewayUrl, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var mode = OpenClawInstallDetector.DetectInstallMode();
        // Nothing is configured, and the stored URL is kept, when no install is found.
        if (mode == OpenClawInstallMode.Unknown)
        {
            return Task.FromResult<(bool, string?)>((false, "OpenClaw was not detected; install it first."));
        }

        _gatewayUrl = gatewayUrl;
        var (success, _, error) = _setup.Configure(gatewayUrl, mode);
        return Task.FromResult((success, error));
    }

    /// <summary>
    /// An update is a fresh run of the official installer.
    /// </summary>
    public Task<(bool success, string? error)> UpdateAsync(Action<string>? onOutput, CancellationToken ct)
        => InstallAsync(onOutput, ct);

    public Task<(bool healthy, string? error)> VerifyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (passed, _, message) = _setup.VerifyConfig(OpenClawInstallDetector.DetectInstallMode(), _gatewayUrl);
        return Task.FromResult<(bool, string?)>((passed, message));
    }

    private IReadOnlyDictionary<string, string> BuildInstallerEnvironment(bool windows)
    {
        // Windows environment names ignore case, so the dictionary's comparer follows the
        // platform.
        var environment = new Dictionary<string, string>(windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        if (!windows)
        {
            // The managed prefix is where OpenClawBinaryResolver looks first.
            environment["NPM_CONFIG_PREFIX"] = ManagedOpenClawNpmEnvironment.GetPrefix();
        }

        // The Git environment, when set, is applied last, on top of the npm prefix.
        return _managedGitEnvironment is null ? environment : _managedGitEnvironment.ApplyTo(environment);
    }

    private static async Task<(int ExitCode, string Tail)> RunInstallerAsync(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        Action<string>? onOutput,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        foreach (var (key, value) in environment)
        {
            psi.Environment[key] = value;
        }

        // The managed Node directory is put first on PATH after the custom variables are set.
        ManagedNodeEnvironment.PrependToPath(psi.Environment);

        using var process = new Process { StartInfo = psi };
        // Only the last 200 lines are kept; the stdout and stderr handlers can run on different
        // threads, so the queue is locked.
        var tail = new Queue<string>();
        void OnLine(object? _, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            lock (tail)
            {
                tail.Enqueue(e.Data);
                while (tail.Count > 200) tail.Dequeue();
            }

            onOutput?.Invoke(e.Data);
        }

        process.OutputDataReceived += OnLine;
        process.ErrorDataReceived += OnLine;
        process.Start();
        // Closing stdin gives any installer prompt end-of-input instead of leaving it waiting.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed; an InvalidOperationException from
            // Kill is ignored and the cancellation is rethrown.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        lock (tail)
        {
            // The lock waits for any handler that is still adding a line.
            return (process.ExitCode, string.Join("\n", tail));
        }
    }
}
