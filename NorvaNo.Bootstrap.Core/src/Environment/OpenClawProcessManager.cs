using System.Diagnostics;
using System.Globalization;
using System.Net;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Manages starting, stopping, and health-checking the OpenClaw gateway OS process.
/// </summary>
public static class OpenClawProcessManager
{
    // PID of the process we launched this session. Null if launch was externally triggered.
    private static int? _launchedPid;

    // Wording of the runtime warning the gateway emits whenever the NorvaNo bridge agent
    // secret env var is missing (resolveAgentSecretConfig, norvano-mcp-bridge-config.ts) -
    // the known-AI-unreachable footprint of a failed `${NORVANO_AGENT_SECRET}` substitution.
    internal const string AgentSecretMissingLogSubstring = "missing env var \"NORVANO_AGENT_SECRET\"";

    // The boot banner TryStartDetailed writes to the gateway log before every spawn - anchors
    // the pre-restart-mark scan to the most recent launch.
    internal const string LaunchBannerLogSubstring = "NorvaNo launching OpenClaw gateway";

    // Gateway-log suffix inspected for the agent-secret warning. Boot output runs a few KB, so
    // 64 KB covers several retained boots.
    private const int GatewayLogTailBytes = 65536;

    /// <summary>
    /// Returns true when the OpenClaw gateway is reachable and responding to health checks.
    /// </summary>
    public static async Task<bool> IsRunningAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(3);
            // Any non-200 status, a timeout after 3 seconds, refusal or cancellation all read as
            // not running. Cancellation is swallowed here rather than thrown.
            using var response = await client.GetAsync("http://localhost:18789/health", ct).ConfigureAwait(false);
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for OpenClaw to become healthy.
    /// </summary>
    public static async Task<bool> WaitForHealthyAsync(
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        timeout ??= AgentRuntimeHealthDefaults.StartupTimeout;
        var deadline = DateTimeOffset.UtcNow + timeout.Value;

        // The deadline is checked before each probe, so a zero or negative timeout returns false
        // without probing. Each probe can take up to 3 seconds plus a 1-second delay, so the loop
        // may overrun the deadline by up to about 4 seconds.
        while (DateTimeOffset.UtcNow < deadline)
        {
            // WaitForHealthyAsync throws on cancellation, unlike IsRunningAsync, which returns
            // false.
            ct.ThrowIfCancellationRequested();

            if (await IsRunningAsync(ct).ConfigureAwait(false))
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// One-line operator-facing cause for an <see cref="OpenClawLaunchRefusal"/>.
    /// </summary>
    internal static string DescribeRefusal(OpenClawLaunchRefusal refusal) => refusal switch
    {
        OpenClawLaunchRefusal.SecretStoreUnavailable =>
            "SecretStore is unavailable - the NorvaNo bridge secret cannot be resolved.",
        OpenClawLaunchRefusal.AgentSecretUnresolved =>
            "agent secret unavailable - the NorvaNo bridge cannot authenticate.",
        OpenClawLaunchRefusal.BinaryNotFound =>
            "OpenClaw binary not found.",
        OpenClawLaunchRefusal.SpawnFailed =>
            "the OpenClaw process could not be launched.",
        _ =>
            "OpenClaw did not start.",
    };

    /// <summary>
    /// Starts the OpenClaw gateway process in the background and records its PID.
    /// Returns false only when the launch environment could not be resolved or the process
    /// could not be spawned; true means a spawn was issued and the caller should poll
    /// <see cref="WaitForHealthyAsync"/> for confirmation. Binary resolution uses
    /// <see cref="OpenClawBinaryResolver.FindBinary"/>, including the managed npm-global layout.
    /// </summary>
    public static bool TryStart(OpenClawInstallMode mode = OpenClawInstallMode.Unknown, string? binaryOverride = null, Action<string>? log = null) =>
        TryStartDetailed(mode, binaryOverride, log).Started;

    /// <summary>
    /// Like <see cref="TryStart"/>, but reports a refusal cause so callers can distinguish a
    /// configuration failure (the bridge env could not be resolved) from a binary or spawn
    /// failure.
    /// </summary>
    public static OpenClawStartOutcome TryStartDetailed(
        OpenClawInstallMode mode = OpenClawInstallMode.Unknown,
        string? binaryOverride = null,
        Action<string>? log = null)
    {
        // The environment is refreshed before the binary is resolved so the lookup sees the
        // updated PATH.
        OpenClawService.RefreshEnvironment();

        var binary = binaryOverride ?? OpenClawBinaryResolver.FindBinary(mode);
        return TryStartDetailed(
            binary,
            ResolveLaunchEnvironment,
            vars => SpawnDetached(binary, vars, mode, log));
    }

    internal static OpenClawStartOutcome TryStartDetailed(
        string? binary,
        Func<OpenClawLaunchEnvironment> resolveLaunchEnvironment,
        Func<IReadOnlyDictionary<string, string>, bool> spawn)
    {
        // A null or whitespace binary is refused before the environment is resolved, so no secret
        // lookup happens when there is nothing to run.
        if (string.IsNullOrWhiteSpace(binary))
        {
            return OpenClawStartOutcome.Refused(
                OpenClawLaunchRefusal.BinaryNotFound,
                DescribeRefusal(OpenClawLaunchRefusal.BinaryNotFound));
        }

        // Fail closed: starting without NORVANO_AGENT_SECRET brings the gateway up in a
        // half-initialized posture (a runtime warning, a half-installed tool catalog, the
        // operator's SecretStore credentials widely exposed) - manual and watchdog starts
        // alike go through this gate.
        var launchEnvironment = resolveLaunchEnvironment();
        if (!launchEnvironment.CanLaunch)
        {
            // A resolver-supplied Detail takes precedence over the generic refusal text.
            return OpenClawStartOutcome.Refused(launchEnvironment.Refusal, launchEnvironment.Detail ?? DescribeRefusal(launchEnvironment.Refusal));
        }

        // spawn runs only after CanLaunch, so the gateway never starts without the agent secret.
        if (!spawn(launchEnvironment.Variables))
        {
            return OpenClawStartOutcome.Refused(
                OpenClawLaunchRefusal.SpawnFailed,
                DescribeRefusal(OpenClawLaunchRefusal.SpawnFailed));
        }

        return OpenClawStartOutcome.Success();
    }

    private static bool SpawnDetached(
        string binary,
        IReadOnlyDictionary<string, string> env,
        OpenClawInstallMode mode,
        Action<string>? log = null)
    {
        // Quote the binary path if it contains spaces (e.g. Program Files)
        if (binary.Contains(' ') && !binary.StartsWith('"'))
        {
            binary = $"\"{binary}\"";
        }

        // The binary is embedded in a shell command line, so a path containing quotes or shell
        // metacharacters changes the command.
        var gatewayCommand = $"{binary} gateway run --allow-unconfigured";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Detached process whose output goes to openclaw-gateway.log instead of an
                // inherited console.
                var started = WindowsProcessLauncher.TryStartDetached(
                    gatewayCommand,
                    GetGatewayLogPath(),
                    env,
                    out var pid);
                if (started)
                {
                    RecordPid(pid, mode, log);
                }

                return started;
            }

            // macOS/Linux: same detached shell pattern as the Windows branch, using nohup and append redirect.
            var logPath = GetGatewayLogPath();
            var logDir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // Output is appended, never truncated, so earlier boots stay in the log above each new
            // launch banner.
            var unixCmd = $"nohup {gatewayCommand} >> \"{logPath}\" 2>&1 & echo $!";
            var psi = new ProcessStartInfo("/bin/bash")
            {
                ArgumentList = { "-c", unixCmd },
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var kvp in env)
            {
                psi.EnvironmentVariables[kvp.Key] = kvp.Value;
            }

            // Runs after the caller's variables are copied, so the managed Node directory is
            // prepended to whatever PATH is in place at that point.
            ManagedNodeEnvironment.PrependToPath(psi.EnvironmentVariables);

            var p = Process.Start(psi);
            if (p is null)
            {
                return false;
            }

            // The shell prints the background job's PID via "echo $!" before exiting, so the first
            // stdout line is the gateway PID. If it is absent or not an integer, null is recorded
            // instead.
            var pidLine = p.StandardOutput.ReadLine();
            // Only the wrapper bash exits here; the nohup'd gateway keeps running. The wait is
            // capped at 3 seconds and its result is ignored.
            p.WaitForExit(3000);
            RecordPid(
                int.TryParse(pidLine?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPid)
                    ? parsedPid
                    : null,
                mode,
                log);
            // True means bash started, not that the gateway did; health must still be polled.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string GetGatewayLogPath() =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "logs", "openclaw-gateway.log");

    public static IReadOnlyDictionary<string, string> BuildLaunchEnvironment() =>
        ResolveLaunchEnvironment().Variables;

    /// <summary>
    /// Builds the gateway environment from injected seams. The secret resolver receives every
    /// NorvaNo-scoped id in one backend invocation; failure still returns the fail-closed
    /// variables so callers can log them without honoring a launch. No failover overrides
    /// are applied.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildLaunchEnvironment(
        Func<IReadOnlyList<string>, IReadOnlyDictionary<string, string>> resolveSecrets,
        Func<string?> readSecretStoreKey) =>
        BuildLaunchEnvironment(resolveSecrets, readSecretStoreKey, () => default(FailoverLaunchEnv.Values));

    /// <summary>
    /// Builds the launch environment from injected seams, including the non-secret
    /// wrapper failover tuning the C# side owns (<c>OPENCLAW_FALLBACK_SKIP_TTL_MS</c>,
    /// <c>OPENCLAW_SDK_RETRY_MAX_WAIT_SECONDS</c>). The wrapper's defaults are right almost
    /// everywhere; this surface only carries explicit overrides.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildLaunchEnvironment(
        Func<IReadOnlyList<string>, IReadOnlyDictionary<string, string>> resolveSecrets,
        Func<string?> readSecretStoreKey,
        Func<FailoverLaunchEnv.Values> readFailoverEnv) =>
        ResolveLaunchEnvironment(
            ids => OpenClawMcpBridgeConfig.SecretBatchResult.Ok(resolveSecrets(ids)),
            readSecretStoreKey,
            readFailoverEnv).Variables;

