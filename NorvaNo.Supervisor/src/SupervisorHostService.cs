/*
 * Runs the supervisor's boot as a hosted background task and tears it down when the host stops.
 * ExecuteAsync drives RunSupervisorAsync, which retries with doubling delays until the secret
 * store yields an admin key, then derives and publishes the control-channel keys. It then retries
 * the same way until the startup orchestrator succeeds, and afterwards starts the network-mode,
 * service-pickup, core-pair health and agent-health services plus a ten-second runtime-record
 * timer. All progress goes into the shared SupervisorState: status text, flags, keys, agent health
 * and the orchestrator. StopAsync calls TearDownOnce, which runs at most once and stops those
 * services before the agent runtimes, the bridge children and the core pair.
 */
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core;
using NorvaNo.Core.SingleInstance;
using NorvaNo.Core.Supervision;
using NorvaNo.Core.SupervisorControl;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Supervisor;

/// <summary>
/// The supervisor's background worker. It runs the pre-shell boot through
/// the shipped <see cref="StartupOrchestrator"/>, waiting for credentials that do
/// not exist yet instead of treating that as a permanent failure.
/// </summary>
public sealed class SupervisorHostService : BackgroundService
{
    /// <summary>Retry pacing while the secret store or core-pair boot keeps failing.</summary>
    public static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Both retry loops cap their doubling delay here. Starting from 30 s, the waits go 30, 60, 120
    /// and 240; the next would be 480, which is over 300 s, so it and every later wait are 300 s.
    /// </summary>
    public static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(5);

    private readonly SupervisorState _state;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<SupervisorHostService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// These are created only after boot succeeds, so they are still null if the host stops
    /// earlier. Teardown therefore disposes them with null-conditional calls.
    /// </summary>
    private NetworkModeChangeService? _networkModeChangeService;
    private SupervisorServicePickupService? _pickupService;
    private CorePairHealthMonitor? _corePairHealthMonitor;
    private AgentRuntimeHealthMonitor? _agentHealthMonitor;
    private System.Threading.Timer? _runtimeRecordTimer;
    /// <summary>
    /// This is 0 until teardown starts. TearDownOnce sets it to 1 atomically, so any repeat call
    /// returns at once.
    /// </summary>
    private int _tornDown;

