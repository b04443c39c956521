/*
 * Prepares credentials and then installs, configures and verifies each selected agent for one
 * wizard step, exposing every result as bindable properties, status rows and commands. DeployAsync
 * first prepares the admin key and gateway token and ticks the service checklist rows. It then
 * calls RunAgentPipelinesAsync, which seeds one status row per effective agent id, resolves a
 * single shared Git environment when any installer needs one, and runs each agent's pipeline in
 * turn. Each pipeline picks its route from the installer, then moves the shared current-stage
 * properties through Detect, InstallOrUpdate, Connect and Verify. Installer progress reaches
 * DetailsLog and CurrentInstallLine only through UIThreadDispatch. The step counts as complete
 * only when RecomputeCompletion finds every status row configured, and changing the selected agent
 * set after a run resets that state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.Services;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorvaNo.SetupWizard.ViewModels
{
    public sealed partial class DeployServicesStepViewModel : WizardStepBase
    {
        /// <summary>
        /// Full path set by SetInstallDirectory. When it is blank, ResolveManagedGitAsync falls
        /// back to AppContext.BaseDirectory to locate the bundled Git archive.
        /// </summary>
        private string _installDirectoryPath;
        /// <summary>
        /// Holds the key given to SetAdminKey. DeployAsync replaces it with the key returned by
        /// AdminKeySecretStore.EnsureAsync when no rotation was requested, and ResolvedAdminKey
        /// exposes the current value.
        /// </summary>
        private string _adminKey;
        /// <summary>
        /// Chooses the credential branch in DeployAsync. When it is true and the key is non-blank,
        /// the supplied key is stored with SetAsync; otherwise EnsureAsync supplies or reuses a
        /// stored key.
        /// </summary>
        private bool _adminKeyRotated;
        /// <summary>
        /// Lazily filled cache behind AgentInstaller for SelectedAgentId. OnSelectedAgentIdChanged
        /// clears it so that the next read resolves the installer for the new id.
        /// </summary>
        private IAgentInstaller _agentInstaller;

        // Cancelable CTS for DeployAsync. It is handed to downloads and process
        // execution, and it is not disposed when IsDeploying returns to false, so
        // an in-flight deployment can observe cancellation.
        private readonly System.Threading.CancellationTokenSource _deployCts = new();

        /// <summary>
        /// One instance is shared by the installer factory, through the constructor lambda, and by
        /// the externally managed configure and verify calls, so both paths work against the same
        /// service object.
        /// </summary>
        private readonly OpenClawSetupService _openClawService = new();
        /// <summary>
        /// Empty until SetDataDirectory runs. ResolveManagedGitAsync substitutes the service's
        /// default data directory while it is blank.
        /// </summary>
        private string _dataDirectoryPath = string.Empty;
        /// <summary>
        /// Gateway address passed to every Configure call on both the installer routes and the
        /// externally managed route.
        /// </summary>
        private string _gatewayUrl = OpenClawSetupService.GetDefaultGatewayUrl();

        /// <summary>
        /// Snapshot of the ordered effective agent ids taken when a pipeline batch starts. Null
        /// means no run has been recorded, which turns InvalidateDeploymentIfAgentSetChanged into a
        /// no-op.
        /// </summary>
        private IReadOnlyList<string> _deployedAgentIds;

        /// <summary>
        /// Static catalog list, exposed unchanged for the view to bind its agent choices.
        /// </summary>
        public IReadOnlyList<AgentChoice> AvailableAgents { get; } = WizardAgentCatalog.AvailableAgents;

        /// <summary>
        /// Primary agent id. EffectiveSelectedAgentIds orders it first, IsPrimaryAgent compares
        /// against it ignoring case, and only its failures are mirrored into PrimaryAgentError.
        /// </summary>
        [ObservableProperty]
        private string _selectedAgentId = "openclaw";

        /// <summary>
        /// Reentry guard for DeployAsync. Together with DeploymentComplete it drives
        /// IsAgentChoiceEnabled and the Configure command's CanExecute, which is why both
        /// attributes notify those members.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAgentChoiceEnabled))]
        [NotifyCanExecuteChangedFor(nameof(ConfigureCommand))]
        private bool _isDeploying;

        /// <summary>
        /// Multi-select list of agent ids. Blank entries are ignored everywhere, and when none
        /// remain EffectiveSelectedAgentIds falls back to SelectedAgentId alone.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<string> _selectedAgentIds = Array.Empty<string>();

        [ObservableProperty]
        private string _deploymentStatus = "Waiting to deploy...";

        [ObservableProperty]
        private string _deploymentError;

        /// <summary>
        /// Mirrors IsStepComplete whenever RecomputeCompletion runs. SkipForDevelopment sets it
        /// directly before its pipelines run and recompute it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAgentChoiceEnabled))]
        [NotifyCanExecuteChangedFor(nameof(ConfigureCommand))]
        private bool _deploymentComplete;

        /// <summary>
        /// Timestamped, unbounded record of the credential phase written by AppendLog. It is kept
        /// separate from the size-capped DetailsLog.
        /// </summary>
        [ObservableProperty]
        private string _deploymentLog = string.Empty;

        [ObservableProperty]
        private bool _skipped;

        /// <summary>
        /// Set true at the start of each DeployAsync. The catch block uses it to decide whether an
        /// exception also counts as a credential preparation failure.
        /// </summary>
        [ObservableProperty]
        private bool _credentialPreparationAttempted;

        [ObservableProperty]
        private bool _adminAccessReady;

        [ObservableProperty]
        private bool _gatewayTokenReady;

        /// <summary>
        /// Accumulates credential messages joined with spaces by RecordCredentialPreparationError.
        /// DeployAsync resets it to null at the start of each run.
        /// </summary>
        [ObservableProperty]
        private string _credentialPreparationError;

        /// <summary>
        /// Set true once the credential phase finishes in DeployAsync, even if a key could not be
        /// prepared, and also by SkipForDevelopment.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ServicesStartedIcon))]
        [NotifyPropertyChangedFor(nameof(ServicesStartedState))]
        private bool _servicesStarted;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GatewayHealthyIcon))]
        [NotifyPropertyChangedFor(nameof(GatewayHealthyState))]
        private bool _gatewayHealthy;

        /// <summary>
        /// Set only by the primary agent's openclaw or hermes route, after the runtime is detected
        /// or installed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PrimaryAgentDetectedIcon))]
        [NotifyPropertyChangedFor(nameof(PrimaryAgentDetectedState))]
        private bool _primaryAgentDetected;

        /// <summary>
        /// Set only when the primary agent's configuration has been verified.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PrimaryAgentConnectedIcon))]
        [NotifyPropertyChangedFor(nameof(PrimaryAgentConnectedState))]
        private bool _primaryAgentConnected;

        /// <summary>
        /// Denominator for the stage progress bar and for the "stage N of 4" accessible text.
        /// CompleteCurrentStage sets the progress value to this count.
        /// </summary>
        public const int LifecycleStageCount = 4;

        /// <summary>
        /// Row currently driving the progress widget. CurrentStageName reads its release
        /// observation state to refine the Detect and InstallOrUpdate captions.
        /// </summary>
        private AgentDeployStatus _currentProgressStatus;

        /// <summary>
        /// True while one agent pipeline runs. Its change hook rewrites DeploymentStatus when it
        /// turns on and clears CurrentInstallLine when it turns off.
        /// </summary>
        [ObservableProperty]
        private bool _isInstallingAgent;

        /// <summary>
        /// One row per agent id, matched ignoring case through GetOrCreateStatus. SeedAgentStatuses
        /// clears and rebuilds it, and completion, failure and Validate all read from it.
        /// </summary>
        public ObservableCollection<AgentDeployStatus> AgentStatuses { get; } = new();

        // Active multi-agent lifecycle. These stable properties, not status array
        // indices, form the accessible two-level progress contract.
        public string CurrentProgressAgentName { get; private set; } = string.Empty;

        /// <summary>
        /// Plain property rather than an observable field; changes reach bindings only through
        /// RaiseCurrentProgressChanges.
        /// </summary>
        public AgentDeployStage CurrentStage { get; private set; } = AgentDeployStage.Detect;

        /// <summary>
        /// Last bounded, non-blank installer line, shown as the one-line live status.
        /// </summary>
        [ObservableProperty]
        private string _currentInstallLine = string.Empty;

        /// <summary>
        /// Bounded installer transcript, capped at MaxRetainedDetailsLogCharacters by
        /// AppendDetailsCore.
        /// </summary>
        [ObservableProperty]
        private string _detailsLog = string.Empty;

        /// <summary>
        /// Toggled by ToggleDetails; DetailsToggleLabel follows it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DetailsToggleLabel))]
        private bool _showDetails;

        /// <summary>
        /// Wires both resolver seams to production behaviour; callers can replace them afterwards
        /// through the internal setters.
        /// </summary>
        public DeployServicesStepViewModel()
        {
            // The lambda reads _openClawService from this instance, so every installer the factory
            // builds shares the view model's service object.
            InstallerResolver = id => AgentInstallerFactory.Create(id, _openClawService);
            // Both constructor paths use the same managed-Git path.
            ManagedGitResolver = ResolveManagedGitAsync;
        }

        /// <summary>
        /// Single token shared by installer downloads and runs, configure and verify calls, and the
        /// managed Git resolver.
        /// </summary>
        internal CancellationToken DeployCancellation => _deployCts.Token;

        /// <summary>
        /// Signals cancellation to any in-flight work holding DeployCancellation. The source is
        /// never recreated, so once it is cancelled later runs see a cancelled token.
        /// </summary>
        internal void CancelDeployment()
        {
            try
            {
                // The token is cancelled in place, so every holder observes it at once; a disposed
                // source is tolerated by the catch below.
                _deployCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The view model lifetime has ended during shutdown.
            }
        }

        // Diagnostic-only logger for installer/progress lines. DetailsLog below remains a
        // separate in-window UI display string and is intentionally not an ILogger.
        internal ILogger InstallLog { get; set; } = NullLogger.Instance;

        // Installer progress callbacks may arrive on a worker thread. DetailsLog is
        // also a view-rendered string, so mutate it through a replaceable UI-thread
        // dispatch seam. Tests replace this with an inline dispatch after asserting
        // the actual Dispatcher contract separately.
        internal Action<Action> UIThreadDispatch { get; set; } = action =>
        {
            // On the UI thread the action runs inline and synchronously, preserving call order.
            // From another thread Post queues it, so the calling worker does not wait.
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        };

        // Resolver is now a property (not computed in the method) so tests can
        // inject a fake that routes OpenClaw / Docker / Hermes to test doubles
        // without spinning up real installers. Defaults to the production factory.
        internal Func<string, IAgentInstaller> InstallerResolver { get; set; }

        // Shared managed-Git seam. Production resolves host or bundled Dugite Git
        // through the managed provisioner; tests inject success, unavailable,
        // checksum-failure, cancellation, and repair outcomes without network or
        // machine mutation.
        internal Func<bool, Action<string>, CancellationToken, Task<ManagedGitResult>> ManagedGitResolver { get; set; }

        /// <summary>
        /// Compares the current ordered effective ids with the snapshot from the last run, ignoring
        /// case. Order matters because SequenceEqual is positional and the primary is sorted first.
        /// Example: the snapshot is [openclaw, hermes]; the user makes hermes primary with the same
        /// selection, the effective list becomes [hermes, openclaw], the sequences differ, and the
        /// step resets.
        /// </summary>
        private void InvalidateDeploymentIfAgentSetChanged()
        {
            // Nothing is reset before any run has recorded a snapshot, or while a run is in
            // progress.
            if (_deployedAgentIds == null || IsDeploying) return;
            IReadOnlyList<string> effective = EffectiveSelectedAgentIds().ToList();
            if (effective.SequenceEqual(_deployedAgentIds, StringComparer.OrdinalIgnoreCase)) return;

            // The user's agent selection is mutable configuration, but once an
            // install has completed it is also an environment mutation. Start an
            // explicit new deployment when the target set changes; never silently
            // leave a different selected agent unconfigured while Next advances.
            _deployedAgentIds = null;
            // Clearing the flag lets the step attempt its automatic start again for the new
            // selection.
            AutoStartAttempted = false;
            IsStepComplete = false;
            DeploymentComplete = false;
            DeploymentError = null;
            DeploymentStatus = "Waiting to deploy...";
            // Drops the "Continue" label that RecomputeCompletion sets on success.
            PrimaryButtonLabel = null;
            // New selection means a new lifecycle; never carry the previous run's
            // stage widget or per-agent results into the replacement deployment.
            CurrentAgentPosition = 0;
            CurrentAgentCount = 0;
            CurrentStage = AgentDeployStage.Detect;
            CurrentStageProgressValue = 0;
            RaiseCurrentProgressChanges();
            // Rebuilds the rows so that only the newly selected agents appear, each starting
            // fresh.
            SeedAgentStatuses();
            ConfigureCommand.NotifyCanExecuteChanged();
        }

        // SelectedAgentName: the already-presented public identity for the
        // compatibility selection, used by conditional copy and Hermes lockdown/restart.
        public string SelectedAgentName => WizardAgentCatalog.DisplayNameFor(SelectedAgentId);

        /// <summary>
        /// Counts non-blank ids only, so a list holding one real id and blank entries is still a
        /// single-agent install.
        /// </summary>
        public bool IsMultiAgentInstall => SelectedAgentIds.Count(id => !string.IsNullOrWhiteSpace(id)) > 1;

        /// <summary>
        /// Multi-agent installs show all display names joined by the catalog; single installs show
        /// the primary's display name.
        /// </summary>
        public string ConfiguredAgentsLabel =>
            IsMultiAgentInstall
                ? WizardAgentCatalog.JoinDisplayNames(SelectedAgentIds)
                : SelectedAgentName;

        public bool IsAgentChoiceEnabled => !IsDeploying && !DeploymentComplete;

        // True only when the selected agent is Hermes. NOT true for OpenClaw or
        // for any other agent installed in the future (BetterClaw, etc.).
        public bool IsHermesAgent =>
            string.Equals(SelectedAgentId, "hermes", StringComparison.OrdinalIgnoreCase);

        // Agent-aware status labels. When OpenClaw or another agent is selected,
        // the ticked checklist row uses the selected agent's name instead of the
        // Hermes label (otherwise the UI incorrectly shows "Hermes found" /
        // "Hermes configured" even though no Hermes install happened).
        // Hermes keeps its established phrasing, while the OpenClaw regression-tested
        // checklist text remains unchanged.
        public string AgentDetectedLabel =>
            IsMultiAgentInstall
                ? $"{ConfiguredAgentsLabel} installed"
                : (IsHermesAgent ? "Hermes installed" : $"{SelectedAgentName} detected");

        // Redundancy guarantee: surface a dedicated always-visible, agent-aware
        // verification span alongside the generic checklist.
        public string AgentConfiguredLabel =>
            $"{ConfiguredAgentsLabel} configuration verified";

        // True when the UI should show OpenClaw-specific chrome (startup-ready
        // caption, generic completion title). False for Hermes.
        public bool ShowOpenClawOnlyChrome => !IsHermesAgent;

        /// <summary>
        /// Resolved on first read and cached until SelectedAgentId changes. The pipelines call
        /// InstallerResolver directly and do not use this cache.
        /// </summary>
        internal IAgentInstaller AgentInstaller =>
            _agentInstaller ??= InstallerResolver(SelectedAgentId);

        public override string Title => "Install and configure";

        /// <summary>
        /// False when there are no rows. Otherwise it needs every row terminal and none configured,
        /// so one configured row among failures keeps it false.
        /// </summary>
        public bool AllAgentsFailed =>
            AgentStatuses.Count > 0 &&
            AgentStatuses.All(s => s.IsTerminal) &&
            !AgentStatuses.Any(s => s.IsConfigured);

        /// <summary>
        /// True as soon as any single row reports a failure, whatever the other rows' state.
        /// </summary>
        public bool HasUnresolvedFailure => AgentStatuses.Any(s => s.IsFailure);

        // Stable progress model exposed to accessible lifecycle/detail labels.
        public int CurrentAgentPosition { get; private set; }

        public int CurrentAgentCount { get; private set; }

        /// <summary>
        /// Numeric value of the stage enum, used in the "stage N of 4" accessible text.
        /// </summary>
        public int CurrentStageIndex => (int)CurrentStage;

        /// <summary>
        /// Detect and InstallOrUpdate captions depend on the current row's observation state. With
        /// no current row the null-conditional comparisons are false, so the generic caption is
        /// used.
        /// </summary>
        public string CurrentStageName =>
            CurrentStage switch
            {
                AgentDeployStage.Detect when _currentProgressStatus?.ReleaseObservationState
                    == AgentReleaseObservationState.DownloadingOfficialInstaller => "Download official installer",
                AgentDeployStage.Detect when _currentProgressStatus?.ReleaseObservationState
                    == AgentReleaseObservationState.ResolvingLatestRelease => "Resolve latest release",
                AgentDeployStage.Detect => "Detect runtime",
                AgentDeployStage.InstallOrUpdate when _currentProgressStatus?.IsOfficialInstaller == true
                    => "Run official installer",
                AgentDeployStage.InstallOrUpdate => "Install or update runtime",
                AgentDeployStage.Connect => "Configure NorvaNo",
                AgentDeployStage.Verify => "Verify configuration",
                _ => string.Empty
            };

        public double CurrentStageProgressValue { get; private set; }

        public double CurrentStageProgressMaximum => LifecycleStageCount;

        public bool HasCurrentProgress => CurrentAgentPosition > 0;

        /// <summary>
        /// Example: the second of three agents in Connect reads "&lt;name&gt;, agent 2 of 3, stage
        /// &lt;index&gt; of 4: Configure NorvaNo." The text is empty until a stage has set
        /// CurrentAgentPosition above zero.
        /// </summary>
        public string ConsolidatedAccessibleStatus
        {
            get
            {
                return HasCurrentProgress
                    ? $"{CurrentProgressAgentName}, agent {CurrentAgentPosition} of {CurrentAgentCount}, " +
                      $"stage {CurrentStageIndex} of {LifecycleStageCount}: {CurrentStageName}."
                    : string.Empty;
            }
        }

        // CheckGlyph: empty circle when not done, ✓ when done.
        public string ServicesStartedIcon => ServicesStarted ? "✓" : "○";

        /// <summary>
        /// Each checklist row pairs a glyph with a NativeUiState: Success when its flag is set,
        /// Neutral otherwise. The attributes on the backing fields raise both together.
        /// </summary>
        public NativeUiState ServicesStartedState =>
            ServicesStarted ? NativeUiState.Success : NativeUiState.Neutral;

        public string GatewayHealthyIcon => GatewayHealthy ? "✓" : "○";

        public NativeUiState GatewayHealthyState =>
            GatewayHealthy ? NativeUiState.Success : NativeUiState.Neutral;

        public string PrimaryAgentDetectedIcon => PrimaryAgentDetected ? "✓" : "○";

        public NativeUiState PrimaryAgentDetectedState =>
            PrimaryAgentDetected ? NativeUiState.Success : NativeUiState.Neutral;

        public string PrimaryAgentConnectedIcon => PrimaryAgentConnected ? "✓" : "○";

        public NativeUiState PrimaryAgentConnectedState =>
            PrimaryAgentConnected ? NativeUiState.Success : NativeUiState.Neutral;

        public string DetailsToggleLabel => ShowDetails ? "Hide details" : "Show details";

        /// <summary>
        /// Set from OpenClawInstallDetector after the openclaw route detects its CLI, or to
        /// DockerCompose on the externally managed route.
        /// </summary>
        [ObservableProperty]
        private OpenClawInstallMode _detectedMode = OpenClawInstallMode.Unknown;

        /// <summary>
        /// Latest failure message for the primary agent. Each primary route clears it when it
        /// begins.
        /// </summary>
        [ObservableProperty]
        private string _primaryAgentError;

        /// <summary>
        /// Clears the cached installer and raises every label derived from the primary id. A
        /// primary change can also reorder the effective ids, so invalidation is checked.
        /// </summary>
        partial void OnSelectedAgentIdChanged(string value)
        {
            _agentInstaller = null;
            OnPropertyChanged(nameof(SelectedAgentName));
            OnPropertyChanged(nameof(IsHermesAgent));
            OnPropertyChanged(nameof(ConfiguredAgentsLabel));
            OnPropertyChanged(nameof(AgentDetectedLabel));
            OnPropertyChanged(nameof(AgentConfiguredLabel));
            OnPropertyChanged(nameof(ShowOpenClawOnlyChrome));
            InvalidateDeploymentIfAgentSetChanged();
        }

        /// <summary>
        /// Raises the labels that depend on the selection list before checking whether a completed
        /// deployment must be reset.
        /// </summary>
        partial void OnSelectedAgentIdsChanged(IReadOnlyList<string> value)
        {
            OnPropertyChanged(nameof(IsMultiAgentInstall));
            OnPropertyChanged(nameof(ConfiguredAgentsLabel));
            OnPropertyChanged(nameof(AgentDetectedLabel));
            OnPropertyChanged(nameof(AgentConfiguredLabel));
            InvalidateDeploymentIfAgentSetChanged();
        }

        /// <summary>
        /// When installing starts, the generic text names every configured agent. In
        /// RunAgentPipelineAsync, AnnounceCurrentAgent runs right after and replaces it with
        /// per-agent wording.
        /// </summary>
        partial void OnIsInstallingAgentChanged(bool value)
        {
            if (value)
            {
                DeploymentStatus = "Installing " + ConfiguredAgentsLabel + " - this can take a few minutes…";
            }
            else
            {
                CurrentInstallLine = string.Empty;
            }
        }

        /// <summary>
        /// The cap equals the longest retained message, 65524 characters, plus the 11-character
        /// "[HH:mm:ss] " prefix and the newline: 65524 + 12 = 65536.
        /// </summary>
        internal const int MaxRetainedDetailsLogCharacters = 65536;
        /// <summary>
        /// Shared bound for status lines and failure details. BoundInstallerStatus keeps 511
        /// characters plus an ellipsis; BoundReleaseFailure keeps 512 plus an ellipsis.
        /// </summary>
        internal const int MaxInstallerStatusCharacters = 512;
        /// <summary>
        /// Compared ordinally and in full by IsExpectedDeferredHermesStart; any other verification
        /// text still counts as a failure.
        /// </summary>
        internal const string HermesConfiguredNotRunningVerification =
            "Hermes is configured but not running yet. It will be started in a later step.";

        // Reset whenever the selected agent set changes. Marked internal so tests
        // can drive it via flag setters.
        internal bool AutoStartAttempted { get; set; }

        // Effective mode for callers that want the resolved value with the
        // "Unknown -> NpmGlobal" fallback applied.
        public OpenClawInstallMode EffectiveMode =>
            DetectedMode == OpenClawInstallMode.Unknown ? OpenClawInstallMode.NpmGlobal : DetectedMode;

        /// <summary>
        /// Rejects null or blank input, then stores the absolute path so that later combinations do
        /// not depend on the current directory.
        /// </summary>
        public void SetDataDirectory(string dataDirectoryPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(
                dataDirectoryPath,
                nameof(dataDirectoryPath));

            _dataDirectoryPath = Path.GetFullPath(dataDirectoryPath);
        }

        /// <summary>
        /// Path.GetFullPath throws for null or empty input, so this setter accepts only a non-empty
        /// path.
        /// </summary>
        public void SetInstallDirectory(string installDirectoryPath)
        {
            _installDirectoryPath = Path.GetFullPath(installDirectoryPath);
        }

        /// <summary>
        /// The rotated flag only matters when the key is non-blank; DeployAsync otherwise takes the
        /// EnsureAsync branch.
        /// </summary>
        public void SetAdminKey(string adminKey, bool rotated = false)
        {
            _adminKey = adminKey;
            _adminKeyRotated = rotated;
        }

        public string ResolvedAdminKey => _adminKey;

        public event EventHandler ConfigureRequested;

        /// <summary>
        /// Configuring is offered only while no deployment is running and none has completed.
        /// </summary>
        internal bool CanConfigure => !IsDeploying && !DeploymentComplete;

        /// <summary>
        /// Raises ConfigureRequested and does nothing else; subscribers decide what configuring
        /// means.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanConfigure))]
        private void Configure()
        {
            ConfigureRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        public async Task DeployAsync()
        {
            // A second call while a run is active returns at once instead of starting overlapping
            // work.
            if (IsDeploying) return;

            var deployStartedAt = Stopwatch.GetTimestamp();
            InstallLog.LogInformation(
                "Deploy step started: {AgentCount} agent(s) selected",
                EffectiveSelectedAgentIds().Count());

            // Resets the previous run's outcome and credential flags before any work, so a retry
            // starts from a clean state.
            IsDeploying = true;
            DeploymentError = null;
            DeploymentComplete = false;
            DeploymentLog = string.Empty;
            CredentialPreparationAttempted = true;
            AdminAccessReady = false;
            GatewayTokenReady = false;
            CredentialPreparationError = null;

            try
            {
                DeploymentStatus = "Generating authentication keys...";
                AppendLog("Generating authentication keys...");

                // Ensure data/keys exist before any writes below.
                Directory.CreateDirectory(System.IO.Path.Combine(_dataDirectoryPath, "keys"));

                // A rotation stores the caller's key as is. The readiness flag follows the store
                // result, and a failure records an error but does not stop the run.
                if (_adminKeyRotated && !string.IsNullOrWhiteSpace(_adminKey))
                {
                    var (okKey, pathOrError) = await AdminKeySecretStore.SetAsync(_dataDirectoryPath, _adminKey).ConfigureAwait(true);
                    AdminAccessReady = okKey;
                    if (!okKey) RecordCredentialPreparationError("Admin access could not be prepared: " + pathOrError);
                    AppendLog(okKey ? "Admin key rotated (SecretStore)." : "WARNING: could not rotate admin key: " + pathOrError);
                }
                else
                {
                    // Without a rotation the store returns an existing or new key. Only a
                    // successful call with a non-blank key marks admin access ready and replaces
                    // _adminKey.
                    var (okKey, key, pathOrError) = await AdminKeySecretStore.EnsureAsync(_dataDirectoryPath).ConfigureAwait(true);
                    if (okKey && !string.IsNullOrWhiteSpace(key))
                    {
                        _adminKey = key;
                        AdminAccessReady = true;
                        AppendLog("Admin key ready (SecretStore).");
                    }
                    else
                    {
                        RecordCredentialPreparationError("Admin access could not be prepared: " + pathOrError);
                        AppendLog("WARNING: could not ensure admin key: " + pathOrError);
                    }
                }

                // Only the gateway token outcome, its error and the generated flag are used here;
                // the other tuple elements are discarded.
                var (_, gatewayTokenOk, _, gatewayError, generated) = OpenClawMcpBridgeConfig.EnsureBridgeAndGatewaySecrets(_dataDirectoryPath);
                GatewayTokenReady = gatewayTokenOk;
                AppendLog("MCP bridge secret ready.");
                // The log distinguishes a freshly generated token from a reused stored one. A
                // failure is recorded for the user and the run still continues.
                if (gatewayTokenOk)
                    AppendLog(generated ? "Gateway token generated and stored (SecretStore)." : "Gateway token ready (SecretStore, reusing stored value).");
                else
                {
                    RecordCredentialPreparationError("Gateway token could not be prepared: " + gatewayError);
                    AppendLog("WARNING: could not store gateway token: " + gatewayError);
                }
                AppendLog("Authentication keys ready.");

                // Credentials are prepared; mark the service checklist rows done
                // before the agent pipelines run.
                ServicesStarted = true;
                GatewayHealthy = true;

                // The status caption is chosen from the primary agent only, even when several
                // agents are selected.
                DeploymentStatus = IsHermesAgent
                    ? "Credentials ready. Resolving the Hermes release..."
                    : "Credentials ready. Preparing the official OpenClaw installer...";

                // Agent failures are recorded on their rows inside the pipelines; only exceptions
                // that escape them reach the catch below.
                await RunAgentPipelinesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // An exception counts as a credential error only if some credential was not yet
                // ready, so an agent-phase exception after both were prepared adds none.
                if (CredentialPreparationAttempted && (!AdminAccessReady || !GatewayTokenReady))
                    RecordCredentialPreparationError("Credential preparation did not complete: " + ex.Message);
                DeploymentError = "Configuration failed: " + ex.Message;
                DeploymentStatus = "Configuration failed.";
                AppendLog("ERROR: " + ex.Message);
            }
            finally
            {
                // RunAgentPipelinesAsync restores IsDeploying to the true value it found, so this
                // finally block is what finally releases the reentry guard.
                IsDeploying = false;
                InstallLog.LogInformation(
                    "Deploy step finished in {DurationMs} ms, complete {DeploymentComplete}",
                    Stopwatch.GetElapsedTime(deployStartedAt).TotalMilliseconds,
                    DeploymentComplete);
            }
        }

        /// <summary>
        /// Blank messages are ignored. Example: with "Admin access could not be prepared: x"
        /// already stored, adding "Gateway token could not be prepared: y" yields both joined by
        /// one space.
        /// </summary>
        private void RecordCredentialPreparationError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            CredentialPreparationError = string.IsNullOrWhiteSpace(CredentialPreparationError)
                ? message
                : CredentialPreparationError + " " + message;
        }

        /// <summary>
        /// Retrying repeats the whole step, credentials included, through DeployAsync's own guard.
        /// </summary>
        [RelayCommand]
        private async Task RetryAsync()
        {
            await DeployAsync().ConfigureAwait(true);
        }

        // Development-only path: marks the service deployment skipped and still
        // runs the agent pipelines so the lifecycle state matches a real run.
        internal async Task SkipForDevelopment()
        {
            // Sets DeploymentComplete before running the pipelines, but RecomputeCompletion at
            // their end overwrites it from the row results.
            DeploymentStatus = "Development mode - skipping service deployment.";
            AppendLog("Development skip requested.");

            DeploymentComplete = true;
            ServicesStarted = true;
            GatewayHealthy = true;
            Skipped = true;
            await RunAgentPipelinesAsync().ConfigureAwait(true);
        }

        // Installs or repairs every selected agent sequentially. One agent's
        // failure is recorded on its own status row and never starts or blocks
        // another; completion is recomputed only from verified configurations.
        internal async Task RunAgentPipelinesAsync()
        {
            // Fresh rows and a snapshot are taken first so that a later selection change can be
            // detected against exactly this run.
            SeedAgentStatuses();
            _deployedAgentIds = EffectiveSelectedAgentIds().ToList();
            // Saves the caller's flag so that a DeployAsync caller keeps IsDeploying true until
            // its own finally, while a direct caller gets it cleared again.
            var wasDeploying = IsDeploying;
            IsDeploying = true;

            var ids = EffectiveSelectedAgentIds().ToList();
            var installers = new Dictionary<string, IAgentInstaller>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // First pass: resolve each installer once, open every row, and record each row's
                // route before any long-running work starts. Dictionary.Add throws if two
                // effective ids match ignoring case.
                for (int i = 0; i < ids.Count; i++)
                {
                    var status = GetOrCreateStatus(ids[i]);
                    var installer = InstallerResolver(ids[i]);
                    installers.Add(ids[i], installer);
                    status.Begin();
                    if (IsExternallyManagedOpenClaw(installer))
                    {
                        status.RecordReleaseObservation(
                            AgentReleaseObservationState.ExternallyManaged,
                            "OpenClaw DockerCompose is owned outside NorvaNo; no npm receipt or image mutation was created.");
                    }
                    else if (IsOfficialInstallerOpenClaw(installer))
                    {
                        status.PrepareOfficialInstaller(GetOfficialOpenClawInstallerUrl());
                    }
                }

                // A single Git resolution serves the whole batch. Only non-repair requirements
                // apply here: the "hermes" installer, or an installer whose runtime is not
                // detected.
                var managedGit = await PrepareManagedGitAsync(
                    ids,
                    installers,
                    repair: false).ConfigureAwait(true);
                // A required but unavailable Git fails every row with the same message, and no
                // installer runs.
                if (managedGit.Required && managedGit.Environment is null)
                {
                    foreach (var id in ids)
                    {
                        var status = GetOrCreateStatus(id);
                        var message = managedGit.Error ?? "The shared Git prerequisite failed.";
                        FailStatus(status, message, IsPrimaryAgent(id));
                    }

                    return;
                }

                // Second pass: agents run sequentially in effective order, primary first, each
                // with its 1-based position. The prepared installer and Git environment are
                // reused.
                for (int i = 0; i < ids.Count; i++)
                {
                    var installer = installers[ids[i]];
                    if (IsExternallyManagedOpenClaw(installer))
                    {
                        await ConfigureExternallyManagedOpenClawAsync(
                            GetOrCreateStatus(ids[i]),
                            position: i + 1,
                            total: ids.Count).ConfigureAwait(true);
                    }
                    else
                    {
                        await RunAgentPipelineAsync(
                            ids[i],
                            position: i + 1,
                            total: ids.Count,
                            repair: false,
                            preparedInstaller: installer,
                            preparedGitEnvironment: managedGit.Environment).ConfigureAwait(true);
                    }
                }
            }
            finally
            {
                // Always clears the install flag and recomputes completion, even when the Git
                // failure returned early.
                IsInstallingAgent = false;
                RecomputeCompletion();
                IsDeploying = wasDeploying;
            }
        }

        /// <summary>
        /// Default ManagedGitResolver. It falls back to the service's data directory and the
        /// application base directory, then locates the bundled archive under the install directory
        /// using the platform's path separator.
        /// </summary>
        private async Task<ManagedGitResult> ResolveManagedGitAsync(
            bool repair,
            Action<string> progress,
            CancellationToken cancellationToken)
        {
            var dataDirectory = string.IsNullOrWhiteSpace(_dataDirectoryPath)
                ? OpenClawService.GetNorvaNoDataDirectory()
                : Path.GetFullPath(_dataDirectoryPath);
            var installDirectory = string.IsNullOrWhiteSpace(_installDirectoryPath)
                ? AppContext.BaseDirectory
                : Path.GetFullPath(_installDirectoryPath);
            var provisioner = new ManagedGitProvisioner(
                dataDirectory,
                Path.Combine(
                    installDirectory,
                    "managed-git/dugite-native.tar.gz".Replace('/', Path.DirectorySeparatorChar)));

            // Repair and ensure are separate provisioner operations; the same progress callback
            // and cancellation token go to both.
            return repair
                ? await provisioner.RepairAsync(progress, cancellationToken).ConfigureAwait(false)
                : await provisioner.EnsureAsync(progress, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Returns Required false without calling the resolver when no installer needs Git.
        /// Otherwise it resolves once and, on success, pushes the environment into every installer
        /// that consumes it. On failure it returns Required true with a null Environment and a
        /// bounded Error.
        /// </summary>
        private async Task<ManagedGitPreparation> PrepareManagedGitAsync(
            IReadOnlyList<string> ids,
            IReadOnlyDictionary<string, IAgentInstaller> installers,
            bool repair,
            bool forceOfficialInstaller = false)
        {
            bool required = ids.Any(id =>
                RequiresManagedGit(installers[id], repair || forceOfficialInstaller));
            if (!required)
                return new ManagedGitPreparation(false, null, null);

            CurrentInstallLine = "Checking the shared Git prerequisite…";
            AppendDetails("Checking one host-or-bundled Git prerequisite for the selected agent installers...");
            // Resolver progress can arrive off the UI thread, so each message crosses
            // UIThreadDispatch before it touches the status line or the details log.
            var result = await ManagedGitResolver(repair, message =>
                UIThreadDispatch(() =>
                {
                    CurrentInstallLine = BoundInstallerStatus(message);
                    AppendDetailsCore(message);
                }), DeployCancellation).ConfigureAwait(true);
            // A reported success without an environment is treated as a failure, so callers can
            // rely on Environment being non-null whenever Error is null.
            if (!result.Succeeded || result.Environment is null)
            {
                var message = BoundReleaseFailure(
                    result.Error ?? "The shared Git prerequisite failed without a diagnostic.");
                AppendDetails("ERROR: " + message);
                return new ManagedGitPreparation(true, null, message);
            }

            foreach (var installer in installers.Values.OfType<IManagedGitEnvironmentConsumer>())
                installer.SetManagedGitEnvironment(result.Environment);
            AppendDetails(result.Environment.Source == ManagedGitEnvironmentSource.HostPath
                ? "Shared host Git ready: " + result.Environment.ObservedVersion + "."
                : "Shared bundled Git ready: " + result.Environment.ObservedVersion + ".");
            return new ManagedGitPreparation(true, result.Environment, null);
        }

        /// <summary>
        /// Git is needed only by consumer installers that are not externally managed, and then only
        /// for "hermes", for a forced official install, or when Detect reports Unknown. Detect is
        /// called for the last check.
        /// </summary>
        private static bool RequiresManagedGit(IAgentInstaller installer, bool forceOfficialInstaller) =>
            installer is IManagedGitEnvironmentConsumer && !IsExternallyManagedOpenClaw(installer) &&
            (string.Equals(installer.AgentId, "hermes", StringComparison.OrdinalIgnoreCase)
                || forceOfficialInstaller
                || installer.Detect() == AgentInstallMode.Unknown);

        /// <summary>
        /// These two predicates split the "openclaw" id (compared ignoring case) by detected mode:
        /// Docker means externally managed, and any other mode, Unknown included, uses the official
        /// installer.
        /// </summary>
        private static bool IsExternallyManagedOpenClaw(IAgentInstaller installer) =>
            string.Equals(installer.AgentId, "openclaw", StringComparison.OrdinalIgnoreCase) &&
            installer.Detect() == AgentInstallMode.Docker;

        private static bool IsOfficialInstallerOpenClaw(IAgentInstaller installer) =>
            string.Equals(installer.AgentId, "openclaw", StringComparison.OrdinalIgnoreCase) &&
            installer.Detect() != AgentInstallMode.Docker;

        /// <summary>
        /// The direct route requires both the concrete HermesAgentInstaller type and the "hermes"
        /// id.
        /// </summary>
        private static bool IsDirectHermesInstaller(IAgentInstaller installer) =>
            installer is HermesAgentInstaller &&
            string.Equals(installer.AgentId, "hermes", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Chooses the PowerShell script on Windows and the shell script everywhere else; the
        /// address is recorded on the row and shown in the details log.
        /// </summary>
        private static string GetOfficialOpenClawInstallerUrl() =>
            OperatingSystem.IsWindows()
                ? "https://openclaw.ai/install.ps1"
                : "https://openclaw.ai/install.sh";

        /// <summary>
        /// Runs synchronously and returns completed tasks. It skips the install stage, jumps
        /// straight to Connect, then configures and verifies through the shared service in
        /// DockerCompose mode.
        /// </summary>
        private Task ConfigureExternallyManagedOpenClawAsync(
            AgentDeployStatus status,
            int position,
            int total)
        {
            status.Begin();
            status.RecordReleaseObservation(
                AgentReleaseObservationState.ExternallyManaged,
                "OpenClaw DockerCompose is owned outside NorvaNo; no npm receipt or image mutation was created.");
            SetCurrentStage(status, position, total, AgentDeployStage.Connect);
            DetectedMode = OpenClawInstallMode.DockerCompose;
            AppendDetails("OpenClaw DockerCompose detected as externally managed.");

            var (configured, _, configureError) = _openClawService.Configure(
                _gatewayUrl,
                OpenClawInstallMode.DockerCompose);
            // Either failure marks the row through FailStatus and leaves the stage widget where it
            // stopped.
            if (!configured)
            {
                FailStatus(
                    status,
                    "External Docker configuration failed: " + configureError,
                    IsPrimaryAgent(status.AgentId));
                return Task.CompletedTask;
            }

            var (valid, _, verificationMessage) = _openClawService.VerifyConfig(
                OpenClawInstallMode.DockerCompose,
                _gatewayUrl);
            if (!valid)
            {
                FailStatus(
                    status,
                    "External Docker configuration verification failed: " + verificationMessage,
                    IsPrimaryAgent(status.AgentId));
                return Task.CompletedTask;
            }

            status.MarkConfigured("Externally managed Docker deployment configured; no npm target claim.");
            CompleteCurrentStage(status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Blank input becomes a generic message, and longer text is cut. Example: a 600-character
        /// message becomes its first 512 characters plus an ellipsis, 513 in all.
        /// </summary>
        private static string BoundReleaseFailure(string message)
        {
            var value = string.IsNullOrWhiteSpace(message) ? "The installer attempt failed." : message.Trim();
            return value.Length <= MaxInstallerStatusCharacters
                ? value
                : value[..MaxInstallerStatusCharacters] + "…";
        }

        // Drives the per-agent pipeline: detect the agent's install mode, install/
        // repair it with streaming progress, configure it for NorvaNo, verify
        // the resulting configuration. Each stage advances the visible current-stage
        // state (never array position) and is recorded independently for the
        // retry/repair tooling on the status row itself.
        //
        // Success is explicit and bounded to the row's own verified configuration.
        // OpenClaw still delegates its native install/configuration/verification; the
        // direct Hermes branch accepts only the exact deferred-start verification result.
        private async Task RunAgentPipelineAsync(
            string agentId,
            int position,
            int total,
            bool repair,
            IAgentInstaller preparedInstaller = null,
            bool forceOfficialInstaller = false,
            ManagedGitEnvironment preparedGitEnvironment = null)
        {
            // The row and installer are looked up again here, so the single-agent Retry and Repair
            // paths work without a prepared batch.
            var status = GetOrCreateStatus(agentId);
            var installer = preparedInstaller ?? InstallerResolver(agentId);
            var pipelineStartedAt = Stopwatch.GetTimestamp();
            InstallLog.LogInformation(
                "Agent {AgentId} deploy pipeline started ({Position} of {Total}, repair {Repair})",
                agentId,
                position,
                total,
                repair);

            // The batch path already resolved and shared one Git environment. Use
            // it and skip a second lookup; an explicit retry falls through and
            // prepares the prerequisite again.
            if (preparedGitEnvironment is not null &&
                installer is IManagedGitEnvironmentConsumer preparedConsumer)
                preparedConsumer.SetManagedGitEnvironment(preparedGitEnvironment);
            else if (RequiresManagedGit(installer, repair || forceOfficialInstaller))
            {
                // Single Hermes/direct Retry/Repair checks/resolves/provisions before
                // mode-specific work.
                var preparation = await PrepareManagedGitAsync(
                    new[] { agentId },
                    new Dictionary<string, IAgentInstaller>(StringComparer.OrdinalIgnoreCase) { [agentId] = installer },
                    repair,
                    forceOfficialInstaller).ConfigureAwait(true);
                // A single-agent Git failure ends this pipeline before IsInstallingAgent is set or
                // the agent is announced.
                if (preparation.Environment is null)
                {
                    var gitMessage = preparation.Error ?? "The shared Git prerequisite failed.";
                    FailStatus(status, gitMessage, IsPrimaryAgent(agentId));
                    return;
                }
            }

            // Announcing sets the per-agent status text and the starting stage: Detect for
            // installs, InstallOrUpdate for repairs.
            IsInstallingAgent = true;
            AnnounceCurrentAgent(status, position, total, repair);
            try
            {
                // Route order: externally managed mode first, then the official "openclaw"
                // installer, then the direct "hermes" installer. Any other installer fails its
                // row.
                if (IsExternallyManagedOpenClaw(installer))
                {
                    await ConfigureExternallyManagedOpenClawAsync(status, position, total)
                        .ConfigureAwait(true);
                    return;
                }

                if (IsOfficialInstallerOpenClaw(installer))
                {
                    // OpenClaw keeps its established official-CLI path. Hermes is
                    // the first release-backed agent and follows the fail-closed
                    // detached-runtime contract below.
                    await RunOpenClawDeployAsync(status, repair, forceOfficialInstaller, installer).ConfigureAwait(true);
                    return;
                }

                if (IsDirectHermesInstaller(installer))
                {
                    await RunHermesDeployAsync(status, repair, (HermesAgentInstaller)installer).ConfigureAwait(true);
                    return;
                }

                FailStatus(status, "No production install route exists for agent '" + agentId + "'.", IsPrimaryAgent(agentId));
            }
            finally
            {
                IsInstallingAgent = false;
                RecomputeCompletion();
                InstallLog.LogInformation(
                    "Agent {AgentId} deploy pipeline finished in {DurationMs} ms, configured {Configured}",
                    agentId,
                    Stopwatch.GetElapsedTime(pipelineStartedAt).TotalMilliseconds,
                    status.IsConfigured);
            }
        }

        /// <summary>
        /// Position comes from the row's place in AgentStatuses, so the row at index 1 of three
        /// shows "2 of 3". A row not in the list shows as 1. forceOfficialInstaller is true, so
        /// Retry and Repair both rerun the installer.
        /// </summary>
        private Task RunSingleAgentPipelineAsync(AgentDeployStatus status, bool repair)
        {
            var position = AgentStatuses.IndexOf(status);
            return RunAgentPipelineAsync(
                status.AgentId,
                position >= 0 ? position + 1 : 1,
                AgentStatuses.Count == 0 ? 1 : AgentStatuses.Count,
                repair,
                forceOfficialInstaller: true);
        }

        /// <summary>
        /// Example: repairing the second of three agents reads "Repairing &lt;name&gt; (2 of 3)…";
        /// a single agent reads "Installing &lt;name&gt; - this can take a few minutes…".
        /// </summary>
        private void AnnounceCurrentAgent(AgentDeployStatus status, int position, int total, bool repair)
        {
            var verb = repair ? "Repairing" : "Installing";
            DeploymentStatus = total > 1
                ? $"{verb} {status.DisplayName} ({position} of {total})…"
                : verb + " " + status.DisplayName + " - this can take a few minutes…";
            CurrentInstallLine = string.Empty;
            SetCurrentStage(status, position, total,
                repair ? AgentDeployStage.InstallOrUpdate : AgentDeployStage.Detect);
        }

        /// <summary>
        /// Keeps the last announced position and count, falling back to 1 when none is set, so a
        /// route can change stage without knowing its batch position.
        /// </summary>
        private void SetCurrentStage(AgentDeployStatus status, AgentDeployStage stage)
        {
            var position = CurrentAgentPosition > 0 ? CurrentAgentPosition : 1;
            var total = CurrentAgentCount > 0 ? CurrentAgentCount : 1;
            SetCurrentStage(status, position, total, stage);
        }

        private void SetCurrentStage(
            AgentDeployStatus status,
            int position,
            int total,
            AgentDeployStage stage)
        {
            CurrentProgressAgentName = status.DisplayName;
            _currentProgressStatus = status;
            CurrentAgentPosition = position;
            CurrentAgentCount = total;
            CurrentStage = stage;
            // The bar value is one less than the stage's numeric value, never below zero, so it
            // reflects the stages already finished.
            CurrentStageProgressValue = Math.Max(0, (int)stage - 1);
            RaiseCurrentProgressChanges();
        }

        /// <summary>
        /// Ignored unless this row is still the one shown, compared by display name; otherwise a
        /// late completion would overwrite another agent's progress.
        /// </summary>
        private void CompleteCurrentStage(AgentDeployStatus status)
        {
            if (!string.Equals(CurrentProgressAgentName, status.DisplayName, StringComparison.Ordinal))
                return;

            CurrentStage = AgentDeployStage.Verify;
            CurrentStageProgressValue = LifecycleStageCount;
            RaiseCurrentProgressChanges();
        }

        /// <summary>
        /// Moves the widget to the given stage and, when asked, marks it finished through
        /// CompleteCurrentStage.
        /// </summary>
        internal void SetLifecycleProgress(
            AgentDeployStatus status,
            int position,
            int total,
            AgentDeployStage stage,
            bool completed = false)
        {
            SetCurrentStage(status, position, total, stage);
            if (completed)
                CompleteCurrentStage(status);
        }

        /// <summary>
        /// The progress members are plain or computed properties, so every dependent binding is
        /// raised together after each stage change.
        /// </summary>
        private void RaiseCurrentProgressChanges()
        {
            OnPropertyChanged(nameof(CurrentAgentPosition));
            OnPropertyChanged(nameof(CurrentAgentCount));
            OnPropertyChanged(nameof(CurrentProgressAgentName));
            OnPropertyChanged(nameof(CurrentStage));
            OnPropertyChanged(nameof(CurrentStageIndex));
            OnPropertyChanged(nameof(CurrentStageName));
            OnPropertyChanged(nameof(CurrentStageProgressValue));
            OnPropertyChanged(nameof(CurrentStageProgressMaximum));
            OnPropertyChanged(nameof(HasCurrentProgress));
            OnPropertyChanged(nameof(ConsolidatedAccessibleStatus));
        }

        // Runs the pipeline for every additional selected agent beyond the primary;
        // nothing happens when only the primary is selected.
        internal async Task ConfigureSecondaryAgentsAsync()
        {
            var secondaries = SelectedAgentIds
                .Where(id => !string.IsNullOrWhiteSpace(id)
                    && !string.Equals(id, SelectedAgentId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            for (int i = 0; i < secondaries.Count; i++)
            {
                await RunAgentPipelineAsync(
                    secondaries[i], i + 1, secondaries.Count, repair: false).ConfigureAwait(true);
            }
        }

        // Configures the primary selected agent alone. ConfigureSecondaryAgents
        // skips the primary agent, which is why Hermes alone was never configured.
        internal Task ConfigureHermesAgentAsync()
            => RunAgentPipelineAsync(SelectedAgentId, 1, 1, repair: false);

        /// <summary>
        /// Returns true only when verification failed with exactly the configured-but-not-running
        /// message for the "hermes" id.
        /// </summary>
        private static bool IsExpectedDeferredHermesStart(
            IAgentInstaller installer,
            bool valid,
            string verificationMessage)
        {
            // This exception is exact: only Hermes may defer startup, and only with
            // the exact configured-but-not-running verification message.
            return !valid
                && string.Equals(installer.AgentId, "hermes", StringComparison.Ordinal)
                && string.Equals(verificationMessage, HermesConfiguredNotRunningVerification, StringComparison.Ordinal);
        }

        // OpenClaw keeps the same shared pipeline as Hermes, but its work is
        // delegated to its native install/configure/verify contract; no release
        // receipt is created.
        internal async Task RunOpenClawDeployAsync(
            AgentDeployStatus status,
            bool repair,
            bool forceInstaller,
            IAgentInstaller installer)
        {
            var isPrimary = IsPrimaryAgent(status.AgentId);
            if (isPrimary) PrimaryAgentError = null;

            // Begin and PrepareOfficialInstaller run again here because a Retry or Repair reaches
            // this method without the batch's first pass.
            status.Begin();
            status.PrepareOfficialInstaller(GetOfficialOpenClawInstallerUrl());
            try
            {
                SetCurrentStage(status, AgentDeployStage.Detect);
                var mode = installer.Detect();
                // The installer runs only when forced (Retry, Repair) or when no CLI is detected;
                // an existing install goes straight to configuration.
                if (forceInstaller || mode == AgentInstallMode.Unknown)
                {
                    status.BeginOfficialInstallerDownload();
                    SetCurrentStage(status, AgentDeployStage.Detect);
                    CurrentInstallLine = repair
                        ? "Downloading the official OpenClaw installer for Repair…"
                        : "Downloading the official OpenClaw installer…";
                    AppendDetails((repair ? "Repairing" : "Installing") + " OpenClaw from " +
                        GetOfficialOpenClawInstallerUrl() + " using npm/latest...");
                    var (installed, installDetail) = await installer
                        .InstallAsync(BuildOfficialOpenClawProgressHandler(status), DeployCancellation)
                        .ConfigureAwait(true);
                    if (!installed)
                    {
                        var failureDetail = BoundReleaseFailure(installDetail);
                        // If no "installer downloaded" progress line moved the row past the
                        // download state, the failure is classed as a download failure rather than
                        // an install failure.
                        var state = status.ReleaseObservationState == AgentReleaseObservationState.DownloadingOfficialInstaller
                            ? AgentReleaseObservationState.InstallerDownloadFailed
                            : AgentReleaseObservationState.InstallFailed;
                        status.RecordOfficialInstallerObservation(state, failureDetail);
                        InstallLog.LogWarning(
                            "OpenClaw official installer failed; captured output tail ({TailLength} chars): {InstallerOutputTail}",
                            installDetail?.Length ?? 0,
                            installDetail);
                        FailStatus(status, failureDetail, isPrimary);
                        return;
                    }

                    // Detects again after a reported success, because the installer's exit code
                    // alone does not prove the CLI can be found.
                    mode = installer.Detect();
                    if (mode == AgentInstallMode.Unknown)
                    {
                        status.RecordOfficialInstallerObservation(
                            AgentReleaseObservationState.InstallFailed,
                            "The official installer exited successfully, but the OpenClaw CLI was not detected in the refreshed environment.");
                        FailStatus(
                            status,
                            "The official installer exited successfully, but the OpenClaw CLI was not detected in the refreshed environment.",
                            isPrimary);
                        return;
                    }
                }

                DetectedMode = OpenClawInstallDetector.DetectInstallMode();
                // A version is observed only when the installer is the concrete
                // OpenClawAgentInstaller; otherwise it is null and a generic detection line is
                // logged.
                var observedVersion = (installer as OpenClawAgentInstaller)?.ObserveInstalledVersion();
                status.RecordOfficialInstallerObservation(
                    AgentReleaseObservationState.InstalledCliDetected,
                    observedVersion: observedVersion);
                AppendDetails(string.IsNullOrWhiteSpace(observedVersion)
                    ? "OpenClaw CLI detected after official-installer setup."
                    : "OpenClaw CLI detected; observed version " + observedVersion + ".");
                if (isPrimary) PrimaryAgentDetected = true;

                SetCurrentStage(status, AgentDeployStage.Connect);
                CurrentInstallLine = "Configuring OpenClaw for NorvaNo…";
                var (configured, configureError) = await installer
                    .ConfigureAsync(_gatewayUrl, DeployCancellation)
                    .ConfigureAwait(true);
                if (!configured)
                {
                    FailStatus(status, "Configuration failed after OpenClaw detection: " + configureError, isPrimary);
                    return;
                }

                SetCurrentStage(status, AgentDeployStage.Verify);
                var (valid, verificationMessage) = await installer.VerifyAsync(DeployCancellation).ConfigureAwait(true);
                if (!valid)
                {
                    FailStatus(status, "Configuration verification failed: " + verificationMessage, isPrimary);
                    return;
                }

                // Only a passing verification marks the row configured and fills the final stage.
                status.MarkConfigured();
                CompleteCurrentStage(status);
                if (isPrimary) PrimaryAgentConnected = true;
                AppendDetails("OpenClaw configuration verified; no release-bound receipt was created.");
            }
            catch (Exception ex)
            {
                var failureDetail = BoundReleaseFailure(ex.Message);
                status.RecordOfficialInstallerObservation(
                    AgentReleaseObservationState.InstallFailed,
                    failureDetail);
                AppendDetails("ERROR: OpenClaw official-installer setup failed: " + failureDetail);
                FailStatus(status, failureDetail, isPrimary);
            }
            finally
            {
                RecomputeCompletion();
            }
        }

        // Direct runtime route. Resolve the release first, then install,
        // configure and verify; an exact deferred-start verification is
        // non-terminal and surfaced in the details log.
        internal async Task RunHermesDeployAsync(AgentDeployStatus status, bool repair, HermesAgentInstaller installer)
        {
            var isPrimary = IsPrimaryAgent(status.AgentId);
            if (isPrimary) PrimaryAgentError = null;

            status.Begin();
            status.BeginReleaseResolution();
            SetCurrentStage(status, AgentDeployStage.Detect);
            CurrentInstallLine = "Resolving the latest Hermes release…";
            AppendDetails((repair ? "Repairing" : "Installing") + " Hermes: resolving the official latest release...");

            try
            {
                // Like OpenClaw's route, a detected Hermes goes straight to configuration; only
                // Repair (or no Hermes found) runs the release-pinned official installer.
                if (repair || installer.Detect() == AgentInstallMode.Unknown)
                {
                var (installed, installDetail) = await installer
                    .InstallAsync(BuildDirectHermesProgressHandler(status, installer), DeployCancellation)
                    .ConfigureAwait(true);
                // A missing selection means release resolution itself failed, so the row records a
                // resolution failure even if the installer returned a detail message.
                var selection = installer.LastReleaseSelection;
                if (selection is null)
                {
                    var failureDetail = BoundReleaseFailure(installDetail);
                    status.RecordReleaseObservation(
                        AgentReleaseObservationState.ReleaseResolutionFailed,
                        failureDetail);
                    FailStatus(
                        status,
                        failureDetail,
                        isPrimary);
                    return;
                }

                // The selection is recorded before the install result is checked, so a failed
                // install still shows which release was attempted.
                status.RecordReleaseSelection(
                    selection.ReleaseTag,
                    selection.ReleaseCommitSha,
                    MapReleaseTargetKind(selection.TargetKind),
                    selection.ExactTarget);
                if (!installed)
                {
                    var failureDetail = BoundReleaseFailure(installDetail);
                    status.RecordReleaseObservation(
                        AgentReleaseObservationState.InstallFailed,
                        failureDetail);
                    InstallLog.LogWarning(
                        "Hermes official installer failed; captured output tail ({TailLength} chars): {InstallerOutputTail}",
                        installDetail?.Length ?? 0,
                        installDetail);
                    FailStatus(status, failureDetail, isPrimary);
                    return;
                }

                status.RecordReleaseObservation(AgentReleaseObservationState.ReleaseInstalled);
                // The message names only the first 12 characters of the requested commit, and
                // states that the installed target is not checked against it.
                AppendDetails(
                    $"Hermes {selection.ReleaseTag} official installer completed for requested commit {selection.ReleaseCommitSha[..12]}; the installed target is not independently verified.");
                }
                else
                {
                    status.RecordReleaseObservation(AgentReleaseObservationState.InstalledCliDetected);
                    AppendDetails("Hermes detected; configuring the installed runtime.");
                }
                if (isPrimary) PrimaryAgentDetected = true;

                SetCurrentStage(status, AgentDeployStage.Connect);
                CurrentInstallLine = "Configuring Hermes for NorvaNo…";
                var (configured, configureError) = await installer.ConfigureAsync(_gatewayUrl, DeployCancellation).ConfigureAwait(true);
                if (!configured)
                {
                    FailStatus(status, "Configuration failed after Hermes installation: " + configureError, isPrimary);
                    return;
                }

                SetCurrentStage(status, AgentDeployStage.Verify);
                var (valid, verificationMessage) = await installer.VerifyAsync(DeployCancellation).ConfigureAwait(true);
                // A deferred start is accepted as success, and the row is marked configured
                // exactly as for a passing verification.
                var deferredStartOnly = IsExpectedDeferredHermesStart(installer, valid, verificationMessage);
                if (!valid && !deferredStartOnly)
                {
                    FailStatus(status, "Configuration verification failed: " + verificationMessage, isPrimary);
                    return;
                }
                if (deferredStartOnly)
                    AppendDetails("Hermes configuration and lockdown verified; runtime start is deferred.");

                status.MarkConfigured();
                CompleteCurrentStage(status);
                if (isPrimary) PrimaryAgentConnected = true;
                AppendDetails("Hermes configuration verified; no release receipt was created.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation records the selection if the progress handler had not, then classes
                // the failure by whether a release had been chosen.
                var selection = installer.LastReleaseSelection;
                if (selection is not null && !status.HasReleaseReceiptEvidence)
                {
                    status.RecordReleaseSelection(
                        selection.ReleaseTag,
                        selection.ReleaseCommitSha,
                        MapReleaseTargetKind(selection.TargetKind),
                        selection.ExactTarget);
                }

                status.RecordReleaseObservation(
                    selection is null
                        ? AgentReleaseObservationState.ReleaseResolutionFailed
                        : AgentReleaseObservationState.InstallFailed,
                    "Hermes installation was cancelled.");
                FailStatus(status, "Hermes installation was cancelled.", isPrimary);
            }
            catch (Exception ex)
            {
                // Same classification as cancellation: with no selection the failure is a
                // resolution failure, otherwise an install failure carrying the bounded exception
                // message.
                var failureDetail = BoundReleaseFailure(ex.Message);
                var selection = installer.LastReleaseSelection;
                if (selection is not null && !status.HasReleaseReceiptEvidence)
                {
                    status.RecordReleaseSelection(
                        selection.ReleaseTag,
                        selection.ReleaseCommitSha,
                        MapReleaseTargetKind(selection.TargetKind),
                        selection.ExactTarget);
                }

                var state = selection is null
                    ? AgentReleaseObservationState.ReleaseResolutionFailed
                    : AgentReleaseObservationState.InstallFailed;
                status.RecordReleaseObservation(state, failureDetail);
                AppendDetails("ERROR: Hermes setup failed: " + failureDetail);
                FailStatus(status, failureDetail, isPrimary);
            }
            finally
            {
                RecomputeCompletion();
            }
        }

        [RelayCommand]
        private async Task RetryAgentAsync(AgentDeployStatus status)
        {
            // A null parameter from the view is ignored. Retry reruns the full pipeline for this
            // row alone.
            if (status == null) return;
            await RunSingleAgentPipelineAsync(status, repair: false).ConfigureAwait(true);
        }

        [RelayCommand]
        private async Task RepairAgentAsync(AgentDeployStatus status)
        {
            // Repair starts the row at InstallOrUpdate and always passes the repair flag to Git
            // provisioning and the installer.
            if (status == null) return;
            await RunSingleAgentPipelineAsync(status, repair: true).ConfigureAwait(true);
        }

        [RelayCommand]
        private void ToggleDetails()
        {
            ShowDetails = !ShowDetails;
        }

        /// <summary>
        /// Returns null only when the step is complete; otherwise it returns the first blocking
        /// reason in a fixed order. Example: two rows, one configured and one failed, give the
        /// retry-or-repair message before the configured-count check.
        /// </summary>
        public override string Validate()
        {
            if (IsStepComplete) return null;
            if (IsDeploying) return "Deployment is in progress. Please wait.";
            if (DeploymentError != null)
                return "Deployment failed. Retry or repair the affected agent before continuing.";
            if (IsInstallingAgent) return SelectedAgentName + " installation is in progress. Please wait.";
            var configured = AgentStatuses.Count(status => status.IsConfigured);
            if (AgentStatuses.Count(status => status.IsFailure) > 0)
                return "Repair or retry each selected agent that failed before continuing.";
            if (AgentStatuses.Count > 0 && configured != AgentStatuses.Count)
                return "Every selected agent must be configured before continuing.";
            if (!DeploymentComplete) return "Deployment has not completed yet.";
            return "Setup has not completed yet.";
        }

        private bool IsPrimaryAgent(string agentId)
            => string.Equals(agentId, SelectedAgentId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Drops blank ids, falls back to the primary when none remain, and moves the primary to
        /// the front while keeping the rest in order. Example: ["hermes", "", "openclaw"] with
        /// primary openclaw gives [openclaw, hermes]. The ordering is lazy and re-evaluated on each
        /// enumeration.
        /// </summary>
        private IEnumerable<string> EffectiveSelectedAgentIds()
        {
            var ids = SelectedAgentIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            if (ids.Count == 0) ids.Add(SelectedAgentId);
            return ids.OrderByDescending(IsPrimaryAgent);
        }

        // Rebuilds the status rows from scratch, one per effective selected agent.
        internal void SeedAgentStatuses()
        {
            AgentStatuses.Clear();
            foreach (var id in EffectiveSelectedAgentIds())
                GetOrCreateStatus(id);
            OnPropertyChanged(nameof(AllAgentsFailed));
            OnPropertyChanged(nameof(HasUnresolvedFailure));
        }

        // Test-only seam (no UI binding): models a successfully deployed and
        // configured install so IsStepComplete tests can advance past the gate.
        internal void MarkDeployedForTest()
        {
            SeedAgentStatuses();
            _deployedAgentIds = EffectiveSelectedAgentIds().ToList();
            AutoStartAttempted = true;
            foreach (var st in AgentStatuses)
                st.MarkConfigured();
            RecomputeCompletion();
        }

        /// <summary>
        /// Matching ignores case, so "OpenClaw" and "openclaw" share one row. A new row takes its
        /// display name from the catalog and is appended at the end.
        /// </summary>
        private AgentDeployStatus GetOrCreateStatus(string agentId)
        {
            var existing = AgentStatuses.FirstOrDefault(s => string.Equals(s.AgentId, agentId, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var created = new AgentDeployStatus(agentId, WizardAgentCatalog.DisplayNameFor(agentId));
            AgentStatuses.Add(created);
            return created;
        }

        /// <summary>
        /// Messages that AgentRuntimeFailure classes as a broken runtime mark the row broken
        /// instead of failed. Only the primary agent's failure is mirrored into PrimaryAgentError.
        /// </summary>
        private void FailStatus(AgentDeployStatus status, string message, bool isPrimary)
        {
            // Every failure is logged with the agent id before the row's state changes.
            InstallLog.LogWarning("Agent {AgentId} deploy step failed: {FailureDetail}", status.AgentId, message);
            if (AgentRuntimeFailure.IsBrokenRuntime(message))
                status.MarkBroken(message);
            else
                status.MarkFailed(message);
            if (isPrimary) PrimaryAgentError = message;
        }

        // An all-selected completion is backed by every selected agent's own
        // verified configuration, never assumed because an install "finished".
        private void RecomputeCompletion()
        {
            IsStepComplete = AgentStatuses.Count > 0 && AgentStatuses.All(status => status.IsConfigured);
            DeploymentComplete = IsStepComplete;
            if (IsStepComplete)
            {
                DeploymentStatus = "Configuration complete.";
                PrimaryButtonLabel = "Continue";
            }

            OnPropertyChanged(nameof(AllAgentsFailed));
            OnPropertyChanged(nameof(HasUnresolvedFailure));
        }

        /// <summary>
        /// Uses local time. This is called from the credential phase, whose continuations resume on
        /// the captured context because of ConfigureAwait(true).
        /// </summary>
        private void AppendLog(string message)
        {
            DeploymentLog += $"[{DateTime.Now:HH:mm:ss}] {message}\n";
            InstallLog.LogInformation("{InstallStep}", message);
        }

        /// <summary>
        /// Maps each release target kind to the status model's enum value of the same name; any
        /// other value becomes Unknown.
        /// </summary>
        private static AgentReleaseTargetKind MapReleaseTargetKind(
            Bootstrap.Core.Agents.Releases.AgentReleaseTargetKind kind) => kind switch
        {
            Bootstrap.Core.Agents.Releases.AgentReleaseTargetKind.NpmVersion
                => AgentReleaseTargetKind.NpmVersion,
            Bootstrap.Core.Agents.Releases.AgentReleaseTargetKind.GitCommit
                => AgentReleaseTargetKind.GitCommit,
            _ => AgentReleaseTargetKind.Unknown,
        };

        /// <summary>
        /// Generic handler: every line is kept in the details log, and only non-blank lines update
        /// the one-line status.
        /// </summary>
        internal Action<string> BuildInstallProgressHandler() => line =>
        {
            // Installer progress can originate from a thread-pool reader. Keep every
            // observable view-model mutation behind the replaceable dispatch seam.
            UIThreadDispatch(() =>
            {
                AppendDetailsCore(line);
                var tail = BoundInstallerStatus(line);
                // Empty/whitespace-only lines never replace the last visible status;
                // the full stream remains in the bounded Details log.
                if (!string.IsNullOrEmpty(tail)) CurrentInstallLine = tail;
            });
        };

        /// <summary>
        /// Besides logging, it reads installer lines: a line containing "installer downloaded" (any
        /// case) moves the row to InstallOrUpdate, and the exact "Running official OpenClaw
        /// installer:" prefix marks the row as running.
        /// </summary>
        private Action<string> BuildOfficialOpenClawProgressHandler(AgentDeployStatus status) => line =>
        {
            UIThreadDispatch(() =>
            {
                AppendDetailsCore(line);
                var tail = BoundInstallerStatus(line);
                if (!string.IsNullOrEmpty(tail)) CurrentInstallLine = tail;

                if (line.Contains("installer downloaded", StringComparison.OrdinalIgnoreCase))
                {
                    status.RecordOfficialInstallerObservation(AgentReleaseObservationState.InstallerDownloaded);
                    SetCurrentStage(status, AgentDeployStage.InstallOrUpdate);
                }
                else if (line.StartsWith("Running official OpenClaw installer:", StringComparison.Ordinal))
                {
                    status.RecordOfficialInstallerObservation(AgentReleaseObservationState.RunningOfficialInstaller);
                }
            });
        };

        // Installer progress can arrive from a background stream reader. Keep all
        // UI, status, and retained-log mutations in one internal worker->UI crossing.
        private Action<string> BuildDirectHermesProgressHandler(
            AgentDeployStatus status,
            HermesAgentInstaller installer) => line =>
        {
            UIThreadDispatch(() =>
            {
                AppendDetailsCore(line);
                var tail = BoundInstallerStatus(line);
                // Empty and whitespace-only events never replace the last visible
                // status; the full stream remains in the bounded Details log.
                if (!string.IsNullOrEmpty(tail)) CurrentInstallLine = tail;

                if (!status.HasReleaseReceiptEvidence)
                {
                    var selection = installer.LastReleaseSelection;
                    if (selection is not null)
                    {
                        status.RecordReleaseSelection(
                            selection.ReleaseTag,
                            selection.ReleaseCommitSha,
                            MapReleaseTargetKind(selection.TargetKind),
                            selection.ExactTarget);
                    }
                }

                if (line.Contains("installer downloaded", StringComparison.OrdinalIgnoreCase) &&
                    status.HasReleaseReceiptEvidence)
                {
                    status.RecordReleaseObservation(AgentReleaseObservationState.InstallerDownloaded);
                    SetCurrentStage(status, AgentDeployStage.InstallOrUpdate);
                }
                else if (line.StartsWith("Running official Hermes installer:", StringComparison.Ordinal) &&
                         status.HasReleaseReceiptEvidence)
                {
                    status.RecordReleaseObservation(AgentReleaseObservationState.InstallingRelease);
                    SetCurrentStage(status, AgentDeployStage.InstallOrUpdate);
                }
            });
        };

        /// <summary>
        /// Null or blank lines become empty so that callers skip them. Example: a 600-character
        /// line becomes its first 511 characters plus an ellipsis, exactly 512.
        /// </summary>
        private static string BoundInstallerStatus(string value)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed))
                return string.Empty;

            return trimmed.Length <= MaxInstallerStatusCharacters
                ? trimmed
                : trimmed[..(MaxInstallerStatusCharacters - 1)] + "…";
        }

        /// <summary>
        /// Caller must be on the UI thread. Null messages throw. Messages longer than 65524
        /// characters keep their last 65524, so a stamped line never exceeds the log cap.
        /// </summary>
        private void AppendDetailsCore(string message)
        {
            ArgumentNullException.ThrowIfNull(message);

            const int maxLineCharacters = 65524;
            var retainedLine = message.Length <= maxLineCharacters
                ? message
                : message[^maxLineCharacters..];
            var line = $"[{DateTime.Now:HH:mm:ss}] {retainedLine}\n";

            if (DetailsLog.Length + line.Length <= MaxRetainedDetailsLogCharacters)
            {
                DetailsLog += line;
                return;
            }

            // The 33-character marker leaves 65503 characters for content. Example: a
            // 65000-character log plus a 1000-character line keeps the last 64503 old characters,
            // giving 33 + 64503 + 1000 = 65536.
            const string truncationMarker = "[older installer output omitted]\n";
            var retainedCapacity = MaxRetainedDetailsLogCharacters - truncationMarker.Length;

            // A line that fills the whole content budget replaces all older output and keeps only
            // its own last 65503 characters.
            if (line.Length >= retainedCapacity)
            {
                DetailsLog = truncationMarker + line[^retainedCapacity..];
                return;
            }

            var oldCapacity = retainedCapacity - line.Length;
            var oldTail = DetailsLog.Length > oldCapacity
                ? DetailsLog[^oldCapacity..]
                : DetailsLog;

            DetailsLog = truncationMarker + oldTail + line;
        }

        /// <summary>
        /// Public entry for log writes from any thread. It checks for null before dispatching, so a
        /// null message fails at the call site rather than later on the UI thread.
        /// </summary>
        private void AppendDetails(string message)
        {
            ArgumentNullException.ThrowIfNull(message);

            // UI-thread callers enter one synchronous test-replaceable boundary so
            // production always serializes retained-log ownership through
            // Dispatcher.UIThread.
            UIThreadDispatch(() => AppendDetailsCore(message));
        }

        /// <summary>
        /// Three outcomes: Required false means no Git was needed; Required true with an
        /// Environment means success; Required true with a null Environment carries the failure in
        /// Error.
        /// </summary>
        private sealed record ManagedGitPreparation(
            bool Required,
            ManagedGitEnvironment Environment,
            string Error);
    }
}