    /// <summary>
    /// Resolves the detached gateway's environment and documents launch authority for the
    /// YAML bridge secret. The keepalive and repair paths share this function; if the
    /// non-sensitive owner key or SecretStore cannot be resolved, the agent secret is absent
    /// and <see cref="OpenClawLaunchEnvironment.CanLaunch"/> is false.
    /// </summary>
    public static OpenClawLaunchEnvironment ResolveLaunchEnvironment() =>
        ResolveLaunchEnvironment(
            OpenClawMcpBridgeConfig.TryReadSecrets,
            () => OpenClawMcpBridgeConfig.ReadSecretStoreKey(),
            FailoverLaunchEnv.Read);

    internal static OpenClawLaunchEnvironment ResolveLaunchEnvironment(
        Func<IReadOnlyList<string>, OpenClawMcpBridgeConfig.SecretBatchResult> resolveSecrets,
        Func<string?> readSecretStoreKey,
        Func<FailoverLaunchEnv.Values> readFailoverEnv)
    {
        // Keys are case-insensitive, so a later assignment that differs only in case replaces the
        // earlier one rather than duplicating it.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Required on platforms/environments where loader checks for headless mode.
            ["OPENCLAW_HEADLESS"] = "true",
        };

        var storeKey = readSecretStoreKey();
        if (!string.IsNullOrWhiteSpace(storeKey))
        {
            env["NORVANO_SECRETSTORE_KEY"] = storeKey;
        }

