/*
 * Boots and restarts the launcher's core process pair (a gateway and an executor joined by a
 * private channel generation), then the agent runtimes and an optional local Ollama server.
 * RunAsync resolves the admin secret, rotates the channel, starts the executor and then the
 * gateway, and checks gateway health. It then starts OpenClaw, Hermes and Ollama concurrently and
 * builds the bootstrap URL. Every restart entry point and the activation guard take one shared
 * semaphore with a zero timeout, so a second concurrent request is skipped instead of queued. Pair
 * restarts always stop both peers before rotating the channel and starting them again, and all
 * progress text goes out through ReportStatus to two events.
 */
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Core;

public sealed class StartupOrchestrator : IDisposable, IServiceRestartController
{
    private readonly string _dataRoot;
    private readonly int _port;
    /// <summary>
    /// Resolves the active agent id. By default it reads ActiveAgentStore under the data root on
    /// every call. When a test injects it, it also stands in for the installed-agent set.
    /// </summary>
    private readonly Func<string> _activeAgentResolver;
    /// <summary>
    /// Yields the installed agent ids that drive the boot plan in RunAsync and the per-agent loop
    /// in RestartAllAsync.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _installedAgentsResolver;
    private readonly IOpenClawConfigOps _configOps;
    private readonly IOpenClawBootOps _bootOps;
    private readonly IAgentRuntimeSupervisor _hermesSupervisor;
    /// <summary>
    /// Supervises the local model server. When not injected, it shares the detection resolver and
    /// takes its server settings from ResolveBootOllamaServerSettings.
    /// </summary>
    private readonly OllamaSupervisor _ollamaSupervisor;
    private readonly Func<CancellationToken, Task<OllamaDetectionResult>> _ollamaDetectionResolver;
    private readonly Func<CancellationToken, Task<LocalFastPathStateFile>> _fastPathStateResolver;
    /// <summary>
    /// The launchers are null until RunAsync creates them. Restart ops create them on demand when a
    /// restart runs first.
    /// </summary>
    private GatewayLauncher? _gatewayLauncher;
    private ExecutorLauncher? _executorLauncher;
    /// <summary>
    /// The current channel generation and its health client, replaced together by
    /// RotateCoreChannelGeneration and nulled together by DisposeCoreChannel. A null health client
    /// means no channel is active.
    /// </summary>
    private ExecutorChannelGeneration? _channelGeneration;
    private CoreChannelHealthClient? _coreHealthClient;
    /// <summary>
    /// Single-flight gate shared by RestartGatewayAsync, RestartExecutorAsync, RestartMcpBridge,
    /// RestartAllAsync and the activation guard. It is always acquired with a zero timeout, so a
    /// busy gate means skip, not wait.
    /// </summary>
    private readonly SemaphoreSlim _restartGate = new(1, 1);
    /// <summary>
    /// Injected restart ops, or null until the RestartOps property fills it with a
    /// DefaultServiceRestartOps bound to this instance.
    /// </summary>
    private IServiceRestartOps? _restartOps;
    /// <summary>
    /// Keeps overlapping activation checks apart: a second EnsureCoreServicesAsync caller returns
    /// at once while one check runs.
    /// </summary>
    private readonly SemaphoreSlim _ensureGate = new(1, 1);
    /// <summary>
    /// Set only at the end of a successful RunAsync, so the activation guard stays inert after a
    /// failed boot. It is volatile because the guard may read it from another thread.
    /// </summary>
    private volatile bool _initialRunCompleted;

    /// <param name="dataRoot">Launcher data directory.</param>
    /// <param name="port">Gateway port.</param>
    public StartupOrchestrator(string dataRoot, int port = 5100)
        : this(dataRoot, port, activeAgentResolver: null, configOps: null, hermesSupervisor: null, installedAgentsResolver: null, ollamaSupervisor: null, ollamaDetectionResolver: null, fastPathStateResolver: null)
    {
    }

