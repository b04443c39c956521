using NorvaNo.Bootstrap.Core;
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Infrastructure;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.Bootstrap.Core.Prerequisites;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorvaNo.Core.Supervision;

namespace NorvaNo.Core;

/// <summary>
/// Coordinates the shared Gateway-first startup flow across all UI layers. The GUI
/// supervised Gateway path and the CLI/TUI view both consume this class.
/// </summary>
public sealed class StartupOrchestrator : IDisposable, IServiceRestartController
{
    private readonly string _dataRoot;
    private readonly int _port;
    private readonly Func<string> _activeAgentResolver;
    private readonly Func<IReadOnlyList<string>> _installedAgentsResolver;
    private readonly IOpenClawConfigOps _configOps;
    private readonly IOpenClawBootOps _bootOps;
    private readonly IAgentRuntimeSupervisor _hermesSupervisor;
    private readonly OllamaSupervisor _ollamaSupervisor;
    private readonly Func<CancellationToken, Task<OllamaDetectionResult>> _ollamaDetectionResolver;
    private readonly Func<CancellationToken, Task<LocalFastPathStateFile>> _fastPathStateResolver;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger _log;
    private readonly AgentRuntimeLogPruner _agentLogPruner;
    private GatewayLauncher? _gatewayLauncher;
    private ExecutorLauncher? _executorLauncher;
    private ExecutorChannelGeneration? _channelGeneration;
    private CoreChannelHealthClient? _coreHealthClient;
    private readonly SemaphoreSlim _restartGate = new(1, 1);
    private IServiceRestartOps? _restartOps;
    private readonly SemaphoreSlim _ensureGate = new(1, 1);
    private volatile bool _initialRunCompleted;

    public StartupOrchestrator(
        string dataRoot,
        int port = 5100,
        ILoggerFactory? loggerFactory = null)
        : this(dataRoot, port, null, null, null, null, null, null, null, null, null, loggerFactory)
    { }

    internal StartupOrchestrator(
        string dataRoot,
        int port,
        Func<string>? activeAgentResolver,
        IOpenClawConfigOps? configOps,
        IAgentRuntimeSupervisor? hermesSupervisor = null,
        Func<IReadOnlyList<string>>? installedAgentsResolver = null,
        OllamaSupervisor? ollamaSupervisor = null,
        Func<CancellationToken, Task<OllamaDetectionResult>>? ollamaDetectionResolver = null,
        Func<CancellationToken, Task<LocalFastPathStateFile>>? fastPathStateResolver = null,
        IServiceRestartOps? restartOps = null,
        IOpenClawBootOps? bootOps = null,
        ILoggerFactory? loggerFactory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _restartOps = restartOps;
        _dataRoot = dataRoot;
        _port = port;
        _loggerFactory = loggerFactory;
        _log = loggerFactory?.CreateLogger<StartupOrchestrator>() ?? NullLogger<StartupOrchestrator>.Instance;
        _agentLogPruner = new AgentRuntimeLogPruner(dataRoot, _log);
        // This reads _dataRoot lazily, which is already assigned above.
        _activeAgentResolver = activeAgentResolver ?? (() => ActiveAgentStore.Read(_dataRoot));
        // When only an active-agent resolver is injected, the installed list becomes that single
        // agent. The boot plan and restart-all then follow the injected resolver rather than the
        // on-disk list.
        _installedAgentsResolver = installedAgentsResolver
            ?? (activeAgentResolver is not null
                ? () => [_activeAgentResolver()]
                : () => ActiveAgentStore.ReadInstalled(_dataRoot));
        _configOps = configOps ?? new DefaultOpenClawConfigOps();
        _bootOps = bootOps ?? new DefaultOpenClawBootOps();
        _hermesSupervisor = hermesSupervisor ?? new HermesRuntimeSupervisor(_dataRoot);
        var ollamaDetector = new OllamaDetector(_dataRoot);
        _ollamaDetectionResolver = ollamaDetectionResolver ?? ollamaDetector.DetectAsync;
        _fastPathStateResolver = fastPathStateResolver ?? (ct => LocalFastPathStore.ReadAsync(ct));
        // The default supervisor shares the detection resolver used for the boot plan, so both see
        // the same detection source.
        _ollamaSupervisor = ollamaSupervisor
            ?? new OllamaSupervisor(
                _dataRoot,
                _ollamaDetectionResolver,
                ResolveBootOllamaServerSettings);
    }

    /// <summary>
    /// Server resource settings for the boot-started local model server, taken from the
    /// recorded fast-path recommendation; defaults when none is recorded or it cannot be read.
    /// </summary>
    private static ServerResourceSettings ResolveBootOllamaServerSettings()
    {
        try
        {
            // Blocks the calling thread on the store read. It uses LocalFastPathStore directly,
            // not the injected fast-path resolver. Any failure, a missing state or a missing
            // recommendation all yield default settings.
            var state = LocalFastPathStore.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
            return state?.Recommendation?.ServerSettings ?? new ServerResourceSettings();
        }
        catch
        {
            return new ServerResourceSettings();
        }
    }

    /// <summary>
    /// The dashboard URL resolved at the end of the supervised startup flow.
    /// </summary>
    public string? BootstrapUrl { get; private set; }

    /// <summary>
    /// The admin key chosen during the supervised startup flow; exposed so the dashboard
    /// adapter can reuse the same resolved key instead of re-running SecretResolver.
    /// </summary>
    public string? AdminKey { get; private set; }

