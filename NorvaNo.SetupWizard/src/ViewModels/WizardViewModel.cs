using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Install;
using NorvaNo.Bootstrap.Core.Integrations;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.Bootstrap.Core.Models;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.Services;
using NorvaNo.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// Orchestrates the multi-step welcome wizard. Manages navigation between steps,
/// collects shared state (selected agent, data directory), and drives deployment.
/// </summary>
public sealed partial class WizardViewModel : ObservableObject
{
    private readonly List<WizardStepBase> _steps;
    private readonly string _defaultDataDir;
    private readonly bool _skipDeploy;
    private ILoggerFactory? _installLogFactory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    [NotifyPropertyChangedFor(nameof(CurrentStepNumber))]
    [NotifyPropertyChangedFor(nameof(CurrentStepContextLabel))]
    [NotifyPropertyChangedFor(nameof(CurrentPhaseNumber))]
    [NotifyPropertyChangedFor(nameof(CurrentPhaseLabel))]
    [NotifyPropertyChangedFor(nameof(VisibleStepContext))]
    [NotifyPropertyChangedFor(nameof(VisiblePhaseContext))]
    [NotifyPropertyChangedFor(nameof(AccessibilitySummary))]
    [NotifyPropertyChangedFor(nameof(Phases))]
    private int _currentStepIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisiblePhaseContext))]
    [NotifyPropertyChangedFor(nameof(AccessibilitySummary))]
    [NotifyPropertyChangedFor(nameof(Phases))]
    private WizardStepBase _currentStep;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>Seam: tests substitute a fast, deterministic deployer.</summary>
    internal Func<DeployServicesStepViewModel, Task> DeployStarter;

    private ILogger _installLog = NullLogger.Instance;

    /// <summary>The agent selection made in the wizard, shared by every step that uses it.</summary>
    public IReadOnlyList<string> SelectedAgentIds => SelectAgentStep.SelectedAgentIds;

    /// <summary>Opens (once, lazily) the install-run diagnostic log and hands it to the deploy and model steps.</summary>
    private void EnsureInstallRunLog(DeployServicesStepViewModel deploy, string dataDir)
    {
        // The log factory is created at most once per wizard run, on the first deploy, using the
        // data directory known at that moment; a later directory change does not move the log.
        if (_installLogFactory is null)
        {
            _installLogFactory = NorvaNoLogging.CreateLoggerFactory("setupwizard", Path.GetFullPath(dataDir));
            _installLog = _installLogFactory.CreateLogger("NorvaNo.SetupWizard");
            _installLog.LogInformation("Setup wizard install pipeline log opened (pid {Pid})", Environment.ProcessId);
        }

        // Handed over on every call, so a deploy restarted through Configure still logs into the
        // same run log.
        deploy.InstallLog = _installLog;
        foreach (var model in _steps.OfType<ModelStepViewModel>())
        {
            model.InstallLog = _installLog;
        }
    }

    internal IReadOnlyList<WizardStepBase> Steps => _steps;
    internal DeployServicesStepViewModel DeployStep => _steps.OfType<DeployServicesStepViewModel>().First();
    internal SelectAgentStepViewModel SelectAgentStep => _steps.OfType<SelectAgentStepViewModel>().First();
    internal ModelStepViewModel ModelStep => _steps.OfType<ModelStepViewModel>().First();
    internal LocalFastPathStepViewModel FastPathStep => _steps.OfType<LocalFastPathStepViewModel>().First();
    internal AccessModeStepViewModel AccessModeStep => _steps.OfType<AccessModeStepViewModel>().First();
    public string SelectedAgentId => SelectAgentStep.SelectedAgentId;
    public bool CanGoBack => CurrentStepIndex > 0;
    /// <summary>
    /// The last step can always be advanced, because Continue there launches setup instead of
    /// moving forward.
    /// </summary>
    public bool CanGoNext => CurrentStep.CanAdvance || CurrentStepIndex >= _steps.Count - 1;
    public string NextButtonText => CurrentStep.PrimaryButtonLabel ??
        (CurrentStepIndex == _steps.Count - 1 ? "Launch" : "Continue");
    public int CurrentStepNumber => WizardShellProgress.StepNumber(CurrentStepIndex);
    /// <summary>
    /// Fixed at 9 to match the nine steps built in the constructor; adding or removing a step means
    /// updating this and WizardShellProgress together.
    /// </summary>
    public int TotalStepCount => WizardShellProgress.TotalStepCount;
    public string CurrentStepContextLabel => WizardShellProgress.StepContextLabel(CurrentStepIndex);
    public int CurrentPhaseNumber => WizardShellProgress.PhaseNumber(CurrentStepIndex);
    public int TotalPhaseCount => WizardShellProgress.TotalPhaseCount;
    public string CurrentPhaseLabel => WizardShellProgress.PhaseLabel(CurrentStepIndex);
    public string VisibleStepContext => WizardShellProgress.VisibleStepContext(CurrentStepIndex);
    public string VisiblePhaseContext => WizardShellProgress.VisiblePhaseContext(CurrentStepIndex, IsPassageComplete);
    public string AccessibilitySummary => WizardShellProgress.AccessibilitySummary(CurrentStepIndex, IsPassageComplete);
    public IReadOnlyList<WizardPhasePresentation> Phases =>
        WizardShellProgress.Phases(CurrentStepIndex, IsPassageComplete);

    /// <summary>
    /// Passage completion needs both the final index (8, the ReadyStepViewModel slot in the
    /// nine-step list) and a ready step whose required outcomes all succeeded; otherwise the shell
    /// still shows the last phase as in progress.
    /// </summary>
    private bool IsPassageComplete => CurrentStepIndex == 8 &&
                                      CurrentStep is ReadyStepViewModel { AllRequiredOutcomesSuccessful: true };

    public WizardViewModel(string? dataDirectoryOverride = null, bool skipDeploy = false)
    {
        // With no override the data lives in .norvano under the user profile, e.g. a home folder
        // of /Users/x gives /Users/x/.norvano.
        _defaultDataDir = dataDirectoryOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norvano");
        _skipDeploy = skipDeploy;

        _steps =
        [
            new WelcomeStepViewModel(),
            new SelectAgentStepViewModel(),
            new SetupStepViewModel(_defaultDataDir),
            new AccessModeStepViewModel(),
            new SelectIntegrationsStepViewModel(),
            new DeployServicesStepViewModel(),
            new ModelStepViewModel(),
            new LocalFastPathStepViewModel(),
            new ReadyStepViewModel()
        ];

        // Allow tests to inject a fast deployer instead of hitting the network/filesystem.
        DeployStarter = StartDeployAsync;

        // Start deployment when the user clicks Configure on the deploy step.
        DeployStep.ConfigureRequested += OnDeployConfigureRequested;

        // Only the current step is subscribed; every navigation keeps exactly one subscription by
        // unsubscribing the old step first.
        _currentStep = _steps[0];
        SubscribeToStepChanges(_currentStep);
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        // Model step: Continue consumes the agent's own controls (its apply action), then
        // advances only when this installation has a valid default route.
        if (CurrentStep is ModelStepViewModel { IsStepComplete: false } model)
        {
            ErrorMessage = null;
            if (!await model.ApplyAllAsync().ConfigureAwait(true))
            {
                ErrorMessage = model.ApplyError ?? "Model configuration failed. Check your API key and try again.";
                return;
            }
        }

        var validationError = CurrentStep.Validate();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        ErrorMessage = null;

        // Integrations step: propagate the data directory, then persist the selection.
        if (CurrentStep is SelectIntegrationsStepViewModel selectStep)
        {
            // The data directory is pushed into the process environment before persisting, so code
            // reading NORVANO_DATA_DIR writes into the folder chosen on the setup step rather than
            // the default.
            PropagateDataDirectoryOverride();
            try
            {
                await selectStep.PersistSelectionAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // The error is shown on the step itself and navigation stops, so a selection that
                // was not saved never lets the user move past integrations.
                selectStep.LoadError = "Couldn't save your selection: " + ex.Message;
                return;
            }
        }

        // Access mode step: persist the choice into the data directory.
        if (CurrentStep is AccessModeStepViewModel accessStep)
        {
            PropagateDataDirectoryOverride();
            try
            {
                var setup = _steps.OfType<SetupStepViewModel>().First();
                accessStep.Persist(Path.GetFullPath(setup.DataDirectoryPath));
            }
            catch (Exception ex)
            {
                accessStep.SaveError = "Couldn't save your choice: " + ex.Message;
                return;
            }

            // Cleared only after a successful persist, so a message from an earlier failed attempt
            // disappears once the retry works.
            accessStep.SaveError = null;
        }

        if (CurrentStep is LocalFastPathStepViewModel fastPathStep)
        {
            PropagateDataDirectoryOverride();
            try
            {
                await fastPathStep.PersistDecisionAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                fastPathStep.SaveError = "Couldn't save your choice: " + ex.Message;
                return;
            }
        }

        // Last step: finish setup
        if (CurrentStepIndex >= _steps.Count - 1)
        {
            await FinishAsync().ConfigureAwait(true);
            return;
        }

        // Unsubscribe before moving the index so the outgoing step's later property changes no
        // longer refresh CanGoNext or NextButtonText for a step that is not shown.
        UnsubscribeFromStepChanges(CurrentStep);
        CurrentStepIndex++;

        // Trigger deployment when entering the deploy step
        if (_steps[CurrentStepIndex] is DeployServicesStepViewModel deploy)
        {
            PrepareDeployStep(deploy);
        }

        // Build the model panels when the model step is entered.
        if (_steps[CurrentStepIndex] is ModelStepViewModel enteredModel)
        {
            await PrepareModelStepAsync(enteredModel).ConfigureAwait(true);
        }

        if (_steps[CurrentStepIndex] is LocalFastPathStepViewModel fastPath)
        {
            // Started without awaiting so navigation is not held up; any failure surfaces through
            // the fast-path step, not here.
            _ = fastPath.EnterAsync();
        }

        // Populate the ready-step summary before navigating to it
        if (_steps[CurrentStepIndex] is ReadyStepViewModel ready)
        {
            PopulateReady(ready);
            // Offer tray startup.
            _ = ready.EnterTrayOfferAsync();
        }

        // CurrentStep is set separately from CurrentStepIndex, and between the two the index and
        // step disagree; property notifications raised in that gap read the old step.
        CurrentStep = _steps[CurrentStepIndex];
        SubscribeToStepChanges(CurrentStep);
        // CurrentStep's own change does not notify these two, and the new step may carry its own
        // PrimaryButtonLabel or CanAdvance, so they are raised explicitly.
        OnPropertyChanged(nameof(NextButtonText));
        OnPropertyChanged(nameof(CanGoNext));
    }

    [RelayCommand]
    private void Previous()
    {
        // At index 0 Back does nothing; the guard keeps the index from going negative.
        if (CurrentStepIndex <= 0)
        {
            return;
        }

        ErrorMessage = null;
        UnsubscribeFromStepChanges(CurrentStep);
        CurrentStepIndex--;
        CurrentStep = _steps[CurrentStepIndex];
        SubscribeToStepChanges(CurrentStep);
        OnPropertyChanged(nameof(NextButtonText));
        OnPropertyChanged(nameof(CanGoNext));
    }

    private void PropagateDataDirectoryOverride()
    {
        var setup = _steps.OfType<SetupStepViewModel>().FirstOrDefault();
        if (setup is null)
        {
            return;
        }

        var dir = setup.DataDirectoryPath;
        // A blank path leaves any earlier NORVANO_DATA_DIR value in place rather than clearing it.
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", Path.GetFullPath(dir));
    }

    private void SubscribeToStepChanges(WizardStepBase step)
    {
        step.PropertyChanged += OnStepPropertyChanged;
    }

    private void UnsubscribeFromStepChanges(WizardStepBase step)
    {
        step.PropertyChanged -= OnStepPropertyChanged;
    }

    private void OnStepPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WizardStepBase.IsStepComplete) or nameof(WizardStepBase.CanAdvance))
        {
            OnPropertyChanged(nameof(CanGoNext));
        }

        if (e.PropertyName == nameof(WizardStepBase.PrimaryButtonLabel))
        {
            OnPropertyChanged(nameof(NextButtonText));
        }

        // Completion of the ready step changes the phase display, which depends on
        // IsPassageComplete and not on the index, so it must be refreshed here.
        if (sender is ReadyStepViewModel
            && e.PropertyName == nameof(ReadyStepViewModel.AllRequiredOutcomesSuccessful))
        {
            OnPropertyChanged(nameof(Phases));
            OnPropertyChanged(nameof(VisiblePhaseContext));
            OnPropertyChanged(nameof(AccessibilitySummary));
        }
    }

    internal void PopulateReady(ReadyStepViewModel ready)
    {
        var setup = _steps.OfType<SetupStepViewModel>().First();
        var deployStep = DeployStep;
        // The gateway port is fixed at 5100 here and in FinishAsync; the two must stay equal or
        // the ready summary points at the wrong URL.
        var gatewayPort = 5100;

        ready.DataDirectory = setup.DataDirectoryPath;
        ready.InstallDirectory = setup.InstallDirectoryPath;
        ready.GatewayUrl = $"http://localhost:{gatewayPort}";

        var modelStep = ModelStep;
        var selectedAgentIds = SelectedAgentIds;
        var agentNames = SelectAgentStep.SelectedAgentsDisplay;

        // Statuses line up by position with the selected ids; a missing status becomes null, which
        // shows as "not reported" and keeps the agent row from succeeding.
        var selectedStatuses = selectedAgentIds.Select(
            agentId => deployStep.AgentStatuses.FirstOrDefault(
                status => string.Equals(status.AgentId, agentId, StringComparison.OrdinalIgnoreCase))).ToArray();
        var agentState = RequiredAgentState(selectedStatuses);
        var agentText = agentState == NativeUiState.Success
            ? agentNames + " configured"
            : string.Join("; ", selectedAgentIds.Select((agentId, index) => {
                var status = selectedStatuses[index];
                return WizardAgentCatalog.DisplayNameFor(agentId) + " " + AgentReceiptStateLabel(status);
            }));

        var modelLines = modelStep.ModelSummaryLines;
        // Model success needs one summary line per selected agent, e.g. two agents with one line
        // is Attention, not Success.
        var modelState = !string.IsNullOrWhiteSpace(modelStep.ApplyError) ? NativeUiState.Error
            : modelStep.IsStepComplete && modelLines.Count == selectedAgentIds.Count ? NativeUiState.Success
            : modelLines.Count > 0 ? NativeUiState.Attention
            : NativeUiState.Neutral;

        var adminState = !string.IsNullOrWhiteSpace(deployStep.CredentialPreparationError) ? NativeUiState.Error
            : deployStep.AdminAccessReady && deployStep.GatewayTokenReady ? NativeUiState.Success
            : deployStep.Skipped && !deployStep.CredentialPreparationAttempted ? NativeUiState.Info
            : deployStep.CredentialPreparationAttempted ? NativeUiState.Attention
            : NativeUiState.Neutral;
        var adminText = adminState switch
        {
            NativeUiState.Info => "Skipped by development profile",
            NativeUiState.Error => "Credential preparation failed",
            NativeUiState.Success => "Encrypted locally",
            _ => "Credential preparation incomplete"
        };

        // Only these detail rows decide the overall state; the fast-path row added below is
        // informational and never changes it.
        var detailRows = new List<ReadyReceiptRowPresentation>
        {
            deployStep switch
            {
                _ when !string.IsNullOrWhiteSpace(deployStep.DeploymentError) =>
                    new ReadyReceiptRowPresentation("Services", "Configuration failed", NativeUiState.Error, false),
                { Skipped: true } => new("Services", "Skipped by development profile", NativeUiState.Info, false),
                { DeploymentComplete: true, ServicesStarted: true, GatewayHealthy: true } =>
                    new("Services", "Gateway and Executor configured", NativeUiState.Success, false),
                _ => new("Services", "Configuration incomplete", NativeUiState.Attention, false)
            },
            new("Agents", agentText, agentState, false),
            new("Model", modelLines.Count > 0 ? string.Join("\n", modelLines) : "Not configured", modelState, true),
            new("Admin access", adminText, adminState, false)
        };
        var rows = new List<ReadyReceiptRowPresentation>(detailRows);
        if (FastPathStep.HasPendingDecision)
        {
            rows.Add(new ReadyReceiptRowPresentation("Local fast path", "Ready to finish from Home", NativeUiState.Info, false));
        }

        // A skipped deploy yields Info only when every row is Success or Info; any Error wins
        // first, and anything else falls to Attention.
        var readyState = detailRows.Any(static row => row.State == NativeUiState.Error) ? NativeUiState.Error
            : deployStep.Skipped && detailRows.All(static row => row.State is NativeUiState.Success or NativeUiState.Info)
                ? NativeUiState.Info
                : detailRows.All(static row => row.State == NativeUiState.Success) ? NativeUiState.Success : NativeUiState.Attention;
        var success = readyState == NativeUiState.Success;
        var (title, subtitle) = readyState switch
        {
            NativeUiState.Success => (
                "NorvaNo is ready to govern " + agentNames + ".",
                "Gateway, Executor, agent connections, and encrypted credentials are configured."),
            NativeUiState.Error => (
                "NorvaNo could not finish configuring " + agentNames + ".",
                "Review the failed receipt item before launching the dashboard."),
            NativeUiState.Info => (
                "Development preview is complete.",
                "Service deployment and credential preparation were intentionally skipped by this launch profile."),
            _ => (
                "NorvaNo still needs attention before it can govern " + agentNames + ".",
                "Review the incomplete receipt items before launching the dashboard.")
        };
        ready.SetPresentation(new ReadyPresentation(success, readyState, agentNames, title, subtitle, rows));

        // "Move this installer to the Trash" — only when we're the installer and extracted
        // into a different location. Never for the installed product bundle itself.
        ready.CanOfferTrashInstaller = false;
        if (OperatingSystem.IsMacOS() && PayloadExtractor.HasPayload)
        {
            var ownBundle = FindOwnInstallerBundle();
            // The installer bundle is never offered for trashing when it is the install target
            // itself, since moving it would remove the installed product.
            if (ownBundle is not null && !PathEquals(ownBundle, Path.GetFullPath(setup.InstallDirectoryPath)))
            {
                ready.InstallerBundlePath = ownBundle;
                ready.CanOfferTrashInstaller = true;
            }
        }
    }

    /// <summary>
    /// Any failed or broken agent makes the row an Error; an empty selection can never count as
    /// Success.
    /// </summary>
    private static NativeUiState RequiredAgentState(
        IReadOnlyList<AgentDeployStatus?> selectedStatuses) =>
        selectedStatuses.Any(static status => status?.State is AgentDeployState.Failed or AgentDeployState.Broken)
            ? NativeUiState.Error
            : selectedStatuses.Count > 0 &&
              selectedStatuses.All(static status => status?.State == AgentDeployState.Configured)
                ? NativeUiState.Success
                : NativeUiState.Attention;

    private static string AgentReceiptStateLabel(AgentDeployStatus? status) => status?.State switch
    {
        AgentDeployState.Pending => "pending",
        AgentDeployState.InProgress => "in progress",
        AgentDeployState.Configured => "configured",
        AgentDeployState.Broken => "needs repair",
        AgentDeployState.Failed => "failed",
        AgentDeployState.Skipped => "skipped",
        _ => "not reported"
    };

    /// <summary>
    /// Comparison ignores case and a trailing separator, so /Applications/App.app/ and
    /// /applications/app.app count as equal.
    /// </summary>
    private static bool PathEquals(string first, string second) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the model step's panels from the selected agents, the deploy mode, and any
    /// local providers detected in the data directory.
    /// </summary>
    internal async Task PrepareModelStepAsync(ModelStepViewModel model)
    {
        // Local provider detection is best-effort; a failure leaves the list empty.
        IReadOnlyList<LocalProviderDescriptor> detection = Array.Empty<LocalProviderDescriptor>();
        // Any detection failure, including an invalid path, falls back to no local providers
        // instead of blocking the model step.
        try
        {
            var dataDir = _steps.OfType<SetupStepViewModel>().First().DataDirectoryPath;
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                detection = await LocalProviderSource.DetectAsync(Path.GetFullPath(dataDir), CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch
        {
            detection = Array.Empty<LocalProviderDescriptor>();
        }

        model.BuildPanels(
            this.SelectedAgentIds,
            this.SelectedAgentId,
            DeployStep.EffectiveMode,
            detection);
    }

    /// <summary>
    /// Hands the wizard's shared state (data directory, admin key) to the deploy step so it can
    /// write real configuration, and auto-starts the deployment the first time the step opens.
    /// </summary>
    internal void PrepareDeployStep(DeployServicesStepViewModel deploy)
    {
        var setup = _steps.OfType<SetupStepViewModel>().First();
        deploy.SetDataDirectory(setup.DataDirectoryPath);
        // The admin key and whether it was rotated are passed each time the step is entered, so
        // going back and changing setup is picked up.
        deploy.SetAdminKey(setup.AdminKey, setup.AdminKeyRotated);
        deploy.SelectedAgentId = SelectedAgentId;
        deploy.SelectedAgentIds = SelectedAgentIds;

        // In installer mode, the deploy step targets the install directory the payload is extracted into.
        if (PayloadExtractor.HasPayload)
        {
            deploy.SetInstallDirectory(Path.GetFullPath(setup.InstallDirectoryPath));
        }

        // The development profile always runs (and skips) deployment; otherwise it auto-starts once.
        if (_skipDeploy || (deploy.CanConfigure && !deploy.AutoStartAttempted))
        {
            deploy.AutoStartAttempted = true;
            // Not awaited; deployment progress and errors are reported through the deploy step's
            // own properties.
            DeployStarter(deploy);
        }
    }

    private void OnDeployConfigureRequested(object? sender, EventArgs e)
    {
        if (sender is DeployServicesStepViewModel deploy)
        {
            DeployStarter(deploy);
        }
    }

    private Task StartDeployAsync(DeployServicesStepViewModel deploy)
    {
        var setup = _steps.OfType<SetupStepViewModel>().First();
        EnsureInstallRunLog(deploy, setup.DataDirectoryPath);
        // The programs the install step runs (SecretStore, MCP bridge) are looked up in the
        // install folder chosen on the storage step first; installer mode extracts them there.
        OpenClawMcpBridgeConfig.InstallDirectoryHint = Path.GetFullPath(setup.InstallDirectoryPath);
        // The payload check comes before the skip check, so installer mode always extracts files
        // even under the development profile.
        if (PayloadExtractor.HasPayload)
        {
            string installDir = Path.GetFullPath(setup.InstallDirectoryPath);
            deploy.SetInstallDirectory(installDir);
            return ExtractThenDeployAsync(deploy, installDir);
        }

        if (_skipDeploy)
        {
            // Development profile: skip deployment.
            return deploy.SkipForDevelopment();
        }

        return deploy.DeployAsync();
    }

    /// <summary>
    /// Installer mode: extract the embedded payload into the installation directory first,
    /// then run the normal deployment against it.
    /// </summary>
    private async Task ExtractThenDeployAsync(DeployServicesStepViewModel deploy, string installDir)
    {
        deploy.DeploymentStatus = "Installing files...";
        deploy.IsDeploying = true;
        var extractStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();

        try
        {
            _installLog.LogInformation("Payload extraction started, destination {InstallDirectory}", installDir);
            await PayloadExtractor.ExtractAsync(
                installDir,
                status => deploy.DeploymentStatus = "Installing: " + status,
                _ => { },
                default,
                _installLog).ConfigureAwait(true);
            // Extraction may not keep execute bits, so they are set before anything in the install
            // directory is launched.
            PayloadExtractor.SetExecutablePermissions(installDir);

            // First-run MCP registration targets this bundle, not the developer's build output.
            OpenClawMcpBridgeConfig.InstallDirectoryHint = installDir;

            _installLog.LogInformation(
                "Payload extraction completed in {DurationMs} ms",
                System.Diagnostics.Stopwatch.GetElapsedTime(extractStartedAt).TotalMilliseconds);
            deploy.DeploymentStatus = "Installation complete. Configuring...";
            deploy.IsDeploying = false;
        }
        catch (Exception ex)
        {
            _installLog.LogError(
                ex,
                "Payload extraction failed after {DurationMs} ms, destination {InstallDirectory}",
                System.Diagnostics.Stopwatch.GetElapsedTime(extractStartedAt).TotalMilliseconds,
                installDir);
            deploy.DeploymentError = $"Failed to extract files: {ex.Message}";
            deploy.DeploymentStatus = "Installation failed.";
            deploy.IsDeploying = false;
            // Deployment is not attempted after a failed extraction, since it would run against an
            // incomplete install directory.
            return;
        }

        if (_skipDeploy)
        {
            await deploy.SkipForDevelopment().ConfigureAwait(true);
        }
        else
        {
            await deploy.DeployAsync().ConfigureAwait(true);
        }
    }

    private async Task FinishAsync()
    {
        var setupStep = _steps.OfType<SetupStepViewModel>().First();
        var dataDir = Path.GetFullPath(setupStep.DataDirectoryPath);

        try
        {
            DataDirectory.EnsureCreated(dataDir);
            // The active agent is written before the admin key, so an admin-key failure leaves the
            // agent choice already on disk.
            await PersistActiveAgentAsync(dataDir).ConfigureAwait(true);

            // Ensure the stored admin key for this installation.
            var (keyPersisted, adminKey, keyError) = await AdminKeySecretStore.EnsureAsync(dataDir).ConfigureAwait(true);
            // An empty key counts as failure even when it is reported as persisted; setup stops
            // before any configuration is written.
            if (!keyPersisted || string.IsNullOrWhiteSpace(adminKey))
            {
                ErrorMessage = $"Setup failed: could not store the admin key: {keyError}";
                return;
            }

            var deployStep = _steps.OfType<DeployServicesStepViewModel>().First();

            var result = new SetupResult
            {
                DataDirectory = dataDir,
                AdminKey = adminKey,
                WorkspacePath = Path.Combine(dataDir, "workspace"),
                GatewayPort = 5100,
                OpenClawConfigured = deployStep.PrimaryAgentConnected,
                OpenClawInstallMode = deployStep.PrimaryAgentConnected ? deployStep.DetectedMode.ToString() : null,
                InstallDirectory = Path.GetFullPath(setupStep.InstallDirectoryPath)
            };

            // Configuration must be written before MarkSetupComplete so a completed marker never
            // points at a missing config.
            await DataDirectory.WriteConfigAsync(dataDir, result).ConfigureAwait(true);

            // The data directory exists and configuration is written: mark setup complete.
            DataDirectory.MarkSetupComplete(dataDir);
            _installLog.LogInformation("Setup configuration written and marked complete");

            // Server Mode account + firewall happen only AFTER setup is complete and the data
            // directory exists.
            await FinalizeAccessModeAsync(dataDir).ConfigureAwait(true);

            try
            {
                // Registration runs after the access mode is finalized; an exception here is
                // swallowed.
                InstallRegistration.RegisterAfterInstall(Path.GetFullPath(setupStep.InstallDirectoryPath));
            }
            catch
            {
                // Best effort: a registration failure does not undo a completed install.
            }

            // Hand off to the tray agent so the wizard can exit.
            LaunchTrayAgent(dataDir, Path.GetFullPath(setupStep.InstallDirectoryPath));
            _installLog.LogInformation("TrayAgent launched; wizard finishing");

            // Installer mode: move the installer bundle to the Trash when the user asked for it.
            // Best-effort; never blocks setup completion.
            var ready = _steps.OfType<ReadyStepViewModel>().First();
            if (ready.CanOfferTrashInstaller
                && ready.TrashInstallerAfterExit
                && !string.IsNullOrEmpty(ready.InstallerBundlePath))
            {
                TrashInstallerBundle(ready.InstallerBundlePath);
            }

            // Shutdown happens only after the tray launch was attempted, so the wizard never exits
            // before the hand-off.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown(0);
            }
        }
        catch (Exception ex)
        {
            // Any failure after MarkSetupComplete still shows here, but the completed marker stays
            // written.
            _installLog.LogError(ex, "Setup finish failed");
            ErrorMessage = "Setup failed: " + ex.Message;
        }
    }

    internal async Task FinalizeAccessModeAsync(string dataDir)
    {
        var accessStep = AccessModeStep;
        // Local-only choices need nothing written here; the access step already persisted them.
        if (!accessStep.IsServerMode)
        {
            return;
        }

        // A user who declined the account cannot get an anonymous network Gateway, so no
        // firewall rule is even attempted for them.
        if (string.IsNullOrWhiteSpace(accessStep.PendingPasswordHash))
        {
            WriteLocalFallback("NotAttempted",
                "No remote account credential was prepared; Server Mode was not enabled.");
            return;
        }

        var seed = await IdentitySeedWriteFunc(
            dataDir, accessStep.Username.Trim(), accessStep.PendingPasswordHash, CancellationToken.None)
            .ConfigureAwait(true);
        if (!seed.Success)
        {
            WriteLocalFallback("NotAttempted",
                "The remote account could not be stored (" + seed.Detail +
                "); Server Mode was not enabled. Create the account and enable Server Mode " +
                "from Settings.");
            return;
        }

        // The firewall rule is added only after the account is stored, so a failed account never
        // leaves an open port.
        var firewall = await FirewallAddRuleFunc(accessStep.PublicPort, CancellationToken.None)
            .ConfigureAwait(true);
        // If the firewall helper does not allow Server Mode, setup falls back to Local-only and
        // records the firewall status and detail.
        if (!firewall.AllowsServerMode)
        {
            WriteLocalFallback(firewall.Status.ToString(),
                firewall.Detail + " Setup completed in Local-only mode; enable Server Mode from Settings to try again.");
            return;
        }

        NetworkModeChangeFiles.WriteResult(dataDir,
            new NetworkModeApplyResult(
                $"wizard-{Guid.NewGuid():N}",
                GatewayNetworkMode.Server,
                accessStep.PublicPort,
                firewall.Status.ToString(),
                firewall.Detail,
                "NotNeeded",
                "Applied during first-run setup, before the first Gateway start.",
                DateTimeOffset.UtcNow));

        void WriteLocalFallback(string firewallStatus, string notice)
        {
            // Fallback always writes LocalOnly on port 5101, while the result record still carries
            // the chosen public port for Settings.
            NetworkModeFile.Write(dataDir, GatewayNetworkMode.LocalOnly, NetworkModeFile.DefaultLocalPort);
            NetworkModeChangeFiles.WriteResult(dataDir,
                new NetworkModeApplyResult(
                    $"wizard-{Guid.NewGuid():N}",
                    GatewayNetworkMode.LocalOnly,
                    accessStep.PublicPort,
                    firewallStatus,
                    notice,
                    "NotNeeded",
                    "Setup completed in Local-only mode; enable Server Mode from Settings when ready.",
                    DateTimeOffset.UtcNow));
        }
    }

    internal Task PersistActiveAgentAsync(string dataDir)
        => ActiveAgentStore.WriteInstalledAsync(SelectedAgentIds, SelectedAgentId, dataDir);

    /// <summary>
    /// Spawns the tray as a separate process so the wizard can exit.
    /// </summary>
    private static void LaunchTrayAgent(string dataDir, string installDir)
    {
        // Lookup order: the tray in the install directory, then NorvaNo beside this executable,
        // then a development build output.
        var trayPath = PayloadExtractor.FindTrayAgentExecutable(installDir);
        if (trayPath is null)
        {
            // Fall back to the main executable beside this one.
            var baseDir = AppContext.BaseDirectory;
            var exeName = OperatingSystem.IsWindows() ? "NorvaNo.exe" : "NorvaNo";
            var self = Path.Combine(baseDir, exeName);
            if (File.Exists(self))
            {
                trayPath = self;
            }
            else
            {
                // Development builds run from bin/<config>/<tfm>/; look for the tray agent's
                // build output with the same configuration and framework.
                var framework = Path.GetFileName(baseDir.TrimEnd(Path.DirectorySeparatorChar));
                var configuration = Path.GetFileName(
                    Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar)));
                var sibling = Path.Combine(
                    Path.GetFullPath(Path.Combine(
                        baseDir, "..", "..", "..", "..", "NorvaNo.TrayAgent", "bin",
                        configuration!, framework!)),
                    exeName);
                if (File.Exists(sibling))
                {
                    trayPath = sibling;
                }
            }
        }

        // With no tray found the wizard still finishes and exits without starting the tray.
        if (trayPath is null)
        {
            return;
        }

        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = trayPath,
                ArgumentList = { "--data-dir", dataDir },
                UseShellExecute = false,
                CreateNoWindow = false
            };
            // Point the tray at the bundled .NET runtime when one ships inside the bundle.
            var root = MacBundleLayout.ResolveDotNetRoot(Path.GetDirectoryName(trayPath))
                       ?? MacBundleLayout.ResolveDotNetRoot(installDir);
            if (root is not null)
            {
                // The bundled runtime is put first on PATH so the tray uses it over any
                // system-wide .NET.
                startInfo.Environment["DOTNET_ROOT"] = root;
                startInfo.Environment["PATH"] = root + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            }
            System.Diagnostics.Process.Start(startInfo);
        }
        catch { }
    }

    /// <summary>
    /// Finds the installer bundle we are currently running from, walking up from the
    /// executable. Returns null when running from the installed product bundle or outside a bundle.
    /// </summary>
    private static string? FindOwnInstallerBundle()
    {
        var exePath = Environment.ProcessPath;
        if (exePath is null)
        {
            return null;
        }

        // Walking stops at the first .app ancestor, so an inner bundle decides the result even
        // when it is nested in another.
        for (var dir = new DirectoryInfo(Path.GetDirectoryName(exePath)!); dir is not null; dir = dir.Parent)
        {
            if (dir.Name.EndsWith(".app", StringComparison.Ordinal))
            {
                return MacInstallLocationResolver.IsInstalledProductBundle(dir.FullName)
                    ? null
                    : dir.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// Best-effort: move the installer bundle to the macOS Trash (Finder first; plain move
    /// as the fallback). Never deletes permanently.
    /// </summary>
    private static void TrashInstallerBundle(string bundlePath)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            // Backslashes are escaped before quotes so the quote escapes added next are not
            // doubled, keeping the AppleScript string intact.
            var escaped = bundlePath.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "osascript",
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-e", "tell application \"Finder\" to delete POSIX file \"" + escaped + "\"" }
            });
            // Waits at most five seconds; a Finder call still running or failing falls through to
            // the plain move.
            process?.WaitForExit(5000);
            if (process is { HasExited: true, ExitCode: 0 })
            {
                return;
            }
        }
        catch
        {
            // Fall through to the plain move.
        }

        // Plain move into ~/.Trash as the fallback (name-collision safe).
        try
        {
            var trash = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash");
            Directory.CreateDirectory(trash);
            var destination = Path.Combine(trash, Path.GetFileName(bundlePath));
            // A name collision in the Trash gets a GUID suffix, e.g. Setup.app becomes Setup-<32
            // hex>.app, so nothing there is overwritten.
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                destination = Path.Combine(trash,
                    $"{Path.GetFileNameWithoutExtension(bundlePath)}-{Guid.NewGuid():N}{Path.GetExtension(bundlePath)}");
            }

            Directory.Move(bundlePath, destination);
        }
        catch
        {
            // Best-effort: the install stays usable and the user can delete the bundle later.
        }
    }

    /// <summary>
    /// Seam: tests supply a fake install-time account seed writer so they never touch the real
    /// secret store or data directory. Production points at <see cref="IdentitySeedWriter"/>.
    /// </summary>
    internal Func<string, string, string, CancellationToken, Task<(bool Success, string Detail)>> IdentitySeedWriteFunc
        = IdentitySeedWriter.WriteAsync;

    /// <summary>
    /// Seam: tests supply a fake firewall-rule function so they never change the host firewall.
    /// Production points at <see cref="ServerModeFirewall.AddRuleAsync"/>.
    /// </summary>
    internal Func<int, CancellationToken, Task<FirewallHelperResult>> FirewallAddRuleFunc
        = ServerModeFirewall.AddRuleAsync;
}
