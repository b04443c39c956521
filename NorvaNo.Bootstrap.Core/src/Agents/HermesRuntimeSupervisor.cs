/*
 * Runs the Hermes gateway as a detached process and judges its state only by an HTTP probe of the
 * loopback API server's /health. StartAsync checks the launcher, the API server setting and the
 * launch secrets, in that order, before launching; it then writes the PID file and waits for
 * health. StopAsync asks the launcher to stop, polls health, and falls back to killing the process
 * tree named in the PID file, which is the state a start shares with a later stop. The internal
 * constructor takes the resolvers and runner, which the public ones fill with defaults.
 */
using System.Globalization;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Starts, stops and health-checks the Hermes gateway (<c>hermes gateway run</c>) the way
/// <see cref="OpenClawRuntimeSupervisor"/> does for OpenClaw: detached, with its launch secrets
/// (API server key, NorvaNo agent secret, SecretStore vault key) in its environment, a PID file
/// in the data folder, and health from the loopback API server's <c>/health</c>.
/// </summary>
public sealed class HermesRuntimeSupervisor : IAgentRuntimeSupervisor
{
    /// <summary>
    /// One client serves every probe; its 3-second timeout caps how long a single probe can hang.
    /// </summary>
    private static readonly HttpClient HealthHttp = new() { Timeout = TimeSpan.FromSeconds(3) };

    private readonly string _dataRoot;
    private readonly Func<HermesHome> _homeResolver;
    private readonly IHermesRuntimeRunner _runner;
    private readonly IHermesApiServerEndpointResolver _endpointResolver;
    private readonly Func<HermesLaunchSecrets?> _secretsResolver;

    public HermesRuntimeSupervisor()
        : this(OpenClawService.GetNorvaNoDataDirectory())
    {
    }

    public HermesRuntimeSupervisor(string dataRoot)
        : this(dataRoot, () => HermesHome.Resolve(), new DefaultHermesRuntimeRunner(), new HermesApiServerEndpointResolver(), null)
    {
    }

    internal HermesRuntimeSupervisor(
        string dataRoot,
        Func<HermesHome> homeResolver,
        IHermesRuntimeRunner runner,
        IHermesApiServerEndpointResolver endpointResolver,
        Func<HermesLaunchSecrets?>? secretsResolver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = dataRoot;
        _homeResolver = homeResolver;
        _runner = runner;
        _endpointResolver = endpointResolver;
        // With no resolver given, the secrets are read from the store again on every start.
        _secretsResolver = secretsResolver ?? ReadLaunchSecrets;
    }

    public string AgentId => HermesAgentInstaller.Id;

    public string PidFilePath => Path.Combine(_dataRoot, "hermes-gateway.pid");

    public string LogFilePath => Path.Combine(_dataRoot, "logs", "hermes-gateway.log");