    /// <summary>
    /// The OpenClaw provider registry loaded during model verification. Empty unless the eager
    /// OpenClaw start found the model configuration incomplete. Exposed for the caller's provider-setup flow.
    /// </summary>
    public IReadOnlyList<KnownProviderEntry> LoadedProviders { get; private set; } = Array.Empty<KnownProviderEntry>();

    /// <summary>
    /// Sequential, human-readable status stream across the supervised start sequence —
    /// the GUI startup page subscribes here to replace its fixed label placeholders with
    /// live backend progress. Raised on whichever thread drives the sequence; consumers
    /// must marshal to their UI thread themselves.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Typed startup health stream. Existing <see cref="StatusChanged"/> consumers continue
    /// to receive the message part of each event. Typed consumers can keep OpenClaw and
    /// Hermes rows separate without parsing human-facing strings.
    /// </summary>
    public event Action<StartupStatus>? StatusReported;

    public async Task<StartupResult> RunAsync(CancellationToken ct = default)
    {
        var sequenceStart = Stopwatch.GetTimestamp();
        _log.LogInformation("Supervised startup sequence started, data root {DataRoot}", _dataRoot);

        // Step 0f: make sure every commonly-installed runtime folder is on our process PATH
        // for this launch, so binary discovery and our detached spawns work even from a
        // bundle's trimmed environment.
        PrerequisiteDetector.EnrichPathForMacOS();

        // Step 0: provision the shared secret-store key and expose it to child processes
        // through this process's environment.
        var secretStoreKey = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_dataRoot);
        // Process scope only. The variable is visible to child processes spawned after this call,
        // so it must be set before any service or agent is launched.
        Environment.SetEnvironmentVariable(
            "NORVANO_SECRETSTORE_KEY",
            secretStoreKey,
            EnvironmentVariableTarget.Process);

        // Step 0b: single source of truth for admin key + port — the supervised moat:
        // generated secret + pinned port, no config schema involved.
        ReportStatus("Resolving configuration...");
        // A resolution failure returns before any process is launched or any channel is created,
        // so there is nothing to stop.
        var resolved = SecretResolver.Resolve(_dataRoot);
        if (!resolved.Success)
            return new StartupResult { Success = false, Error = resolved.Error, DiagnosticHint = resolved.DiagnosticHint };

        var adminKey = resolved.AdminKey!;
        var gatewayUrl = $"http://localhost:{_port}";
        var openClawInstalled = OpenClawInstallDetector.HasInstallArtifacts();
        var (manageOpenClaw, manageHermes) = ResolveAgentBootPlan(_installedAgentsResolver(), openClawInstalled);
        OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(_dataRoot);

        var openClawConfigUpdated = PrepareOpenClawConfigIfNeeded(manageOpenClaw, adminKey, gatewayUrl);
        // The channel must be rotated before either launcher starts, because both bootstrap
        // payloads and the health client come from the new generation. It throws if a previous
        // launcher still owns a live process.
        RotateCoreChannelGeneration();
        _gatewayLauncher = new GatewayLauncher(_dataRoot, _port, _loggerFactory?.CreateLogger<GatewayLauncher>());
        _executorLauncher = new ExecutorLauncher(
            _dataRoot,
            _loggerFactory?.CreateLogger<ExecutorLauncher>());

        // The Executor starts before the Gateway. Its failure does not abort startup; only a
        // Gateway failure below does.
        await StartExecutorAsync(ct).ConfigureAwait(false);

        var gatewayFailure = await StartGatewayAsync(ct).ConfigureAwait(false);
        if (gatewayFailure != null)
        {
            // A Gateway failure also stops the Executor that was already started. When both
            // confirm exit, the channel is discarded too.
            StopCoreServices();
            return gatewayFailure;
        }