        var bridgeSecrets = resolveSecrets([
            "mcp-bridge/agent-secret",
            "proxy/admin-key",
        ]);
        var refusal = OpenClawLaunchRefusal.None;
        string? refusalDetail = null;

        // Both a missing entry and a whitespace-only value count as unresolved. Only this secret
        // decides refusal; the admin key and store key are optional.
        if (bridgeSecrets.Values.TryGetValue("mcp-bridge/agent-secret", out var agentSecret)
            && !string.IsNullOrWhiteSpace(agentSecret))
        {
            env["NORVANO_AGENT_SECRET"] = agentSecret;
        }
        else
        {
            (refusal, refusalDetail) = bridgeSecrets.Status switch
            {
                OpenClawMcpBridgeConfig.SecretResolveStatus.BinaryNotFound =>
                    (OpenClawLaunchRefusal.SecretStoreUnavailable, "SecretStore executable not found - the NorvaNo bridge secret cannot be resolved."),
                OpenClawMcpBridgeConfig.SecretResolveStatus.ResolveFailed =>
                    (OpenClawLaunchRefusal.SecretStoreUnavailable, "SecretStore is unavailable - the NorvaNo bridge secret cannot be resolved."),
                _ =>
                    (OpenClawLaunchRefusal.AgentSecretUnresolved, "agent secret unavailable - the NorvaNo bridge cannot authenticate."),
            };
            // Only the refusal text and the resolver's error message are written to stderr; secret
            // values are not.
            Console.Error.WriteLine(
                $"[OpenClaw] WARNING: not launching - {refusalDetail}"
                + $"{(string.IsNullOrEmpty(bridgeSecrets.Error) ? string.Empty : $" ({bridgeSecrets.Error})")}");
        }