    /// <summary>
    /// Any failure, including endpoint resolution, a refused connection, a timeout or cancellation,
    /// counts as not running rather than throwing.
    /// </summary>
    public async Task<bool> IsRunningAsync(CancellationToken ct)
    {
        try
        {
            var endpoint = _endpointResolver.Resolve();
            using var response = await HealthHttp
                .GetAsync($"http://{HermesAgentInstaller.ApiServerHost}:{endpoint.Port}/health", ct)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> WaitForHealthyAsync(TimeSpan? timeout, CancellationToken ct)
    {
        // With the default 60 seconds, each round takes the 1-second delay plus up to 3 seconds of
        // probe, so about 15 to 60 probes run.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? AgentRuntimeHealthDefaults.StartupTimeout);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (await IsRunningAsync(ct).ConfigureAwait(false))
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        return false;
    }

    public async Task<(bool Success, string? Error)> StartAsync(Action<string>? onOutput, CancellationToken ct)
    {
        var launcher = ResolveLauncher();
        if (launcher is null)
        {
            return (false, "Hermes launcher not found; install Hermes from the Setup Wizard.");
        }

        if (!_endpointResolver.Resolve().Enabled)
        {
            return (false, "The Hermes API server is not enabled in Hermes's .env; run Repair from the Setup Wizard.");
        }

        // Fail closed like the OpenClaw gateway: without its secrets Hermes would come up with
        // an unauthenticated API and a bridge that cannot authenticate.
        if (_secretsResolver() is not { } secrets)
        {
            return (false, "Hermes launch secrets are unavailable - the SecretStore does not hold the Hermes API key and the NorvaNo bridge secret.");
        }

        // Keys compare ordinally; the Hermes home is passed as a full path, so the child gets an
        // absolute path even when the resolved root is relative.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [HermesHome.EnvVarName] = Path.GetFullPath(_homeResolver().Root),
            ["API_SERVER_KEY"] = secrets.ApiServerKey,
            ["NORVANO_AGENT_SECRET"] = secrets.AgentSecret,
        };
        // The vault key is optional: it is passed only when the data folder yields a non-blank
        // one.
        var storeKey = OpenClawMcpBridgeConfig.ReadSecretStoreKey(_dataRoot);
        if (!string.IsNullOrWhiteSpace(storeKey))
        {
            environment[OpenClawMcpBridgeConfig.SecretStoreKeyEnvVar] = storeKey;
        }

        onOutput?.Invoke("Starting Hermes gateway...");
        // The runner takes one command string, so the launcher path is quoted for the platform's
        // shell.
        var (started, pid) = await _runner
            .StartDetachedAsync(QuoteForShell(launcher) + " gateway run", LogFilePath, environment, ct)
            .ConfigureAwait(false);
        if (!started)
        {
            return (false, "Failed to start the Hermes gateway process.");
        }

        // Without a PID no file is written, and StopAsync then has nothing to kill if the stop
        // command fails.
        if (pid is { } recorded)
        {
            Directory.CreateDirectory(_dataRoot);
            File.WriteAllText(PidFilePath, recorded.ToString(CultureInfo.InvariantCulture));
            onOutput?.Invoke($"Recorded Hermes PID {recorded}.");
        }

        // A false result does not stop the process, which may still be running.
        var healthy = await WaitForHealthyAsync(AgentRuntimeHealthDefaults.StartupTimeout, ct).ConfigureAwait(false);
        return healthy
            ? (true, null)
            : (false, "Hermes started but did not become healthy within timeout. See " + LogFilePath + ".");
    }

    public async Task StopAsync(Action<string>? onOutput, CancellationToken ct)
    {
        var launcher = ResolveLauncher();
        if (launcher is not null)
        {
            var (exitCode, output) = await _runner.RunStopAsync(launcher, ct).ConfigureAwait(false);
            onOutput?.Invoke(exitCode == 0
                ? "Hermes gateway stop requested."
                : $"'hermes gateway stop' failed (exit {exitCode}): {output.Trim()}");
            // Polls up to three times, a second apart, and only after the stop command exited 0;
            // otherwise control falls through to the PID kill.
            for (var poll = 0; poll < 3 && exitCode == 0; poll++)
            {
                if (!await IsRunningAsync(ct).ConfigureAwait(false))
                {
                    ClearPid();
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
        }

        // The gateway NorvaNo started is killed by its recorded PID when the stop command did not end it.
        if (ReadPid() is { } pid && _runner.TryKillProcessTree(pid))
        {
            onOutput?.Invoke($"Stopped Hermes by killing PID tree {pid}.");
        }

        // The PID file is removed even when no PID was read or the kill failed.
        ClearPid();
    }

    public async Task<(bool Success, string? Error)> RestartAsync(Action<string>? onOutput, CancellationToken ct)
    {
        // The stop's outcome is not checked; the start runs regardless.
        await StopAsync(onOutput, ct).ConfigureAwait(false);
        return await StartAsync(onOutput, ct).ConfigureAwait(false);
    }

    private string? ResolveLauncher()
    {
        var home = _homeResolver();
        // The launcher inside the Hermes home is preferred; only when that file is missing is the
        // binary searched for by name.
        return File.Exists(home.LauncherPath)
            ? home.LauncherPath
            : PrerequisiteDetector.FindBinaryExtended(HermesAgentInstaller.Id);
    }

    private HermesLaunchSecrets? ReadLaunchSecrets()
    {
        var apiKey = OpenClawMcpBridgeConfig.ReadHermesApiKey();
        var agentSecret = OpenClawMcpBridgeConfig.ReadMcpBridgeSecret(_dataRoot);
        // Both values are required; either one blank yields null, which makes StartAsync refuse to
        // launch.
        return string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(agentSecret)
            ? null
            : new HermesLaunchSecrets(apiKey, agentSecret);
    }

    /// <summary>
    /// POSIX quoting closes, escapes and reopens around each apostrophe, so /opt/it's becomes
    /// '/opt/it'\''s'; on Windows the path is wrapped in double quotes.
    /// </summary>
    private static string QuoteForShell(string path)
        => OperatingSystem.IsWindows()
            ? "\"" + path + "\""
            : "'" + path.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    private int? ReadPid()
    {
        try
        {
            // Content that is not an integer yields null, as does an IOException while reading.
            return File.Exists(PidFilePath)
                   && int.TryParse(File.ReadAllText(PidFilePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
                ? pid
                : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void ClearPid()
    {
        try
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(PidFilePath);
        }
        catch (IOException)
        {
            // A stale PID file is re-read and re-checked on the next stop.
        }
    }
}