        // The supervised-channel health probe is the sole readiness event.
        ReportStatus("Verifying gateway health...");
        // This is a second health wait, after StartGatewayAsync already proved health. A false
        // result here means health was lost between the two waits, with up to another 30 s
        // allowed.
        var healthVerified = await _coreHealthClient!
            .WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);
        if (!healthVerified)
        {
            StopCoreServices();
            return new StartupResult
            {
                Success = false,
                Error = "Gateway lost health during startup",
                DiagnosticHint = "Check the Gateway logs in the data directory."
            };
        }

        // Agent runtimes boot after Gateway readiness.
        _agentLogPruner.PruneOnAgentStart();
        _agentLogPruner.Start();
        var openClawBootTask = manageOpenClaw
            ? StartOpenClawEagerlyAsync(gatewayUrl, openClawConfigUpdated, ct)
            : Task.FromResult(OpenClawBootResult.Skipped);
        var hermesBootTask = manageHermes
            ? StartHermesEagerlyAsync(ct)
            : Task.FromResult<AgentBootHealth?>(null);
        var ollamaBootTask = StartOllamaEagerlyAsync(ct);
        // Each boot method catches every exception except caller cancellation, so WhenAll faults
        // only when ct is cancelled. The awaits below read results from tasks that have already
        // completed.
        await Task.WhenAll(openClawBootTask, hermesBootTask, ollamaBootTask).ConfigureAwait(false);
        var openClawBootResult = await openClawBootTask.ConfigureAwait(false);
        var modelConfigNeeded = openClawBootResult.ModelConfigNeeded;
        var agentHealth = new List<AgentBootHealth>();
        if (openClawBootResult.Health != null)
            agentHealth.Add(openClawBootResult.Health);
        var hermesHealth = await hermesBootTask.ConfigureAwait(false);
        if (hermesHealth != null)
            agentHealth.Add(hermesHealth);

        // Expose the bootstrap URL for the GUI/TUI to open in a browser.
        var bootstrapSubpath = modelConfigNeeded ? "/admin/setup-model" : null;
        BootstrapUrl = GatewayUriBuilder.BuildDashboardUri(_port, bootstrapSubpath).AbsoluteUri;
        AdminKey = adminKey;
        ReportStatus("Ready");
        _log.LogInformation(
            "Supervised startup sequence completed in {DurationMs} ms ({AgentHealthCount} agent health rows)",
            Stopwatch.GetElapsedTime(sequenceStart).TotalMilliseconds,
            agentHealth.Count);
        // This is set only on the success path. EnsureCoreServicesAsync does nothing until it is
        // true. It is volatile because that method can run on other threads.
        _initialRunCompleted = true;
        return new StartupResult
        {
            Success = true,
            ModelConfigurationNeeded = modelConfigNeeded,
            AgentHealth = agentHealth
        };
    }

    /// <summary>
    /// Starts the Gateway and waits for its authenticated health. Returns the failure
    /// result that aborts startup, or null when the Gateway is healthy.
    /// </summary>
    private async Task<StartupResult?> StartGatewayAsync(CancellationToken ct)
    {
        ReportStatus("Starting Gateway...");
        // The Gateway's bootstrap comes from the current channel generation. The launcher must be
        // started after RotateCoreChannelGeneration has created it.
        if (!_gatewayLauncher!.TryStart(_channelGeneration!.TakeGatewayBootstrap()))
        {
            _log.LogError("Gateway start failed: {Outcome} (startup aborts)", _gatewayLauncher.LastStartOutcome);
            return new StartupResult
            {
                Success = false,
                Error = _gatewayLauncher.LastStartOutcome switch
                {
                    CoreProcessStartOutcome.BinaryNotFound => "Gateway executable not found",
                    CoreProcessStartOutcome.ExitedDuringBootstrap => "Gateway exited before private bootstrap completed",
                    _ => "Gateway process failed to launch"
                },
                DiagnosticHint = _gatewayLauncher.LastStartOutcome == CoreProcessStartOutcome.BinaryNotFound
                    ? "Ensure NorvaNo is properly installed."
                    : "Restart NorvaNo; if the failure persists, repair the installation."
            };
        }

        ReportStatus("Waiting for Gateway to become healthy...");
        var healthWaitStartedAt = Stopwatch.GetTimestamp();
        var healthy = await _coreHealthClient!
            .WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);
        if (!healthy)
        {
            _log.LogError("Gateway did not prove authenticated health within 30 s (startup aborts)");
            return new StartupResult
            {
                Success = false,
                Error = "Gateway did not become healthy within 30 seconds",
                DiagnosticHint = "Check the Gateway logs in the data directory."
            };
        }

        _log.LogInformation(
            "Gateway healthy over the authenticated supervisor channel after {DurationMs} ms",
            Stopwatch.GetElapsedTime(healthWaitStartedAt).TotalMilliseconds);
        ReportStatus("Gateway started (authenticated supervisor channel)");
        return null;
    }

    /// <summary>
    /// Starts the Executor. A failure leaves startup running degraded, with tool execution disabled.
    /// </summary>
    private async Task StartExecutorAsync(CancellationToken ct)
    {
        ReportStatus("Starting Executor...");
        // A failure here only reports status and returns. The Gateway is still started after it.
        if (!_executorLauncher!.TryStart(_channelGeneration!.TakeExecutorBootstrap()))
        {
            _log.LogWarning(
                "Executor start failed: {Outcome} (continuing degraded, tool execution disabled)",
                _executorLauncher.LastStartOutcome);
            ReportStatus(_executorLauncher.LastStartOutcome switch
            {
                CoreProcessStartOutcome.BinaryNotFound => "Executor executable not found - tool execution disabled",
                CoreProcessStartOutcome.ExitedDuringBootstrap => "Executor exited before private bootstrap completed - tool execution disabled",
                _ => "Executor process failed to launch - tool execution disabled"
            });
            return;
        }

        var healthWaitStartedAt = Stopwatch.GetTimestamp();
        var healthy = await _coreHealthClient!
            .WaitForExecutorAsync(TimeSpan.FromSeconds(15), ct)
            .ConfigureAwait(false);
        if (healthy)
        {
            _log.LogInformation(
                "Executor healthy over authenticated native IPC after {DurationMs} ms",
                Stopwatch.GetElapsedTime(healthWaitStartedAt).TotalMilliseconds);
        }
        else
        {
            _log.LogWarning("Executor did not prove authenticated health within 15 s (continuing degraded)");
        }
        // An unhealthy Executor is still left running. Only a failed launch skips the health wait.
        ReportStatus(healthy
            ? "Executor started (authenticated native IPC)"
            : "Executor failed to become healthy - tool execution may not work");
    }

    /// <summary>
    /// After the initial run, rotates the core service pair when either service lost its
    /// authenticated health. Skips silently when a check or restart is already in progress.
    /// </summary>
    public async Task EnsureCoreServicesAsync(CancellationToken ct = default)
    {
        if (!_initialRunCompleted)
            return;
        // A zero-timeout try, not a wait. A concurrent health check returns at once instead of
        // queueing behind the running one.
        if (!await _ensureGate.WaitAsync(0, ct).ConfigureAwait(false))
            return;

        try
        {
            // A null health client counts as unhealthy. That happens after a failed restart
            // released the channel, and it leads straight into a rotation attempt.
            var gatewayHealthy = _coreHealthClient != null
                && await _coreHealthClient.IsGatewayHealthyAsync(ct).ConfigureAwait(false);
            var executorHealthy = _coreHealthClient != null
                && await _coreHealthClient.IsExecutorHealthyAsync(ct).ConfigureAwait(false);
            if (gatewayHealthy && executorHealthy)
                return;

            // This is the same gate the public restart methods use. A manual restart in progress
            // makes this check return without rotating.
            if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
                return;
            try
            {
                ReportStatus("Rotating core service channel (activation)...");
                await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _restartGate.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportStatus("Service health check skipped: " + ex.Message);
        }
        finally
        {
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Any installed id for which IsHermes is false counts as OpenClaw. OpenClaw is managed only
    /// when install artifacts are also present. For example, one Hermes id plus one other id with
    /// no artifacts gives (false, true). An empty list gives (false, false).
    /// </summary>
    internal static (bool ManageOpenClaw, bool ManageHermes) ResolveAgentBootPlan(
        IReadOnlyList<string> installedAgents,
        bool openClawInstalled)
    {
        ArgumentNullException.ThrowIfNull(installedAgents);
        var hasOpenClaw = installedAgents.Any(a => !ActiveAgentStore.IsHermes(a));
        var manageHermes = installedAgents.Any(ActiveAgentStore.IsHermes);
        return (openClawInstalled && hasOpenClaw, manageHermes);
    }

    /// <summary>
    /// Adoption happens only when the process was launched by NorvaNo and its log shows no
    /// agent-secret warning. Every other combination asks for a heal restart.
    /// </summary>
    internal static OpenClawAdoptionAction DecideAdoption(bool ownedByNorvaNo, bool logShowsAgentSecretWarning)
    {
        if (!ownedByNorvaNo || logShowsAgentSecretWarning)
            return OpenClawAdoptionAction.HealRestart;
        return OpenClawAdoptionAction.Adopt;
    }

    /// <summary>
    /// Returns true only when the config was rewritten and then verified. That flag later adds a
    /// reload wait for an already running OpenClaw. A failed write or re-verify returns false, so
    /// no wait follows.
    /// </summary>
    internal bool PrepareOpenClawConfigIfNeeded(bool manageOpenClaw, string? adminKey, string gatewayUrl)
    {
        if (!manageOpenClaw)
            return false;

        // The preserved-state re-apply runs unconditionally; VerifyConfig decides whether the
        // config must be rewritten, and an unchanged-but-suspect config only surfaces a warning.
        _configOps.RepairOpenClawConfig(adminKey, _dataRoot);
        var verify = _configOps.VerifyConfig(gatewayUrl);
        if (verify.ok)
        {
            if (!string.IsNullOrWhiteSpace(verify.message))
                ReportStatus($"OpenClaw configuration warning: {verify.message}");
            return false;
        }

        ReportStatus("Preparing OpenClaw configuration...");
        var configWrite = _configOps.WriteConfig(gatewayUrl, _configOps.DetectInstallMode());
        if (!configWrite.ok)
        {
            ReportStatus($"Config write failed: {configWrite.message}");
            return false;
        }
        var configVerify = _configOps.VerifyConfig(gatewayUrl);
        if (!configVerify.ok)
        {
            ReportStatus($"Config verification failed after rewrite: {configVerify.message}");
            return false;
        }
        return true;
    }

    internal async Task<OpenClawBootResult> StartOpenClawEagerlyAsync(
        string gatewayUrl,
        bool openClawConfigUpdated,
        CancellationToken ct)
    {
        try
        {
            ReportStatus(StatusSubject.OpenClaw, "Checking OpenClaw...");
            _bootOps.RefreshEnvironment();
            // The binary is resolved before the running check, but a null result matters only in
            // the not-running branch.
            var openClawBinary = _bootOps.ResolveBinary();

            // Config repair is best-effort: a failed rewrite is reported and the boot continues.
            if (!_bootOps.VerifyConfig().Item1)
            {
                ReportStatus(StatusSubject.OpenClaw, "Repairing OpenClaw configuration...");
                var configWrite = _bootOps.WriteConfig(gatewayUrl, _bootOps.DetectInstallMode());
                if (!configWrite.ok)
                {
                    ReportStatus(StatusSubject.OpenClaw, $"Config repair failed: {configWrite.message}");
                }
                else
                {
                    openClawConfigUpdated = true;
                }
            }

            // Lifecycle: health → AT MOST ONE corrective action → confirm-or-report. A start
            // that cannot be confirmed resolves UNHEALTHY with the underlying reason, never silent.
            var outcome = AgentBootOutcome.Healthy;
            string? detail = null;
            if (await _bootOps.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.OpenClaw, "OpenClaw already running");
                if (openClawConfigUpdated)
                {
                    ReportStatus(StatusSubject.OpenClaw, "Waiting for OpenClaw to reload configuration...");
                    // This fixed 3 s pause gives a running OpenClaw time to pick up the rewritten
                    // config before the adoption check. The pause is cancellable.
                    await Task.Delay(3000, ct).ConfigureAwait(false);
                }

                // Ownership/log-content boot heal: a self-observed log signal, not a probe verdict.
                var launchedByNorvaNo = _bootOps.IsLaunchedByNorvaNo();
                // The log tail is read only for an owned process. An externally started one
                // already leads to a heal restart whatever the log says.
                var logShowsAgentSecretWarning = launchedByNorvaNo
                                                 && _bootOps.GatewayLogTailHasAgentSecretWarning();
                if (DecideAdoption(launchedByNorvaNo, logShowsAgentSecretWarning)
                    == OpenClawAdoptionAction.HealRestart)
                {
                    ReportStatus(StatusSubject.OpenClaw,
                        launchedByNorvaNo
                            ? "OpenClaw is running without the NorvaNo bridge secret; restarting once to inject it..."
                            : "Adopting an externally-started OpenClaw; restarting once so the NorvaNo bridge secret is injected...");
                    var healRestart = await _bootOps.RestartAsync(
                        _bootOps.DetectInstallMode(),
                        msg => ReportStatus(StatusSubject.OpenClaw, msg),
                        ct).ConfigureAwait(false);
                    ReportStatus(StatusSubject.OpenClaw, healRestart.ok
                        ? "OpenClaw restarted with the NorvaNo bridge secret."
                        : $"OpenClaw not healed: {healRestart.detail}");
                    if (!healRestart.ok)
                    {
                        outcome = AgentBootOutcome.Unhealthy;
                        detail = healRestart.detail;
                    }
                }
            }
            else if (openClawBinary != null)
            {
                ReportStatus(StatusSubject.OpenClaw, "Starting OpenClaw...");
                var start = _bootOps.TryStartDetailed(openClawBinary, msg => ReportStatus(StatusSubject.OpenClaw, msg));
                if (!start.Started)
                {
                    detail = start.Describe();
                    ReportStatus(StatusSubject.OpenClaw, $"OpenClaw failed to start: {detail}");
                    outcome = AgentBootOutcome.Unhealthy;
                }
                else
                {
                    var confirmed = false;
                    var deadline = DateTime.UtcNow + AgentRuntimeHealthDefaults.StartupTimeout;
                    // Polls every 2 s until the deadline passes. Cancellation during the delay or
                    // probe throws and is rethrown below. If the loop exits on the ct check
                    // instead, the result is unhealthy.
                    while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                    {
                        if (await _bootOps.IsRunningAsync(ct).ConfigureAwait(false))
                        {
                            ReportStatus(StatusSubject.OpenClaw, "OpenClaw started");
                            confirmed = true;
                            break;
                        }
                        await Task.Delay(2000, ct).ConfigureAwait(false);
                    }
                    if (!confirmed)
                    {
                        outcome = AgentBootOutcome.Unhealthy;
                        detail = $"OpenClaw did not become healthy within {AgentRuntimeHealthDefaults.StartupTimeout.TotalSeconds:0} seconds.";
                    }
                }
            }
            else
            {
                outcome = AgentBootOutcome.Unhealthy;
                detail = "OpenClaw binary not found.";
            }

            // The model check runs whatever the boot outcome was. An OpenClaw that failed to start
            // still reports whether model setup is needed.
            bool modelConfigNeeded = false;
            ReportStatus(StatusSubject.OpenClaw, "Checking AI model configuration...");
            var modelStatus = _bootOps.GetModelStatus(_bootOps.DetectInstallMode());
            if (!modelStatus.IsFullyConfigured)
            {
                modelConfigNeeded = true;
                if (string.IsNullOrWhiteSpace(modelStatus.DefaultModel))
                    ReportStatus(StatusSubject.OpenClaw, "No AI model configured. You will be prompted to select one.");
                else
                    ReportStatus(StatusSubject.OpenClaw, $"AI model '{modelStatus.DefaultModel}' needs API key for: {string.Join(", ", modelStatus.MissingProviders)}");
                ReportStatus(StatusSubject.OpenClaw, "Loading available AI models...");
                var providers = await _bootOps.GetKnownProvidersAsync().ConfigureAwait(false);
                // LoadedProviders is assigned only when configuration is incomplete. Otherwise it
                // keeps its earlier value, which starts as empty.
                LoadedProviders = providers;
            }
            else
            {
                ReportStatus(StatusSubject.OpenClaw, $"AI model configured: {modelStatus.DefaultModel}");
            }

            return new OpenClawBootResult(OpenClawBootHealth(outcome, detail), modelConfigNeeded);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportStatus(StatusSubject.OpenClaw, $"OpenClaw eager-start skipped: {ex.Message}");
            // Skipped carries no health row and ModelConfigNeeded false. Startup then shows no
            // OpenClaw row and opens the plain dashboard.
            return OpenClawBootResult.Skipped;
        }
    }

    /// <summary>Boot-time health row for OpenClaw.</summary>
    private static AgentBootHealth OpenClawBootHealth(AgentBootOutcome outcome, string? detail = null)
        => new() { AgentId = "openclaw", DisplayName = "OpenClaw", Outcome = outcome, Detail = detail };

    internal async Task<AgentBootHealth?> StartHermesEagerlyAsync(CancellationToken ct)
    {
        try
        {
            // The hardening posture is written before the running check, so an already running
            // Hermes still gets its configuration repaired.
            var hardening = HermesMcpConfigWriter.WriteHardeningPosture();
            if (hardening.Applied)
                ReportStatus(StatusSubject.Hermes, "Repaired Hermes configuration drift.");
            else if (hardening.Warning is { } warning)
                ReportStatus(StatusSubject.Hermes, warning);
            ReportStatus(StatusSubject.Hermes, "Checking Hermes...");
            if (await _hermesSupervisor.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.Hermes, "Hermes already running");
                return HermesBootHealth(AgentBootOutcome.Healthy);
            }
            ReportStatus(StatusSubject.Hermes, "Starting Hermes...");
            var start = await _hermesSupervisor.StartAsync(msg => ReportStatus(StatusSubject.Hermes, msg), ct).ConfigureAwait(false);
            ReportStatus(StatusSubject.Hermes, start.Success ? "Hermes started" : $"Hermes failed to start: {start.Error}");
            return HermesBootHealth(start.Success ? AgentBootOutcome.Healthy : AgentBootOutcome.Unhealthy,
                start.Success ? null : start.Error);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Eager-start is best-effort: a throw here must not abort the GUI/TUI
            // startup that already verified health. No health to report → row keeps
            // its baseline probe-driven feed.
            ReportStatus(StatusSubject.Hermes, $"Hermes eager-start skipped: {ex.Message}");
            // Null means no boot row for Hermes, which is different from an Unhealthy row.
            return null;
        }
    }

    /// <summary>Boot-time health row for Hermes.</summary>
    private static AgentBootHealth HermesBootHealth(AgentBootOutcome outcome, string? detail = null)
        => new() { AgentId = "hermes", DisplayName = "Hermes", Outcome = outcome, Detail = detail };

    /// <summary>
    /// Boot starts local inference only for the explicitly completed automated installation path,
    /// never merely because the Ollama binary is present. This keeps a selected cloud agent free of
    /// background local serving while making a completed local installation immediately reachable.
    /// </summary>
    internal static bool ResolveOllamaBootPlan(LocalFastPathStateFile? state, OllamaInstallKind kind)
        => state is { Status: "completed", Path: "automated-ollama" }
           && kind == OllamaInstallKind.NorvaNoManaged;

    internal async Task StartOllamaEagerlyAsync(CancellationToken ct)
    {
        try
        {
            var fastPathState = await _fastPathStateResolver(ct).ConfigureAwait(false);
            // This is checked before detection so that detection only runs when the recorded state
            // can qualify. ResolveOllamaBootPlan repeats the state test together with the install
            // kind.
            if (fastPathState is not { Status: "completed", Path: "automated-ollama" })
                return;
            var detection = await _ollamaDetectionResolver(ct).ConfigureAwait(false);
            if (!ResolveOllamaBootPlan(fastPathState, detection.Kind))
                return;

            ReportStatus(StatusSubject.Ollama, "Checking local model server...");
            // An already running server is left alone. The local model server never adds an agent
            // health row; it only reports status.
            if (await _ollamaSupervisor.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.Ollama, "Local model server already running");
                return;
            }

            ReportStatus(StatusSubject.Ollama, "Starting local model server...");
            var start = await _ollamaSupervisor.StartAsync(
                message => ReportStatus(StatusSubject.Ollama, message),
                ct).ConfigureAwait(false);
            ReportStatus(
                StatusSubject.Ollama,
                start.Success ? "Local model server started" : $"Local model server failed to start: {start.Error}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportStatus(StatusSubject.Ollama, $"Local model server eager-start skipped: {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Targeted restart seams (consumed by the dashboard adapter).
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The restart operations over this Core's own service processes; defaults to the
    /// OS-level implementation. Separate methods — never one undifferentiated
    /// "kill everything" hammer.
    /// </summary>
    private IServiceRestartOps RestartOps => _restartOps ??= new DefaultServiceRestartOps(this);

    /// <summary>
    /// Restarts the Gateway by rotating the core service pair. Returns a skipped outcome
    /// when another restart is already in progress.
    /// </summary>
    public async Task<GatewayRestartOutcome> RestartGatewayAsync(CancellationToken ct = default)
    {
        if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
            return new GatewayRestartOutcome { Status = ServiceRestartStatus.SkippedAlreadyInProgress };

        try
        {
            return await RestartGatewayInnerAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _restartGate.Release();
        }
    }

    internal async Task<GatewayRestartOutcome> RestartGatewayInnerAsync(CancellationToken ct)
    {
        ReportStatus("Restarting Gateway...");
        var coreOutcome = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
        return coreOutcome.Gateway;
    }

    /// <summary>
    /// Restarts the Executor by rotating the core service pair; the outcome also carries
    /// the Gateway's restart status.
    /// </summary>
    public async Task<ServiceRestartOutcome> RestartExecutorAsync(CancellationToken ct = default)
    {
        if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
            return new ServiceRestartOutcome { Status = ServiceRestartStatus.SkippedAlreadyInProgress };

        try
        {
            return await RestartExecutorInnerAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _restartGate.Release();
        }
    }

    internal async Task<ServiceRestartOutcome> RestartExecutorInnerAsync(CancellationToken ct)
    {
        ReportStatus("Restarting Executor...");
        var coreOutcome = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
        // A copy of the Executor outcome with the Gateway's status added. The Executor's own
        // status and detail are unchanged.
        return coreOutcome.Executor with { GatewayStatus = coreOutcome.Gateway.Status };
    }

    private async Task<(GatewayRestartOutcome Gateway, ServiceRestartOutcome Executor)>
        RestartCorePairInnerAsync(CancellationToken ct)
    {
        var ops = RestartOps;
        ops.KillControlApp();

        // In dev mode a stale SPA proxy dev server may still hold the dev port. It is not one
        // of our launcher-owned services, so it is stopped here, and only in dev mode.
        // Spawn-parentage-gated inside KillSpaProxyDevServer.
        if (ops.DevMode)
        {
            var staleWebServers = ops.KillSpaProxyDevServer();
            if (staleWebServers > 0)
                ReportStatus($"Stopped the stale dev client ({staleWebServers}).");
        }

        // The Executor is stopped before the Gateway, and later started before it, matching the
        // order RunAsync uses.
        var executorStopped = ops.StopExecutor();
        var gatewayStopped = ops.StopGateway();
        // If either process did not confirm exit, nothing is rotated or started. The old channel
        // stays in place, and both outcomes report Failed with the same detail.
        if (!executorStopped || !gatewayStopped)
        {
            const string stopFailure = "Core channel rotation was refused because an owned process did not confirm exit.";
            return (
                new GatewayRestartOutcome { Status = ServiceRestartStatus.Failed, Detail = stopFailure },
                new ServiceRestartOutcome { Status = ServiceRestartStatus.Failed, Detail = stopFailure });
        }

        // Only after both owners are gone can a new channel generation become authoritative.
        ops.RotateChannelGeneration();
        var executorStarted = ops.TryStartExecutor();
        var gatewayStarted = ops.TryStartGateway();
        // The health waits run one after the other: Executor first with up to 15 s, then Gateway
        // with up to 30 s. A full restart can therefore take about 45 s before outcomes are built.
        var executorHealthy = executorStarted && await ops.WaitExecutorHealthyAsync(ct).ConfigureAwait(false);
        var gatewayHealthy = gatewayStarted && await ops.WaitGatewayHealthyAsync(ct).ConfigureAwait(false);
        // Boot/reconcile only adopt a PAIR. A lone Executor adopted against a stopped Gateway
        // runs silently degraded forever (no Gateway, no channel to repair).
        var cleanupConfirmed = true;
        // Only the Gateway's health decides whether the pair is kept. If it is unhealthy, both
        // processes are stopped again and the Executor is forced to unhealthy, even if it proved
        // health on its own.
        if (!gatewayHealthy)
        {
            var executorStoppedAgain = ops.StopExecutor();
            var gatewayStoppedAgain = ops.StopGateway();
            cleanupConfirmed = executorStoppedAgain && gatewayStoppedAgain;
            // The channel is released only when both processes confirmed exit. A process that may
            // still be alive keeps the credentials it was started with.
            if (cleanupConfirmed) ops.ReleaseChannelGeneration();
            executorHealthy = false;
        }

        // Worked outcomes. If the Gateway started but is unhealthy and cleanup succeeded, the
        // Gateway is RestartedUnhealthy and the Executor is Failed. If cleanup was refused, both are
        // Failed. If both are healthy, both are RestartedHealthy.
        var gateway = new GatewayRestartOutcome
        {
            Status = !cleanupConfirmed || !gatewayStarted
                ? ServiceRestartStatus.Failed
                : gatewayHealthy
                    ? ServiceRestartStatus.RestartedHealthy
                    : ServiceRestartStatus.RestartedUnhealthy,
            Detail = !cleanupConfirmed
                ? "Gateway was unhealthy and an owned core process did not confirm exit; channel state was retained."
                : gatewayStarted
                    ? gatewayHealthy ? null : "Gateway did not prove authenticated health within timeout."
                    : "Gateway executable not found or failed to launch."
        };
        var executor = new ServiceRestartOutcome
        {
            Status = !cleanupConfirmed || !executorStarted || !gatewayHealthy
                ? ServiceRestartStatus.Failed
                : executorHealthy
                ? ServiceRestartStatus.RestartedHealthy
                : ServiceRestartStatus.RestartedUnhealthy,
            Detail = !cleanupConfirmed
                ? "Core-pair cleanup was refused because an owned process did not confirm exit."
                : !gatewayHealthy
                ? "Executor was stopped because the Gateway did not prove authenticated health."
                : executorStarted
                ? executorHealthy ? null : "Executor did not prove authenticated health within timeout."
                : "Executor executable not found or failed to launch."
        };
        return (gateway, executor);
    }

    /// <summary>
    /// Kills the MCP bridge child processes and returns how many were killed, or -1 when
    /// another restart is already in progress.
    /// </summary>
    public int RestartMcpBridge()
    {
        // A synchronous zero-timeout try. -1 marks a skip so it cannot be confused with a kill
        // count of 0.
        if (!_restartGate.Wait(0))
            return -1;
        try
        {
            return RestartOps.KillMcpBridgeChildren();
        }
        finally
        {
            _restartGate.Release();
        }
    }

    public async Task<RestartAllOutcome> RestartAllAsync(CancellationToken ct = default)
    {
        if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
            return new RestartAllOutcome { SkippedAlreadyInProgress = true };

        try
        {
            var ops = RestartOps;

            // Restart each installed agent independently — one agent failing or being
            // unhealthy must not block sibling agents.
            var agents = new List<AgentRestartResult>();
            // Agents are restarted one at a time, before the core pair. RestartAgentAsync turns
            // each failure except caller cancellation into a result row, so later agents still
            // run.
            foreach (var agentId in ops.InstalledAgents())
            {
                ReportStatus("Restarting " + agentId + "...");
                agents.Add(await ops.RestartAgentAsync(agentId, ct).ConfigureAwait(false));
            }

            // The MCP bridge children are killed only after the core pair rotation returns,
            // whatever its outcome.
            var coreOutcome = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);

            var mcpBridgeKilled = ops.KillMcpBridgeChildren();

            return new RestartAllOutcome
            {
                Gateway = coreOutcome.Gateway,
                Executor = coreOutcome.Executor,
                McpBridgeKilled = mcpBridgeKilled,
                Agents = agents
            };
        }
        finally
        {
            _restartGate.Release();
        }
    }

    public void Dispose()
    {
        // Services are stopped before their launchers are disposed. The gates are disposed last,
        // after every gated call in this method.
        StopCoreServices();
        _gatewayLauncher?.Dispose();
        _executorLauncher?.Dispose();
        _agentLogPruner.Dispose();
        _restartGate.Dispose();
        _ensureGate.Dispose();
    }

    /// <summary>
    /// Retires only service-core-owned runtime services. Agent/provider runtimes are
    /// intentionally not part of NorvaNo's Quit; use explicit Stop All when an agent
    /// must be retired too.
    /// </summary>
    public bool StopCoreServices()
    {
        // A launcher that was never created counts as stopped. The channel is disposed only when
        // both stops confirm, and the return value reports that same condition.
        var executorStopped = _executorLauncher?.Stop() ?? true;
        var gatewayStopped = _gatewayLauncher?.Stop() ?? true;
        if (executorStopped && gatewayStopped)
            DisposeCoreChannel();
        return executorStopped && gatewayStopped;
    }

    private void RotateCoreChannelGeneration()
    {
        // Refuses while either launcher owns a live process, so a live peer never loses the
        // channel it authenticated with.
        if ((_executorLauncher?.HasOwnedLiveProcess ?? false) ||
            (_gatewayLauncher?.HasOwnedLiveProcess ?? false))
        {
            throw new InvalidOperationException("Cannot rotate the core channel while an owned peer is alive.");
        }

        DisposeCoreChannel();
        _channelGeneration = ExecutorChannelGeneration.Create(_port);
        _coreHealthClient = _channelGeneration.CreateHealthClient(_port);
    }

    private void DisposeCoreChannel()
    {
        // The health client was created from the generation, so it is disposed first.
        _coreHealthClient?.Dispose();
        _coreHealthClient = null;
        _channelGeneration?.Dispose();
        _channelGeneration = null;
    }

    private void ReportStatus(StatusSubject subject, string message)
    {
        // Handlers run synchronously on the reporting thread. An exception from a subscriber
        // propagates into the step that reported it.
        _log.LogInformation("[{Subject}] {StartupStatus}", subject, message);
        StatusChanged?.Invoke(message);
        StatusReported?.Invoke(new StartupStatus(subject, message));
    }

    private void ReportStatus(string message)
        => ReportStatus(StatusSubject.Core, message);

    private static void TryStopOpenClaw()
    {
        try
        {
            foreach (var proc in Process.GetProcessesByName("openclaw"))
            {
                proc.Kill(entireProcessTree: true);
                proc.Dispose();
            }
        }
        catch { }
    }

    internal readonly record struct OpenClawBootResult(
        AgentBootHealth? Health,
        bool ModelConfigNeeded)
    {
        public static OpenClawBootResult Skipped => new(null, false);
    }

    internal enum OpenClawAdoptionAction
    {
        Adopt,
        HealRestart,
    }

    private sealed class DefaultServiceRestartOps : IServiceRestartOps
    {
        private readonly StartupOrchestrator owner;

        public DefaultServiceRestartOps(StartupOrchestrator owner) => this.owner = owner;

        /// <summary>
        /// Dev mode is on only when the variable equals "true", ignoring case. Unset or any other
        /// value means off.
        /// </summary>
        public bool DevMode =>
            string.Equals(
                Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"),
                "true",
                StringComparison.OrdinalIgnoreCase);

        public int KillControlApp()
            => ServiceProcessKiller.KillControlApp();

        public int KillSpaProxyDevServer()
            => ServiceProcessKiller.KillSpaProxyDevServer(ServiceProcessKiller.SpaProxyDevServerPort);

        public int KillMcpBridgeChildren()
            => ServiceProcessKiller.KillMcpBridgeChildren();

        /// <summary>
        /// A launcher that was never created counts as stopped, so rotation may proceed.
        /// </summary>
        public bool StopGateway() => owner._gatewayLauncher?.Stop() ?? true;

        public bool StopExecutor() => owner._executorLauncher?.Stop() ?? true;

        public void RotateChannelGeneration() => owner.RotateCoreChannelGeneration();

        public void ReleaseChannelGeneration() => owner.DisposeCoreChannel();

        public bool TryStartGateway()
        {
            // The launcher is created on demand. RotateChannelGeneration always runs before this
            // in the restart path, so the channel generation is set.
            owner._gatewayLauncher ??= new GatewayLauncher(owner._dataRoot, owner._port, owner._loggerFactory?.CreateLogger<GatewayLauncher>());
            return owner._gatewayLauncher.TryStart(owner._channelGeneration!.TakeGatewayBootstrap());
        }

        public Task<bool> WaitGatewayHealthyAsync(CancellationToken ct)
            => owner._coreHealthClient!.WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct);

        public bool TryStartExecutor()
        {
            owner._executorLauncher ??= new ExecutorLauncher(owner._dataRoot, owner._loggerFactory?.CreateLogger<ExecutorLauncher>());
            return owner._executorLauncher.TryStart(owner._channelGeneration!.TakeExecutorBootstrap());
        }

        public Task<bool> WaitExecutorHealthyAsync(CancellationToken ct)
            => owner._coreHealthClient!.WaitForExecutorAsync(TimeSpan.FromSeconds(15), ct);

        public IReadOnlyList<string> InstalledAgents()
            => owner._installedAgentsResolver();

        public async Task<AgentRestartResult> RestartAgentAsync(string agentId, CancellationToken ct)
        {
            // Restart ONLY the given installed agent through its own supervisor; peers are
            // never enumerated or killed.
            try
            {
                // Any id for which IsHermes is false goes to a fresh OpenClaw supervisor. Only the
                // named agent is restarted.
                IAgentRuntimeSupervisor supervisor = ActiveAgentStore.IsHermes(agentId)
                    ? owner._hermesSupervisor
                    : new OpenClawRuntimeSupervisor();

                // Pre-restart log hygiene: prune agent logs before each fresh start.
                owner._agentLogPruner.PruneOnAgentStart();

                // Progress messages from the agent supervisor are reported under the Core subject.
                var (ok, error) = await supervisor
                    .RestartAsync(msg => owner.ReportStatus(msg), ct)
                    .ConfigureAwait(false);
                return new AgentRestartResult { AgentId = agentId, Success = ok, Error = error };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new AgentRestartResult { AgentId = agentId, Success = false, Error = ex.Message };
            }
        }
    }
}