    public SupervisorHostService(
        SupervisorState state,
        IHostApplicationLifetime lifetime,
        ILogger<SupervisorHostService> logger,
        ILoggerFactory loggerFactory)
    {
        _state = state;
        _lifetime = lifetime;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Only a cancellation caused by the stopping token counts as a normal stop. An
    /// OperationCanceledException from any other source falls through to the general catch and is
    /// treated as a failure.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await RunSupervisorAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful stop (service pickup, updates restart, OS shutdown). StopAsync tears the
            // managed agent runtimes down in the right order.
        }
        catch (Exception ex)
        {
            _state.Log.Write($"Supervisor host failed: {ex}");
            _logger.LogError(ex, "Supervisor host failed; exiting for the OS restart policy");
            _state.StatusText = "Supervisor failed: " + ex.Message;
            // Non-zero exit keeps the OS restart policy engaged.
            Environment.ExitCode = 1;
            // StopApplication makes the host call StopAsync, so teardown still runs for whatever
            // was started before the failure.
            _lifetime.StopApplication();
        }
    }

    private async Task RunSupervisorAsync(CancellationToken ct)
    {
        _logger.LogInformation("Supervisor host starting (pid {Pid}), data root {DataRoot}", Environment.ProcessId, _state.DataRoot);
        // The record is written before the secret wait, so one exists even while the loop below
        // blocks.
        _state.PublishRuntimeRecord();

        // 1. Secret store. A missing credential is a normal first-run/reset state: keep the
        //    service alive and wait.
        var backoff = InitialBackoff;
        string? adminKey = null;
        while (true)
        {
            // The token is checked at the start of each pass, so a stop request ends the wait
            // without another resolution attempt. Task.Delay below also throws on cancellation.
            ct.ThrowIfCancellationRequested();
            string error;
            try
            {
                // The OpenClaw helper resolves through NORVANO_SECRETSTORE_KEY,
                // so publish the derived key before it can ever be invoked.
                var storeKey = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_state.DataRoot);
                // The variable is set at process scope only, so it is visible to this process and
                // to processes it starts afterwards, not machine-wide.
                System.Environment.SetEnvironmentVariable(
                    "NORVANO_SECRETSTORE_KEY", storeKey, System.EnvironmentVariableTarget.Process);
                var secret = SecretResolver.Resolve(_state.DataRoot);
                if (secret.Success)
                {
                    adminKey = secret.AdminKey;
                    break;
                }

                error = secret.Error!;
            }
            catch (Exception ex)
            {
                // An exception from key derivation or resolution is handled like a failed
                // resolution: it is retried instead of ending the host.
                error = ex.Message;
            }

            // The flag and the record are rewritten on every failed pass, so readers see the
            // waiting state for as long as the loop runs.
            _state.WaitingForSecretStore = true;
            _state.StatusText = "Waiting for the secret store…";
            _state.PublishRuntimeRecord();
            _state.Log.Write($"Secret store unavailable ({error}); retrying in {backoff.TotalSeconds:0}s.");
            _logger.LogWarning("Secret store unavailable ({SecretStoreFailure}); retrying in {BackoffSeconds} s", error, (int)backoff.TotalSeconds);
            await Task.Delay(backoff, ct).ConfigureAwait(false);
            backoff = backoff * 2 > MaximumBackoff ? MaximumBackoff : backoff * 2;
        }

        // This is reached only through the successful break, so adminKey is set from a successful
        // resolution.
        _state.WaitingForSecretStore = false;
        _state.AdminKey = adminKey;
        // This completes ControlKeysReady. Because TrySetResult ignores any later publish, the
        // keys from this first resolution stay in force.
        _state.PublishControlKeys(SupervisorControlProtocol.DeriveKeys(adminKey));
        _state.PublishRuntimeRecord();
        _logger.LogInformation("Secret store resolved; control-channel keys derived");

        // 2. Pre-shell boot = the shipped StartupOrchestrator.
        var orchestrator = new StartupOrchestrator(_state.DataRoot, 5100, _loggerFactory);
        // The orchestrator is stored on the shared state before boot, so teardown can stop it even
        // if RunAsync never succeeds.
        _state.Orchestrator = orchestrator;
        // The handler is attached once, outside the retry loop, so every RunAsync attempt reports
        // through it.
        orchestrator.StatusChanged += status =>
        {
            _state.StatusText = status;
            _state.Log.Write("[boot] " + status);
        };

        // 3. Core pair boot with backoff retries.
        backoff = InitialBackoff;
        // A failed attempt returns a result instead of throwing. Apart from success, this loop
        // exits only on cancellation or an exception from RunAsync, and either one propagates to
        // ExecuteAsync.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var result = await orchestrator.RunAsync(ct).ConfigureAwait(false);
            if (result.Success)
            {
                // This seeds agent health from the boot result. The agent-health monitor started
                // later replaces it on each change.
                _state.AgentHealth = result.AgentHealth
                    .Select(h => new SupervisorAgentHealthRow(h.AgentId, h.DisplayName, h.IsHealthy))
                    .ToArray();
                break;
            }

            _state.StatusText = "Startup failed: " + result.Error;
            _state.Log.Write($"Startup failed: {result.Error} ({result.DiagnosticHint}); retrying in {backoff.TotalSeconds:0}s.");
            _logger.LogWarning("Startup failed: {StartupError} ({DiagnosticHint}); retrying in {BackoffSeconds} s", result.Error, result.DiagnosticHint, (int)backoff.TotalSeconds);
            await Task.Delay(backoff, ct).ConfigureAwait(false);
            backoff = backoff * 2 > MaximumBackoff ? MaximumBackoff : backoff * 2;
        }

        // Ready is set before the supervisor-owned services below are started, so it is already
        // true while they come up.
        _state.Ready = true;
        _state.Log.Write("Core services are up (supervisor mode).");
        _logger.LogInformation("Core services are up (supervisor mode); supervisor is ready");

        // 4. Network-mode-change lifecycle stays supervisor-owned; firewall writes route
        //    through the desktop broker where the OS needs an elevation prompt.
        _networkModeChangeService = new NetworkModeChangeService(
            _state.DataRoot,
            adminKey,
            orchestrator,
            onStatus: status =>
            {
                _state.StatusText = status;
                _state.Log.Write("[network-mode] " + status);
                _logger.LogInformation("[network-mode] {NetworkModeStatus}", status);
            },
            applyFirewall: (pending, stepCt) =>
                ServerModeFirewall.RequiresElevationPromptOnThisOs()
                    ? _state.Broker.RunFirewallViaDesktopAsync(pending, stepCt)
                    : NetworkModeChangeService.ApplyFirewallForPendingChangeAsync(pending, stepCt),
            consoleHttpPort: 5100,
            logger: _loggerFactory.CreateLogger<NetworkModeChangeService>());
        // applyFirewall decides on each call. When this OS needs an elevation prompt, the pending
        // change goes to the desktop broker; otherwise it is applied in-process.
        _networkModeChangeService.Start();

        _pickupService = new SupervisorServicePickupService(
            _state.DataRoot,
            adminKey,
            onStatus: status =>
            {
                _state.StatusText = status;
                _state.Log.Write("[service] " + status);
                _logger.LogInformation("[service] {ServicePickupStatus}", status);
            },
            onRestartRequested: _ =>
            {
                // A restart request only stops the host, which runs StopAsync and its teardown.
                // The callback's argument is ignored.
                _lifetime.StopApplication();
                return Task.CompletedTask;
            },
            consoleHttpPort: 5100,
            logger: _loggerFactory.CreateLogger<SupervisorServicePickupService>());
        _pickupService.Start();

        // Autonomous core-pair healthcheck: a pair that dies later is restarted without user
        // action. EnsureCoreServicesAsync is the recover-and-repair entry point.
        _corePairHealthMonitor = new CorePairHealthMonitor(
            orchestrator.EnsureCoreServicesAsync,
            logger: _loggerFactory.CreateLogger<CorePairHealthMonitor>());
        // The monitor calls the same orchestrator's EnsureCoreServicesAsync, which is the instance
        // that teardown later stops through the state.
        _corePairHealthMonitor.Start();

        // Per-agent runtime monitor: keeps `_state.AgentHealth` current.
        _agentHealthMonitor = new AgentRuntimeHealthMonitor(_state.DataRoot);
        // Each change replaces the whole array in one volatile write, so readers never see a
        // partly updated list.
        _agentHealthMonitor.HealthChanged += (IReadOnlyList<AgentRuntimeHealthStatus> health) =>
        {
            _state.AgentHealth = health
                .Select(h => new SupervisorAgentHealthRow(h.AgentId, h.DisplayName, h.IsHealthy))
                .ToArray();
        };
        _agentHealthMonitor.Start();

        // Keep the runtime record fresh.
        _runtimeRecordTimer = new System.Threading.Timer(_ => _state.PublishRuntimeRecord(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Teardown runs before base.StopAsync cancels the stopping token. Managed processes may
    /// therefore be stopped while RunSupervisorAsync is still inside a retry wait.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Flip readiness and tear down managed processes the moment the service is told to
        // stop.
        TearDownOnce();
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    private void TearDownOnce()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues; any
        // later or concurrent caller returns here.
        if (Interlocked.Exchange(ref _tornDown, 1) != 0)
        {
            return;
        }

        _state.Log.Write("Stopping managed processes…");
        _logger.LogInformation("Shutdown sequence started: stopping managed processes");
        // Stop the supervisor-owned services BEFORE the orchestrator: a restart request must
        // not be able to race into a half-stopped orchestrator.
        _runtimeRecordTimer?.Dispose();
        _networkModeChangeService?.Dispose();
        _pickupService?.Dispose();
        _corePairHealthMonitor?.Dispose();
        _agentHealthMonitor?.Dispose();
        // Stop the installed agent runtimes through their own shutdown paths.
        try
        {
            // The installed agents are read from the data root and handed to the router together
            // with one stop callback per runtime kind.
            AgentShutdownRouter.StopInstalledAgentRuntimes(
                NorvaNo.Bootstrap.Core.Agents.ActiveAgentStore.ReadInstalled(_state.DataRoot),
                stopOpenClaw: () =>
                {
                    // Each callback catches its own exception, so a stop failure is logged inside
                    // the callback instead of reaching the router.
                    try
                    {
                        _state.Log.Write("Stopping OpenClaw…");
                        _logger.LogInformation("Stopping OpenClaw");
                        // The async stop is awaited by blocking, because TearDownOnce is
                        // synchronous.
                        NorvaNo.Bootstrap.Core.Environment.OpenClawProcessManager
                            .StopAsync(NorvaNo.Bootstrap.Core.Environment.OpenClawInstallMode.DockerCompose)
                            .GetAwaiter().GetResult();
                    }
                    catch (Exception openClawEx)
                    {
                        _state.Log.Write("Failed to stop OpenClaw: " + openClawEx.Message);
                        _logger.LogWarning(openClawEx, "Failed to stop OpenClaw");
                    }
                },
                stopHermes: () =>
                {
                    try
                    {
                        _state.Log.Write("Stopping Hermes…");
                        _logger.LogInformation("Stopping Hermes");
                        // CancellationToken.None means this stop is not cut short by the host's
                        // shutdown token.
                        new NorvaNo.Bootstrap.Core.Agents.HermesRuntimeSupervisor()
                            .StopAsync(
                                msg =>
                                {
                                    _state.Log.Write(msg);
                                    _logger.LogInformation("{TeardownStep}", msg);
                                },
                                CancellationToken.None)
                            .GetAwaiter().GetResult();
                    }
                    catch (Exception hermesEx)
                    {
                        _state.Log.Write("Failed to stop Hermes: " + hermesEx.Message);
                        _logger.LogWarning(hermesEx, "Failed to stop Hermes");
                    }
                });
        }
        catch (Exception agentOrderEx)
        {
            _state.Log.Write("Agent shutdown failed: " + agentOrderEx.Message);
            _logger.LogWarning(agentOrderEx, "Agent shutdown failed");
        }
        // MCP bridge children.
        try
        {
            // This step has its own try block, so a failure here still lets the core-pair stop
            // below run.
            ServiceProcessKiller.KillMcpBridgeChildren(msg =>
            {
                _state.Log.Write(msg);
                _logger.LogInformation("{TeardownStep}", msg);
            });
        }
        catch (Exception mcpEx)
        {
            _state.Log.Write("MCP bridge cleanup failed: " + mcpEx.Message);
            _logger.LogWarning(mcpEx, "MCP bridge cleanup failed");
        }
        try
        {
            // The core pair is stopped last, after the agents and bridge children. Stop runs
            // before Dispose, so the orchestrator is halted before it is released.
            _state.Orchestrator?.StopCoreServices();
            _state.Orchestrator?.Dispose();
        }
        catch (Exception ex)
        {
            _state.Log.Write("Core-pair stop failed: " + ex.Message);
            _logger.LogWarning(ex, "Core-pair stop failed");
        }

        // Ready is cleared only after every step above, including any that failed and were logged.
        _state.Ready = false;
        _state.Log.Write("Managed processes stopped.");
        _logger.LogInformation("Shutdown sequence completed: managed processes stopped");
    }
}