        if (bridgeSecrets.Values.TryGetValue("proxy/admin-key", out var adminKey)
            && !string.IsNullOrWhiteSpace(adminKey))
        {
            env["NORVANO_ADMIN_KEY"] = adminKey;
        }

        // Opt-in wrapper failover env, scoped to the gateway ("openclaw stuff"
        // only - no Windows User/Machine persistence). Set only when the operator chose an
        // explicit value; unset keeps the shipped wrapper default.
        var failover = readFailoverEnv();
        // Unset values add no variable, so the gateway falls back to its own default. Invariant
        // culture keeps the digits free of culture-specific formatting.
        if (failover.SkipTtlMs is { } skipTtlMs)
        {
            env["OPENCLAW_FALLBACK_SKIP_TTL_MS"] =
                skipTtlMs.ToString(CultureInfo.InvariantCulture);
        }

        if (failover.SdkRetryMaxWaitSeconds is { } sdkRetryMaxWaitSeconds)
        {
            env["OPENCLAW_SDK_RETRY_MAX_WAIT_SECONDS"] =
                sdkRetryMaxWaitSeconds.ToString(CultureInfo.InvariantCulture);
        }

        // Variables are returned even on refusal so callers can inspect them; CanLaunch carries
        // the decision.
        return new OpenClawLaunchEnvironment(env, refusal, refusalDetail);
    }

    // ------------------------------------------------------------------
    // PID persistence - survives NOC bootstrap restarts
    // ------------------------------------------------------------------

    /// <summary>
    /// Path to the PID file written when NorvaNo starts the gateway.
    /// </summary>
    public static string PidFilePath =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "openclaw-gateway.pid");

    private static void RecordPid(int? pid, OpenClawInstallMode mode, Action<string>? log)
    {
        // Docker Compose launches never record a PID, so host kills never target a process id from
        // that mode. This also clears any earlier in-memory PID.
        _launchedPid = mode == OpenClawInstallMode.DockerCompose ? null : pid;
        // A null PID (Docker mode or an unparsed echo) leaves any existing PID file untouched.
        if (_launchedPid is not { } recorded)
        {
            return;
        }

        try
        {
            var pidDir = Path.GetDirectoryName(PidFilePath);
            if (!string.IsNullOrEmpty(pidDir))
            {
                Directory.CreateDirectory(pidDir);
            }
            File.WriteAllText(PidFilePath, recorded.ToString(CultureInfo.InvariantCulture));
            log?.Invoke($"Recorded OpenClaw PID {recorded}.");
        }
        catch (Exception ex)
        {
            log?.Invoke($"Could not write OpenClaw PID file: {ex.Message}");
        }
    }

    private static int? ResolveRecordedPid()
    {
        // The in-memory PID wins over the file. The file is read only after this process restarts
        // and before any new launch.
        if (_launchedPid is { } inMemory)
        {
            return inMemory;
        }

        // NorvaNo may have been restarted after it launched the gateway.
        // Try to pick up the PID from the persisted file.
        try
        {
            // An unreadable file or a non-integer body yields null, which makes StopAsync skip the
            // PID kill.
            if (File.Exists(PidFilePath) &&
                int.TryParse(File.ReadAllText(PidFilePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var persisted))
            {
                return persisted;
            }
        }
        catch
        {
            // Cannot determine launch owner - safer to treat as externally managed.
        }

        return null;
    }

    /// <summary>
    /// Returns true when OpenClaw was launched by NorvaNo (PID recorded and still alive).
    /// When true, <see cref="KillProcesses"/> should be used rather than <c>openclaw gateway stop</c>.
    /// </summary>
    public static bool IsLaunchedByNorvaNo() =>
        IsLaunchedByNorvaNo(ResolveRecordedPid, IsProcessAlive);

    /// <summary>
    /// A live process at the recorded PID is accepted without checking that it is the gateway, so a
    /// reused PID would still return true.
    /// </summary>
    internal static bool IsLaunchedByNorvaNo(Func<int?> resolveRecordedPid, Func<int, bool> isProcessAlive) =>
        resolveRecordedPid() is { } pid && isProcessAlive(pid);

    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the gateway's retained log carries the agent-secret footprint: the
    /// bridge loader's own "missing env var" warning (resolveAgentSecretConfig,
    /// norvano-mcp-bridge-config.ts) inside the suffix of the most recent launch - every
    /// restart leaves the previous boot's output above its restart banner.
    /// </summary>
    public static bool GatewayLogTailHasAgentSecretWarning() =>
        LogTailHasAgentSecretWarning(ReadGatewayLogTail(GetGatewayLogPath(), GatewayLogTailBytes));

    internal static bool LogTailHasAgentSecretWarning(string? logTail)
    {
        if (string.IsNullOrEmpty(logTail))
        {
            return false;
        }

        var bannerIndex = logTail.LastIndexOf(LaunchBannerLogSubstring, StringComparison.Ordinal);
        // Only the suffix after the last launch banner is searched, so a warning from an earlier
        // boot still in the tail does not count. With no banner in the tail, the whole tail is
        // searched.
        var recentLaunch = bannerIndex >= 0 ? logTail.Substring(bannerIndex) : logTail;
        return recentLaunch.Contains(AgentSecretMissingLogSubstring, StringComparison.Ordinal);
    }

    internal static string? ReadGatewayLogTail(string logPath, int maxBytes)
    {
        try
        {
            if (!File.Exists(logPath))
            {
                return null;
            }

            // FileShare.ReadWrite: the running gateway keeps its stdio handles (including the
            // >> redirect target) open while its output streams in.
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Seeks to the last maxBytes of the file, e.g. a 200,000-byte log with maxBytes 65536
            // starts reading at byte 134,464. Files no longer than maxBytes are read from byte 0.
            var start = stream.Length > maxBytes ? stream.Length - maxBytes : 0L;
            // The seek can land inside a multi-byte character or mid-line; only substring matches
            // are done on the result, so a garbled first line does no harm.
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Clears both the in-memory PID and the file, so a later stop will not target a process that
    /// has since exited.
    /// </summary>
    private static void ClearPid()
    {
        _launchedPid = null;
        try
        {
            if (File.Exists(PidFilePath))
            {
                File.Delete(PidFilePath);
            }
        }
        catch
        {
            // Not critical - stale PID file is cleaned up on next write.
        }
    }

    private static bool TryKillProcessTree(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The tree kill matters because the recorded PID may belong to a launcher whose
            // children run the gateway.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(3000);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gracefully stops OpenClaw using its own <c>gateway stop</c> command, falling back to
    /// a direct PID kill, and finally a broad node.exe sweep if needed.
    /// </summary>
    public static Task StopAsync(OpenClawInstallMode mode = OpenClawInstallMode.Unknown, Action<string>? log = null, CancellationToken ct = default)
    {
        return StopAsync(
            async token => (await OpenClawService.RunCommandAsync(
                OpenClawBinaryResolver.BuildCommand("gateway stop", mode),
                token).ConfigureAwait(false)).ExitCode,
            IsRunningAsync,
            ResolveRecordedPid,
            TryKillProcessTree,
            () => KillProcesses(log),
            ClearPid,
            mode != OpenClawInstallMode.DockerCompose,
            log,
            ct);
    }

    internal static async Task StopAsync(
        Func<CancellationToken, Task<int>> runGatewayStop,
        Func<CancellationToken, Task<bool>> isRunning,
        Func<int?> resolveRecordedPid,
        Func<int, bool> killProcessTree,
        Action killNodeSweep,
        Action clearPid,
        bool allowHostKill,
        Action<string>? log,
        CancellationToken ct)
    {
        // Try graceful stop first - client outages are not terminal for host process shutdown.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            int exitCode;
            try
            {
                exitCode = await runGatewayStop(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                exitCode = -1;
            }

            // A zero exit code alone is not trusted; the loop returns only once the health check
            // actually fails.
            if (exitCode == 0)
            {
                // Verify the gateway actually stopped (health check should fail now).
                for (var poll = 0; poll < 3; poll++)
                {
                    var still = await isRunning(ct).ConfigureAwait(false);
                    if (!still)
                    {
                        clearPid();
                        return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
            }
        }

        // Docker mode stops here without clearing the PID; no PID is recorded in that mode anyway.
        if (!allowHostKill)
        {
            log?.Invoke("OpenClaw did not stop via 'gateway stop'; skipping host kill (Docker mode).");
            return;
        }

        // 2. If we have the exact PID, kill the entire process tree.
        if (resolveRecordedPid() is { } pid)
        {
            if (killProcessTree(pid))
            {
                log?.Invoke($"Stopped OpenClaw by killing PID tree {pid}.");
                clearPid();
                return;
            }
        }

        // 3. Nuclear option: no recorded PID and graceful stop failed.
        log?.Invoke("No recorded OpenClaw PID; terminating node processes as a last resort...");
        // This kills every process named node on the host, not just the gateway.
        killNodeSweep();
        clearPid();
    }

    /// <summary>
    /// Kills all <c>node</c> processes (with their process trees).
    /// Used during watchdog-driven restarts because OpenClaw runs under <c>node node_modules/.bin/openclaw</c>,
    /// so process names never start with "openclaw".
    /// </summary>
    public static void KillProcesses(Action<string>? log = null)
    {
        try
        {
            foreach (var p in Process.GetProcessesByName("node"))
            {
                using (p)
                {
                    try
                    {
                        // A failure to kill one process is swallowed so the sweep continues with
                        // the rest.
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(3000);
                        log?.Invoke($"Killed node process {p.Id}.");
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
            // Process enumeration failure - not critical.
        }
    }

    /// <summary>
    /// Conditionally restarts OpenClaw only if it is currently running.
    /// If OpenClaw is not running, attempts to start it.
    /// </summary>
    public static async Task<(bool Success, string? Error)> RestartAsync(OpenClawInstallMode mode = OpenClawInstallMode.Unknown, Action<string>? log = null, CancellationToken ct = default)
    {
        // Refresh process-injected PATH so this session can see runtimes and managed config is fresh.
        OpenClawService.RefreshEnvironment();

        // Not running: just start it.
        if (!await IsRunningAsync(ct).ConfigureAwait(false))
        {
            var outcome = TryStartDetailed(mode);
            if (!outcome.Started)
            {
                return (false, $"Failed to start OpenClaw process: {outcome.Describe()}");
            }

            var healthy = await WaitForHealthyAsync(timeout: AgentRuntimeHealthDefaults.StartupTimeout, ct: ct).ConfigureAwait(false);
            return healthy ? (true, null) : (false, "OpenClaw started but did not become healthy within timeout.");
        }

        // Running: stop it, give it a moment, then start a new instance.
        await StopAsync(mode, log, ct).ConfigureAwait(false);
        // The 2-second pause after stopping gives the old gateway time to release its port before
        // the new one binds.
        await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);

        var restartOutcome = TryStartDetailed(mode);
        if (!restartOutcome.Started)
        {
            return (false, $"Failed to restart OpenClaw process: {restartOutcome.Describe()}");
        }

        var ok = await WaitForHealthyAsync(timeout: AgentRuntimeHealthDefaults.StartupTimeout, ct: ct).ConfigureAwait(false);
        return ok ? (true, null) : (false, "OpenClaw restarted but did not become healthy within timeout.");
    }

    public sealed record OpenClawStartOutcome(bool Started, OpenClawLaunchRefusal Refusal, string? Detail)
    {
        internal static OpenClawStartOutcome Success() =>
            new(true, OpenClawLaunchRefusal.None, null);

        internal static OpenClawStartOutcome Refused(OpenClawLaunchRefusal refusal, string detail) =>
            new(false, refusal, detail);

        /// <summary>One-line operator-facing cause, terminal period included.</summary>
        public string Describe() => Detail ?? DescribeRefusal(Refusal);
    }

    public sealed record OpenClawLaunchEnvironment(
        IReadOnlyDictionary<string, string> Variables,
        OpenClawLaunchRefusal Refusal,
        string? Detail)
    {
        /// <summary>
        /// CanLaunch is derived only from Refusal, so any refusal other than None blocks the
        /// launch.
        /// </summary>
        public bool CanLaunch => Refusal == OpenClawLaunchRefusal.None;
    }

    public enum OpenClawLaunchRefusal
    {
        None,
        SecretStoreUnavailable,
        AgentSecretUnresolved,
        BinaryNotFound,
        SpawnFailed,
    }
}