    /// <summary>
    /// Test seam: injects instance-scoped active-agent and config-ownership ops so tests
    /// bind to an isolated data directory instead of the shared machine singletons.
    /// </summary>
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
        IOpenClawBootOps? bootOps = null)
    {
        // Validated first because the default resolvers below capture _dataRoot and only read it
        // later.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _restartOps = restartOps;
        _dataRoot = dataRoot;
        _port = port;
        // The default lambda reads the store on each call, so a change of active agent on disk is
        // seen by the next boot or restart.
        _activeAgentResolver = activeAgentResolver ?? (() => ActiveAgentStore.Read(_dataRoot));
        // Boot plan: the injected single-agent resolver also overrides the installed-set
        // resolver (existing tests predate multi-agent boot); an explicit installed-set seam
        // wins, then a singular seam lifts, then the disk-backed installed set.
        _installedAgentsResolver = installedAgentsResolver
            ?? (activeAgentResolver is not null
                ? () => [_activeAgentResolver()]
                : () => ActiveAgentStore.ReadInstalled(_dataRoot));
        // Production defaults for config and boot operations. Tests swap these for instance-scoped
        // fakes.
        _configOps = configOps ?? new DefaultOpenClawConfigOps();
        _bootOps = bootOps ?? new DefaultOpenClawBootOps();
        _hermesSupervisor = hermesSupervisor ?? new HermesRuntimeSupervisor(_dataRoot);
        // The detector is constructed in all cases, but its DetectAsync is bound only when no
        // detection resolver was injected.
        var ollamaDetector = new OllamaDetector(_dataRoot);
        _ollamaDetectionResolver = ollamaDetectionResolver ?? ollamaDetector.DetectAsync;
        // Static lambda: the default reads the machine-wide fast-path store, with no instance
        // state captured.
        _fastPathStateResolver = fastPathStateResolver
            ?? (static ct => LocalFastPathStore.ReadAsync(ct));
        // The default supervisor gets the same detection resolver the boot plan uses, so an
        // injected detection fake also steers the default supervisor.
        _ollamaSupervisor = ollamaSupervisor ?? new OllamaSupervisor(
            _dataRoot,
            _ollamaDetectionResolver,
            ResolveBootOllamaServerSettings);
    }

    /// <summary>
    /// Supplies server settings synchronously, blocking on the async store read because the
    /// supervisor takes a plain Func. A null state, a missing recommendation or any exception all
    /// yield default ServerResourceSettings, so reading settings never stops the server from
    /// starting.
    /// </summary>
    private static ServerResourceSettings ResolveBootOllamaServerSettings()
    {
        try
        {
            var state = LocalFastPathStore.ReadAsync().GetAwaiter().GetResult();
            return state?.Recommendation?.ServerSettings ?? new ServerResourceSettings();
        }
        catch
        {
            return new ServerResourceSettings();
        }
    }

    /// <summary>
    /// Stays null until RunAsync reaches Ready. It is built from the admin key and port, with the
    /// setup-model path appended when model configuration is needed.
    /// </summary>
    public string? BootstrapUrl { get; private set; }
    public string? AdminKey { get; private set; }
    /// <summary>
    /// Starts empty and is replaced only when the OpenClaw boot finds the model configuration
    /// incomplete.
    /// </summary>
    public IReadOnlyList<KnownProviderEntry> LoadedProviders { get; private set; } = Array.Empty<KnownProviderEntry>();

    /// <summary>
    /// Both events fire, in this order, on every ReportStatus call. StatusChanged carries only the
    /// text, while StatusReported also carries the subject.
    /// </summary>
    public event Action<string>? StatusChanged;
    public event Action<StartupStatus>? StatusReported;

    /// <summary>
    /// Boots in a fixed order: environment and secrets, agent boot plan, OpenClaw config, fresh
    /// channel, executor, gateway, gateway health recheck, then the three optional runtimes
    /// concurrently. Secret failures return before any process starts, and gateway failures stop
    /// the pair and release the channel. Only caller cancellation escapes from the optional runtime
    /// starts.
    /// </summary>
    public async Task<StartupResult> RunAsync(CancellationToken ct = default)
    {
        PrerequisiteDetector.EnrichPathForMacOS();
        // The secret-store key is exported to this process's environment before any child starts,
        // so launched processes can inherit it.
        var secretStoreKey = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_dataRoot);
        Environment.SetEnvironmentVariable("NORVANO_SECRETSTORE_KEY", secretStoreKey);
        ReportStatus("Resolving configuration...");
        var secret = SecretResolver.Resolve(_dataRoot);
        // Nothing has been launched yet, so this failure needs no cleanup.
        if (!secret.Success)
            return new StartupResult { Success = false, Error = secret.Error, DiagnosticHint = secret.DiagnosticHint };

        // A successful resolve is relied on to carry an admin key.
        var adminKey = secret.AdminKey!;
        var gatewayUrl = $"http://localhost:{_port}";
        // Example: an installed list holding one Hermes id and one other id gives (true, true)
        // when OpenClaw install artifacts exist, and (false, true) when they do not.
        var agentBoot = ResolveAgentBootPlan(
            _installedAgentsResolver(),
            OpenClawInstallDetector.HasInstallArtifacts());
        var manageOpenClaw = agentBoot.ManageOpenClaw;
        var manageHermes = agentBoot.ManageHermes;
        // Runs whatever the plan says, so a bridge secret exists before any agent or core process
        // is started.
        OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(_dataRoot);
        // True only when the config had to be rewritten and then verified.
        // StartOpenClawEagerlyAsync uses it to wait for a running instance to reload.
        var openClawConfigUpdated = PrepareOpenClawConfigIfNeeded(manageOpenClaw, adminKey, gatewayUrl);

        // Rotation must come before the launchers are built: it throws if an owned peer from
        // earlier launchers is still alive. It also creates the health client used by every wait
        // below.
        RotateCoreChannelGeneration();
        _gatewayLauncher = new GatewayLauncher(_dataRoot, _port);
        _executorLauncher = new ExecutorLauncher(_dataRoot);

        // Start executor first - gateway's executor health client needs it running
        await StartExecutorAsync(ct).ConfigureAwait(false);

        // Start gateway supervisor
        var startResult = await StartGatewayAsync(ct).ConfigureAwait(false);
        // A non-null result is a failure. The executor may already be running, so the pair is
        // stopped and the channel released before returning.
        if (startResult is not null)
        {
            StopCoreServices();
            return startResult;
        }

        // Wait for gateway /health
        ReportStatus("Verifying gateway health...");
        // StartGatewayAsync has already waited for health once. This second 30-second check
        // catches a gateway that dropped between the two and reports it as lost health.
        var gatewayHealthy = await _coreHealthClient!.WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        if (!gatewayHealthy)
        {
            StopCoreServices();
            return new StartupResult
            {
                Success = false,
                Error = "Gateway lost health during startup",
                DiagnosticHint = "Check the Gateway logs in the data directory."
            };
        }

        // Each eager start turns its own non-cancellation failures into status messages and a
        // skipped or unhealthy result, so one failing runtime does not stop the others or the
        // boot.
        var openClawHealthTask = manageOpenClaw
            ? StartOpenClawEagerlyAsync(gatewayUrl, openClawConfigUpdated, ct)
            : Task.FromResult(OpenClawBootResult.Skipped);

        var hermesHealthTask = manageHermes
            ? StartHermesEagerlyAsync(ct)
            : Task.FromResult<AgentBootHealth?>(null);

        // Ollama runs on every boot attempt. Its own state check decides whether anything is
        // started.
        var ollamaHealthTask = StartOllamaEagerlyAsync(ct);

        // Only caller cancellation is rethrown by the three starts. After WhenAll the awaits below
        // just read completed results.
        await Task.WhenAll(openClawHealthTask, hermesHealthTask, ollamaHealthTask).ConfigureAwait(false);

        var openClawBoot = await openClawHealthTask.ConfigureAwait(false);
        var hermesHealth = await hermesHealthTask.ConfigureAwait(false);
        var modelConfigNeeded = openClawBoot.ModelConfigNeeded;
        var agentHealth = new List<AgentBootHealth>();
        // A skipped OpenClaw start carries null health and a skipped Hermes start returns null, so
        // neither adds an entry to the reported health list.
        if (openClawBoot.Health is not null) agentHealth.Add(openClawBoot.Health);
        if (hermesHealth is not null) agentHealth.Add(hermesHealth);

        // When models still need configuring, the bootstrap link opens the setup page. Otherwise
        // it uses the default path from GatewayUriBuilder.
        var bootstrapPath = modelConfigNeeded ? "/admin/setup-model" : null;
        BootstrapUrl = GatewayUriBuilder.BuildBootstrapUri(adminKey, _port, bootstrapPath).AbsoluteUri;
        AdminKey = adminKey;

        ReportStatus("Ready");
        // Set only after Ready is reported, which arms the activation guard in
        // EnsureCoreServicesAsync.
        _initialRunCompleted = true;
        return new StartupResult { Success = true, ModelConfigurationNeeded = modelConfigNeeded, AgentHealth = agentHealth };
    }

    /// <summary>
    /// Returns null when the gateway launched and proved health within 30 seconds. Otherwise it
    /// returns a failure result and leaves cleanup to the caller.
    /// </summary>
    private async Task<StartupResult?> StartGatewayAsync(CancellationToken ct)
    {
        ReportStatus("Starting Gateway...");

        // Launches the gateway with the gateway bootstrap from the current channel generation.
        // This needs RotateCoreChannelGeneration to have run first.
        if (!_gatewayLauncher!.TryStart(_channelGeneration!.TakeGatewayBootstrap()))
        {
            var startupFailure = new StartupResult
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
            return startupFailure;
        }

        ReportStatus("Waiting for Gateway to become healthy...");
        var healthy = await _coreHealthClient!.WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct)
            .ConfigureAwait(false);
        if (!healthy)
        {
            return new StartupResult
            {
                Success = false,
                Error = "Gateway did not become healthy within 30 seconds",
                DiagnosticHint = "Check the Gateway logs in the data directory."
            };
        }

        ReportStatus("Gateway started (authenticated supervisor channel)");
        return null; // success
    }

    /// <summary>
    /// Executor failures are not fatal. Each branch only reports status and returns, so the gateway
    /// still starts and only tool execution is affected.
    /// </summary>
    private async Task StartExecutorAsync(CancellationToken ct)
    {
        ReportStatus("Starting Executor...");

        // Launches with the executor bootstrap from the same generation the gateway will use.
        if (!_executorLauncher!.TryStart(_channelGeneration!.TakeExecutorBootstrap()))
        {
            var message = _executorLauncher.LastStartOutcome switch
            {
                CoreProcessStartOutcome.BinaryNotFound => "Executor executable not found - tool execution disabled",
                CoreProcessStartOutcome.ExitedDuringBootstrap => "Executor exited before private bootstrap completed - tool execution disabled",
                _ => "Executor process failed to launch - tool execution disabled"
            };
            ReportStatus(message);
            return;
        }

        // Waits up to 15 seconds for authenticated executor health. The result only changes the
        // status text reported.
        var healthy = await _coreHealthClient!.WaitForExecutorAsync(TimeSpan.FromSeconds(15), ct)
            .ConfigureAwait(false);
        ReportStatus(healthy
            ? "Executor started (authenticated native IPC)"
            : "Executor failed to become healthy - tool execution may not work");
    }

    /// <summary>
    /// Service-activation guard (packet-run Track D). NorvaNo can be
    /// re-activated while its core pair is down, such as after macOS sleep. After the
    /// initial run, restart the core pair once through the single-flight restart gate
    /// when either peer fails its authenticated health check.
    /// </summary>
    public async Task EnsureCoreServicesAsync(CancellationToken ct = default)
    {
        // Before the first successful RunAsync there is no pair to heal, so activation checks do
        // nothing.
        if (!_initialRunCompleted)
            return;
        // A zero timeout means an overlapping activation call returns at once instead of queueing
        // a second check.
        if (!await _ensureGate.WaitAsync(0, ct).ConfigureAwait(false))
            return;
        try
        {
            // A null health client counts as unhealthy, so a pair whose channel was released is
            // restarted here.
            var gatewayHealthy = _coreHealthClient is not null && await _coreHealthClient.IsGatewayHealthyAsync(ct).ConfigureAwait(false);
            var executorHealthy = _coreHealthClient is not null && await _coreHealthClient.IsExecutorHealthyAsync(ct).ConfigureAwait(false);
            // Either peer failing restarts both, because RestartCorePairInnerAsync only ever
            // rotates and restarts the pair as a unit.
            if (!gatewayHealthy || !executorHealthy)
            {
                // Hold the restart gate only while the core pair is down; when both
                // are healthy this guard never enters it.
                if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
                    return; // a restart is already in flight; do not race it
                try
                {
                    ReportStatus("Rotating core service channel (activation)...");
                    // The pair outcome is discarded here. The guard only triggers the restart and
                    // surfaces progress through status events.
                    await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    _restartGate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportStatus($"Service health check skipped: {ex.Message}");
        }
        finally
        {
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Pure per-agent boot plan from the installed-agent set: OpenClaw manages when any
    /// installed agent uses it (so switching to an already-deployed OpenClaw still
    /// heals) *and* its install artifacts exist; Hermes manages independently when
    /// installed.  (Packet-run Track E.)
    /// </summary>
    internal static (bool ManageOpenClaw, bool ManageHermes) ResolveAgentBootPlan(
        IReadOnlyList<string> installedAgents,
        bool openClawInstalled)
    {
        // A null list throws, and an empty list gives (false, false), so no agent runtime is
        // managed.
        ArgumentNullException.ThrowIfNull(installedAgents);
        // Every id that IsHermes rejects counts as an OpenClaw user, so one such id is enough to
        // need OpenClaw.
        var openClawNeeded = installedAgents.Any(a => !ActiveAgentStore.IsHermes(a));
        var hermesNeeded = installedAgents.Any(ActiveAgentStore.IsHermes);
        // OpenClaw also needs its install artifacts. Hermes depends only on the installed list.
        return (openClawInstalled && openClawNeeded, hermesNeeded);
    }

    internal enum OpenClawAdoptionAction
    {
        Adopt,
        HealRestart
    }

    /// <summary>
    /// Adoption decision for an already-running OpenClaw gateway. A NorvaNo-launched
    /// instance is adopted as-is unless its log tail shows a missing bridge-secret warning;
    /// such an instance, and any externally-started one, is restarted once so the
    /// NorvaNo-private bridge secret is injected. Pure function.
    /// </summary>
    internal static OpenClawAdoptionAction DecideAdoption(bool ownedByNorvaNo, bool logShowsAgentSecretWarning) =>
        ownedByNorvaNo && !logShowsAgentSecretWarning
            ? OpenClawAdoptionAction.Adopt
            : OpenClawAdoptionAction.HealRestart;

    /// <summary>
    /// Returns true only when the first verify failed and both the rewrite and the second verify
    /// succeeded. Example: a config that verifies with a warning reports the warning and returns
    /// false. A failed write or a failed re-verify reports a status and also returns false. Repair
    /// always runs first when OpenClaw is managed.
    /// </summary>
    internal bool PrepareOpenClawConfigIfNeeded(bool manageOpenClaw, string adminKey, string gatewayUrl)
    {
        if (!manageOpenClaw)
            return false;

        _configOps.RepairOpenClawConfig(adminKey, _dataRoot);
        var (configOk, _, configError) = _configOps.VerifyConfig(gatewayUrl);
        if (configOk)
        {
            if (!string.IsNullOrWhiteSpace(configError))
                ReportStatus($"OpenClaw configuration warning: {configError}");
            return false;
        }

        ReportStatus("Preparing OpenClaw configuration...");
        // The install mode is detected at write time and passed to the writer together with the
        // gateway URL.
        var (cfgOk, _, wErr) = _configOps.WriteConfig(gatewayUrl, _configOps.DetectInstallMode());
        if (!cfgOk)
        {
            ReportStatus($"Config write failed: {wErr}");
            return false;
        }

        var (configOkAfter, _, configErrorAfter) = _configOps.VerifyConfig(gatewayUrl);
        if (!configOkAfter)
        {
            ReportStatus($"Config verification failed after rewrite: {configErrorAfter}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Health is null when the boot was skipped by an unexpected error. ModelConfigNeeded is true
    /// only when the model check found the configuration incomplete.
    /// </summary>
    internal readonly record struct OpenClawBootResult(
        AgentBootHealth? Health,
        bool ModelConfigNeeded)
    {
        /// <summary>
        /// The result for an unmanaged or failed-unexpectedly OpenClaw start: no health entry and
        /// no model prompt.
        /// </summary>
        public static OpenClawBootResult Skipped => new(null, false);
    }

    /// <summary>
    /// Production restart ops. It reaches into the owner's private launcher and channel fields, so
    /// restarts and RunAsync work on the same processes and the same channel generation.
    /// </summary>
    private sealed class DefaultServiceRestartOps : IServiceRestartOps
    {
        private readonly StartupOrchestrator _owner;

        public DefaultServiceRestartOps(StartupOrchestrator owner) => _owner = owner;

        /// <summary>
        /// True only for the value "true" in any letter case. An unset variable or any other value
        /// gives false.
        /// </summary>
        public bool DevMode =>
            string.Equals(Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"), "true", StringComparison.OrdinalIgnoreCase);

        public int KillControlApp() => ServiceProcessKiller.KillControlApp();

        public int KillSpaProxyDevServer() =>
            ServiceProcessKiller.KillSpaProxyDevServer(56688);

        public int KillMcpBridgeChildren() => ServiceProcessKiller.KillMcpBridgeChildren();

        /// <summary>
        /// A launcher that was never created counts as stopped, so a restart before RunAsync is not
        /// refused.
        /// </summary>
        public bool StopGateway() => _owner._gatewayLauncher?.Stop() ?? true;

        public bool StopExecutor() => _owner._executorLauncher?.Stop() ?? true;

        public void RotateChannelGeneration() => _owner.RotateCoreChannelGeneration();

        public void ReleaseChannelGeneration() => _owner.DisposeCoreChannel();

        public bool TryStartGateway()
        {
            // Creates the launcher when a restart runs before RunAsync did. The channel generation
            // must already have been rotated, because it is dereferenced without a check.
            _owner._gatewayLauncher ??= new GatewayLauncher(_owner._dataRoot, _owner._port);
            return _owner._gatewayLauncher.TryStart(_owner._channelGeneration!.TakeGatewayBootstrap());
        }

        /// <summary>
        /// Relies on RotateChannelGeneration having just created the health client. Uses the same
        /// 30-second limit as boot.
        /// </summary>
        public Task<bool> WaitGatewayHealthyAsync(CancellationToken ct) =>
            _owner._coreHealthClient!.WaitForGatewayAsync(TimeSpan.FromSeconds(30), ct);

        public bool TryStartExecutor()
        {
            // Same on-demand creation as the gateway. The bootstrap comes from the freshly rotated
            // generation.
            _owner._executorLauncher ??= new ExecutorLauncher(_owner._dataRoot);
            return _owner._executorLauncher.TryStart(_owner._channelGeneration!.TakeExecutorBootstrap());
        }

        /// <summary>
        /// Uses the same 15-second limit as boot.
        /// </summary>
        public Task<bool> WaitExecutorHealthyAsync(CancellationToken ct) =>
            _owner._coreHealthClient!.WaitForExecutorAsync(TimeSpan.FromSeconds(15), ct);

        public IReadOnlyList<string> InstalledAgents() => _owner._installedAgentsResolver();

        /// <summary>
        /// Hermes ids go to the owner's shared Hermes supervisor, and every other id gets a new
        /// OpenClawRuntimeSupervisor for this call. Errors other than caller cancellation become a
        /// failed result carrying the message, so the restart-all loop goes on to the next agent.
        /// </summary>
        public async Task<AgentRestartResult> RestartAgentAsync(string agentId, CancellationToken ct)
        {
            try
            {
                IAgentRuntimeSupervisor supervisor = ActiveAgentStore.IsHermes(agentId)
                    ? _owner._hermesSupervisor
                    : new OpenClawRuntimeSupervisor();
                var (success, error) = await supervisor.RestartAsync(msg => _owner.ReportStatus(msg), ct)
                    .ConfigureAwait(false);
                return new AgentRestartResult { AgentId = agentId, Success = success, Error = error };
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

    /// <summary>
    /// Created on first use, so an injected seam always wins and the default is built at most once
    /// per instance.
    /// </summary>
    private IServiceRestartOps RestartOps => _restartOps ??= new DefaultServiceRestartOps(this);

    /// <summary>
    /// Decomposed, status-preserving gateway restart (packet-run Track B). Invariant:
    /// both peers are stopped (or already gone) before the channel generation rotates
    /// and any core process starts again; a failure degrades with an explicit
    /// failed/partial status. Runs under the single-flight restart gate.
    /// </summary>
    public async Task<GatewayRestartOutcome> RestartGatewayAsync(CancellationToken ct = default)
    {
        // Skipped instead of blocked when any other restart or the activation guard holds the
        // gate.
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

    /// <summary>
    /// A gateway-only request still restarts the whole pair. Only the gateway half of the outcome
    /// is returned.
    /// </summary>
    internal async Task<GatewayRestartOutcome> RestartGatewayInnerAsync(CancellationToken ct)
    {
        ReportStatus("Restarting Gateway...");
        var pair = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
        return pair.Gateway;
    }

    /// <summary>
    /// Executor-only restart (packet-run Track B). Shares the gateway's invariant:
    /// both peers are stopped before the channel rotates and the pair starts again.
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

    /// <summary>
    /// Callers must hold the restart gate, as RestartExecutorAsync does.
    /// </summary>
    internal async Task<ServiceRestartOutcome> RestartExecutorInnerAsync(CancellationToken ct)
    {
        ReportStatus("Restarting Executor...");
        var pair = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
        // The executor section of the pair outcome is the caller-visible outcome;
        // the gateway section is folded in so an unhealthy gateway still surfaces.
        return pair.Executor with
        {
            GatewayStatus = pair.Gateway.Status
        };
    }

    /// <summary>
    /// Stops both peers, rotates the channel once, and starts both again. If the
    /// gateway does not prove health, whatever was started is stopped and the channel
    /// is released rather than rotated back toward untrusted port state.
    /// </summary>
    private async Task<(GatewayRestartOutcome Gateway, ServiceRestartOutcome Executor)> RestartCorePairInnerAsync(CancellationToken ct)
    {
        // Restart steps go through the ops seam so tests can observe the order and inject
        // failures.
        IServiceRestartOps ops = RestartOps;

        // Control app first, then the stale dev client in dev mode, then core.
        ops.KillControlApp();
        if (ops.DevMode)
        {
            // Only a positive kill count is reported. Zero kills produce no status message.
            var devKilled = ops.KillSpaProxyDevServer();
            if (devKilled > 0)
                ReportStatus($"Stopped the stale dev client ({devKilled}).");
        }

        // Both stop results are captured before either is checked, so a failure in one still lets
        // the other stop.
        var executorStopped = ops.StopExecutor();
        var gatewayStopped = ops.StopGateway();

        // If either peer did not confirm exit, the old channel is kept and nothing is rotated or
        // started. Both halves report Failed with the same detail.
        if (!executorStopped || !gatewayStopped)
        {
            const string ownedProcessStillRunning =
                "Core channel rotation was refused because an owned process did not confirm exit.";
            return (
                new GatewayRestartOutcome
                {
                    Status = ServiceRestartStatus.Failed,
                    Detail = ownedProcessStillRunning
                },
                new ServiceRestartOutcome
                {
                    Status = ServiceRestartStatus.Failed,
                    Detail = ownedProcessStillRunning
                });
        }

        // Runs only after both peers confirmed exit. It creates the fresh generation and health
        // client that the starts and waits below use.
        ops.RotateChannelGeneration();
        // The executor starts first, as in RunAsync.
        var executorStarted = ops.TryStartExecutor();
        var gatewayStarted = ops.TryStartGateway();
        // Short-circuits, so a peer that failed to launch is never waited on and counts as
        // unhealthy.
        var executorHealthy = executorStarted && await ops.WaitExecutorHealthyAsync(ct).ConfigureAwait(false);
        var gatewayHealthy = gatewayStarted && await ops.WaitGatewayHealthyAsync(ct).ConfigureAwait(false);

        var cleanupStopped = true;
        if (!gatewayHealthy)
        {
            // Never leave the pair in a mixed state (executor up, gateway down):
            // stop whatever was started so the next attempt is a clean pair start.
            cleanupStopped = ops.StopExecutor() & ops.StopGateway();
            // The channel is released only after both peers confirmed exit. Otherwise it is kept,
            // matching the partial-cleanup status below.
            if (cleanupStopped)
                ops.ReleaseChannelGeneration();
            // The executor is reported unhealthy whenever the gateway is, even if its own wait
            // passed, because cleanup just stopped it.
            executorHealthy = false;
        }

        // Traced cases: gateway started but timed out, cleanup ok: gateway Failed, executor
        // PartialCleanupFailed with the stopped detail. Gateway never launched: both
        // PartialCleanupFailed. Gateway healthy, executor never launched: gateway Success,
        // executor PartialCleanupFailed with the launch detail. Cleanup refused: both
        // PartialCleanupFailed.
        return (
            new GatewayRestartOutcome
            {
                Status = !cleanupStopped
                    ? ServiceRestartStatus.PartialCleanupFailed
                    : gatewayHealthy
                    ? ServiceRestartStatus.Success
                    : gatewayStarted
                        ? ServiceRestartStatus.Failed
                        : ServiceRestartStatus.PartialCleanupFailed,
                Detail = !cleanupStopped
                    ? "Gateway was unhealthy and an owned core process did not confirm exit; channel state was retained."
                    : gatewayStarted
                        ? gatewayHealthy ? null : "Gateway did not prove authenticated health within timeout."
                        : "Gateway executable not found or failed to launch."
            },
            new ServiceRestartOutcome
            {
                Status = !cleanupStopped
                    ? ServiceRestartStatus.PartialCleanupFailed
                    : executorStarted && gatewayHealthy
                        ? executorHealthy ? ServiceRestartStatus.Success : ServiceRestartStatus.Failed
                        : ServiceRestartStatus.PartialCleanupFailed,
                Detail = !cleanupStopped
                    ? "Core-pair cleanup was refused because an owned process did not confirm exit."
                    : !gatewayHealthy
                        ? "Executor was stopped because the Gateway did not prove authenticated health."
                        : executorStarted
                            ? executorHealthy ? null : "Executor did not prove authenticated health within timeout."
                            : "Executor executable not found or failed to launch."
            });
    }

    /// <summary>
    /// MCP-bridge-only restart (packet-run Track B): terminates in-flight bridge
    /// children under the single-flight restart gate; returns -1 when a restart is
    /// already in progress.
    /// </summary>
    public int RestartMcpBridge()
    {
        // Synchronous zero-timeout wait. -1 tells a busy gate apart from the kill count returned
        // on success.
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

    /// <summary>
    /// Ordered restart-all (packet-run Track B): agents → Gateway/Executor pair →
    /// MCP bridge. Per-service restarts hold the shared single-flight gate, so a
    /// concurrent request for any of them is skipped (and any in-progress restart-all
    /// makes the per-service requests skip in turn).
    /// </summary>
    public async Task<RestartAllOutcome> RestartAllAsync(CancellationToken ct = default)
    {
        // Holds the gate for the whole sequence, so per-service restarts and the activation guard
        // skip until it finishes.
        if (!await _restartGate.WaitAsync(0, ct).ConfigureAwait(false))
            return new RestartAllOutcome { SkippedAlreadyInProgress = true };
        try
        {
            IServiceRestartOps ops = RestartOps;
            // Every installed agent is restarted first, not just the active one.
            var agents = new List<AgentRestartResult>();
            // Agents restart one at a time in resolver order. Every result is recorded because
            // RestartAgentAsync turns failures into results.
            foreach (var agentId in ops.InstalledAgents())
            {
                ReportStatus($"Restarting {agentId}...");
                agents.Add(await ops.RestartAgentAsync(agentId, ct).ConfigureAwait(false));
            }

            // The pair restarts after all agents whatever their results, and is called directly
            // because this method already holds the gate.
            var (gateway, executor) = await RestartCorePairInnerAsync(ct).ConfigureAwait(false);
            // Bridge children are killed last, whatever the pair outcome.
            var killed = ops.KillMcpBridgeChildren();

            return new RestartAllOutcome
            {
                Gateway = gateway,
                Executor = executor,
                McpBridgeKilled = killed,
                Agents = agents
            };
        }
        finally
        {
            _restartGate.Release();
        }
    }

    /// <summary>
    /// Stops the pair first, which releases the channel only if both confirm exit, then disposes
    /// the launchers and both gates.
    /// </summary>
    public void Dispose()
    {
        StopCoreServices();
        _gatewayLauncher?.Dispose();
        _executorLauncher?.Dispose();
        _restartGate.Dispose();
        _ensureGate.Dispose();
    }

    /// <summary>
    /// Returns true only when both peers confirmed stop. A null launcher counts as stopped. The
    /// channel is disposed only in that case, and otherwise stays in place.
    /// </summary>
    public bool StopCoreServices()
    {
        var executorStopped = _executorLauncher?.Stop() ?? true;
        var gatewayStopped = _gatewayLauncher?.Stop() ?? true;
        if (executorStopped && gatewayStopped)
            DisposeCoreChannel();
        return executorStopped && gatewayStopped;
    }

    /// <summary>
    /// Refuses to rotate while either launcher owns a live process. Otherwise it disposes the
    /// previous generation and client and creates a new generation and its health client for the
    /// same port.
    /// </summary>
    private void RotateCoreChannelGeneration()
    {
        if ((_executorLauncher?.HasOwnedLiveProcess ?? false) ||
            (_gatewayLauncher?.HasOwnedLiveProcess ?? false))
            throw new InvalidOperationException("Cannot rotate the core channel while an owned peer is alive.");

        DisposeCoreChannel();
        _channelGeneration = ExecutorChannelGeneration.Create(_port);
        _coreHealthClient = _channelGeneration.CreateHealthClient(_port);
    }

    /// <summary>
    /// The health client is disposed before the generation it came from. Both fields are nulled so
    /// later health checks see no channel.
    /// </summary>
    private void DisposeCoreChannel()
    {
        _coreHealthClient?.Dispose();
        _coreHealthClient = null;
        _channelGeneration?.Dispose();
        _channelGeneration = null;
    }

    /// <summary>
    /// Both events are raised synchronously on the caller's thread, so handlers run inside the boot
    /// or restart step that reported.
    /// </summary>
    private void ReportStatus(StatusSubject subject, string message)
    {
        StatusChanged?.Invoke(message);
        StatusReported?.Invoke(new StartupStatus(subject, message));
    }

    /// <summary>
    /// Messages without a subject are attributed to the core pair.
    /// </summary>
    private void ReportStatus(string message) => ReportStatus(StatusSubject.Core, message);

    private static void TryStopOpenClaw()
    {
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("openclaw"))
            {
                p.Kill(entireProcessTree: true);
                p.Dispose();
            }
        }
        catch { }
    }

    /// <summary>
    /// Starts OpenClaw and performs full bootstrap (refresh env, sync config, start, verify).
    /// Returns <see cref="OpenClawBootResult.Skipped"/> only when an unexpected error occurs.
    /// Model-config verification is a warning; the user can configure models via the admin panel.
    /// </summary>
    internal async Task<OpenClawBootResult> StartOpenClawEagerlyAsync(
        string gatewayUrl,
        bool openClawConfigUpdated,
        CancellationToken ct)
    {
        // Sequence: refresh the environment, resolve the binary, repair the config if it fails to
        // verify, then take one of three branches (already running, startable, no binary). The
        // model check runs after every branch. Only an unexpected exception yields Skipped, and
        // caller cancellation rethrows.
        try
        {
            ReportStatus(StatusSubject.OpenClaw, "Checking OpenClaw...");
            _bootOps.RefreshEnvironment();
            var openClawBinary = _bootOps.ResolveBinary();

            // A repair that succeeds marks the config as updated, so an instance that is already
            // running also gets the reload pause below.
            if (!_bootOps.VerifyConfig().configOk)
            {
                ReportStatus(StatusSubject.OpenClaw, "Repairing OpenClaw configuration...");
                var (cfgOk, _, wErr) = _bootOps.WriteConfig(gatewayUrl, _bootOps.DetectInstallMode());
                if (!cfgOk)
                    ReportStatus(StatusSubject.OpenClaw, $"Config repair failed: {wErr}");
                else
                    openClawConfigUpdated = true;
            }

            var outcome = AgentBootOutcome.Healthy;
            string? detail = null;

            if (await _bootOps.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.OpenClaw, "OpenClaw already running");
                if (openClawConfigUpdated)
                {
                    ReportStatus(StatusSubject.OpenClaw, "Waiting for OpenClaw to reload configuration...");
                    // A fixed three-second pause gives the running instance time to pick up the
                    // rewritten configuration before it is judged.
                    await Task.Delay(3_000, ct).ConfigureAwait(false);
                }
                var ownedByNorvaNo = _bootOps.IsLaunchedByNorvaNo();
                // The log-tail check runs only for a NorvaNo-launched instance. An external
                // instance always gets the heal-restart, so it needs no check.
                var staleMcpBridgeSecret = ownedByNorvaNo
                    && _bootOps.GatewayLogTailHasAgentSecretWarning();
                // Owned without a warning gives Adopt. Owned with a warning, or not owned, gives
                // one heal-restart. A failed heal marks the agent unhealthy with the heal error.
                if (DecideAdoption(ownedByNorvaNo, staleMcpBridgeSecret) == OpenClawAdoptionAction.HealRestart)
                {
                    ReportStatus(StatusSubject.OpenClaw, ownedByNorvaNo
                        ? "OpenClaw is running without the NorvaNo bridge secret; restarting once to inject it..."
                        : "Adopting an externally-started OpenClaw; restarting once so the NorvaNo bridge secret is injected...");
                    var (healed, healError) = await _bootOps.RestartAsync(
                        _bootOps.DetectInstallMode(),
                        msg => ReportStatus(StatusSubject.OpenClaw, msg),
                        ct).ConfigureAwait(false);
                    ReportStatus(StatusSubject.OpenClaw, healed
                        ? "OpenClaw restarted with the NorvaNo bridge secret."
                        : $"OpenClaw not healed: {healError}");
                    if (!healed)
                    {
                        outcome = AgentBootOutcome.Unhealthy;
                        detail = healError;
                    }
                }
            }
            else if (openClawBinary is not null)
            {
                ReportStatus(StatusSubject.OpenClaw, "Starting OpenClaw...");
                var startOutcome = _bootOps.TryStartDetailed(openClawBinary, msg => ReportStatus(StatusSubject.OpenClaw, msg));
                if (!startOutcome.Started)
                {
                    detail = startOutcome.Describe();
                    ReportStatus(StatusSubject.OpenClaw, $"OpenClaw failed to start: {detail}");
                    outcome = AgentBootOutcome.Unhealthy;
                }
                else
                {
                    // Polls IsRunningAsync every two seconds until the startup timeout passes.
                    // Caller cancellation ends the loop, or throws from the delay.
                    var startDeadline = DateTime.UtcNow + AgentRuntimeHealthDefaults.StartupTimeout;
                    var confirmed = false;
                    while (DateTime.UtcNow < startDeadline && !ct.IsCancellationRequested)
                    {
                        if (await _bootOps.IsRunningAsync(ct).ConfigureAwait(false))
                        {
                            ReportStatus(StatusSubject.OpenClaw, "OpenClaw started");
                            confirmed = true;
                            break;
                        }
                        await Task.Delay(2_000, ct).ConfigureAwait(false);
                    }
                    if (!confirmed)
                    {
                        outcome = AgentBootOutcome.Unhealthy;
                        // The timeout is printed as whole seconds by the "0" format.
                        detail = $"OpenClaw did not become healthy within {AgentRuntimeHealthDefaults.StartupTimeout.TotalSeconds:0} seconds.";
                    }
                }
            }
            else
            {
                outcome = AgentBootOutcome.Unhealthy;
                detail = "OpenClaw binary not found.";
            }

            // Runs in every branch, including failed starts, so the setup prompt reflects the
            // stored configuration even when the runtime is down.
            var modelConfigNeeded = false;
            ReportStatus(StatusSubject.OpenClaw, "Checking AI model configuration...");
            var modelStatus = _bootOps.GetModelStatus(_bootOps.DetectInstallMode());
            if (!modelStatus.IsFullyConfigured)
            {
                modelConfigNeeded = true;
                // An empty default model means the user must choose one. Otherwise the message
                // lists the providers still missing a key.
                if (string.IsNullOrWhiteSpace(modelStatus.DefaultModel))
                {
                    ReportStatus(StatusSubject.OpenClaw, "No AI model configured. You will be prompted to select one.");
                }
                else
                {
                    var missing = string.Join(", ", modelStatus.MissingProviders);
                    ReportStatus(StatusSubject.OpenClaw, $"AI model '{modelStatus.DefaultModel}' needs API key for: {missing}");
                }
                ReportStatus(StatusSubject.OpenClaw, "Loading available AI models...");
                // Providers are loaded only when configuration is incomplete. They fill
                // LoadedProviders for the setup page.
                var providers = await _bootOps.GetKnownProvidersAsync().ConfigureAwait(false);
                LoadedProviders = providers;
            }
            else
            {
                ReportStatus(StatusSubject.OpenClaw, $"AI model configured: {modelStatus.DefaultModel}");
            }

            // Health is reported as the agent id openclaw with its display name, the outcome and
            // the detail.
            return new OpenClawBootResult(OpenClawBootHealth(outcome, detail), modelConfigNeeded);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is reported and returns Skipped, so RunAsync adds no OpenClaw
            // health entry and does not request model setup.
            ReportStatus(StatusSubject.OpenClaw, $"OpenClaw eager-start skipped: {ex.Message}");
            return OpenClawBootResult.Skipped;
        }
    }

    private static AgentBootHealth OpenClawBootHealth(AgentBootOutcome outcome, string? detail = null) =>
        new() { AgentId = "openclaw", DisplayName = "OpenClaw", Outcome = outcome, Detail = detail };

    /// <summary>
    /// Starts Hermes eagerly.  Returns null when the eager start is skipped because of an
    /// unexpected error; otherwise the health result records whether the runtime came up.
    /// </summary>
    internal async Task<AgentBootHealth?> StartHermesEagerlyAsync(CancellationToken ct)
    {
        try
        {
            // Boot-time hardening reassert: idempotent on an aligned config and
            // repairs drift if settings were reset between runs.
            var hardening = HermesMcpConfigWriter.WriteHardeningPosture();
            // Applied means drift was repaired. A warning without a change is passed on, and
            // neither produces no message.
            if (hardening.Applied)
            {
                ReportStatus(StatusSubject.Hermes, "Repaired Hermes configuration drift.");
            }
            else if (hardening.Warning is not null)
            {
                ReportStatus(StatusSubject.Hermes, hardening.Warning);
            }

            ReportStatus(StatusSubject.Hermes, "Checking Hermes...");
            // Starts only when not already running. A runtime that is already running counts as
            // healthy without any further check.
            if (!await _hermesSupervisor.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.Hermes, "Starting Hermes...");
                var (started, error) = await _hermesSupervisor.StartAsync(msg => ReportStatus(StatusSubject.Hermes, msg), ct)
                    .ConfigureAwait(false);
                ReportStatus(StatusSubject.Hermes, started ? "Hermes started" : $"Hermes failed to start: {error}");
                // A failed start carries the supervisor's error as detail. A successful start has
                // no detail.
                return HermesBootHealth(started ? AgentBootOutcome.Healthy : AgentBootOutcome.Unhealthy, started ? null : error);
            }
            ReportStatus(StatusSubject.Hermes, "Hermes already running");
            return HermesBootHealth(AgentBootOutcome.Healthy);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            ReportStatus(StatusSubject.Hermes, $"Hermes eager-start skipped: {ex.Message}");
            // Null tells RunAsync to leave Hermes out of the health list.
            return null;
        }
    }

    private static AgentBootHealth HermesBootHealth(AgentBootOutcome outcome, string? detail = null) =>
        new() { AgentId = "hermes", DisplayName = "Hermes", Outcome = outcome, Detail = detail };

    /// <summary>
    /// Decides whether the optional local fast-path should auto-start Ollama at boot.
    /// Pure function: only a Completed automated install with a resolvable local binary.
    /// Declined/Skipped/Failed/Deferred or a missing/unknown binary never starts a server.
    /// </summary>
    internal static bool ResolveOllamaBootPlan(LocalFastPathStateFile? state, OllamaInstallKind kind) =>
        state is { Status: "completed", Path: "automated-ollama" }
        && kind == OllamaInstallKind.ExternalAdopted;

    /// <summary>
    /// Starts Ollama only when Setup Model was actually Completed through the automated path
    /// and a local binary resolved.  Optional: never started for Declined/Skipped and never
    /// fatal at boot — a failure is reported through the status channel and boot continues.
    /// </summary>
    internal async Task StartOllamaEagerlyAsync(CancellationToken ct)
    {
        try
        {
            // Reads the fast-path state through the resolver, which is the disk store unless a
            // test injected one.
            var state = await _fastPathStateResolver(ct).ConfigureAwait(false);
            // Returns early, before detection runs, for states that cannot pass.
            // ResolveOllamaBootPlan then checks the state again together with the detected kind.
            if (state is null
                || state.Status != "completed"
                || state.Path != "automated-ollama")
            {
                return;
            }

            var detection = await _ollamaDetectionResolver(ct).ConfigureAwait(false);
            if (!ResolveOllamaBootPlan(state, detection.Kind))
            {
                return;
            }

            ReportStatus(StatusSubject.Ollama, "Checking local model server...");
            // Starts the server only when it is not running. A failed start is reported and the
            // method still returns normally, so boot continues.
            if (!await _ollamaSupervisor.IsRunningAsync(ct).ConfigureAwait(false))
            {
                ReportStatus(StatusSubject.Ollama, "Starting local model server...");
                var (started, error) = await _ollamaSupervisor.StartAsync(
                    msg => ReportStatus(StatusSubject.Ollama, msg),
                    ct).ConfigureAwait(false);
                ReportStatus(StatusSubject.Ollama, started
                    ? "Local model server started"
                    : $"Local model server failed to start: {error}");
            }
            else
            {
                ReportStatus(StatusSubject.Ollama, "Local model server already running");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Every error other than caller cancellation is reported as skipped and swallowed,
            // keeping Ollama optional for boot.
            ReportStatus(StatusSubject.Ollama, $"Local model server eager-start skipped: {ex.Message}");
        }
    }
}
