/*
 * Tracks one agent's deployment for the setup wizard's view and derives every label, icon and
 * semantic state the view binds to. Two separate state sets live here. State is driven by Begin
 * and the Mark methods. The release-evidence properties are driven either by
 * PrepareOfficialInstaller, BeginOfficialInstallerDownload and RecordOfficialInstallerObservation
 * on the official-installer path, or by BeginReleaseResolution, RecordReleaseSelection and
 * RecordReleaseObservation on the release path. Every evidence mutator ends in
 * RaiseReleaseEvidenceChanges, so computed properties that read evidence refresh together. Which
 * path applies depends on the agent id and on whether the agent was recorded as externally
 * managed.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class AgentDeployStatus(string agentId, string displayName) : ObservableObject
{
    public string AgentId { get; } = agentId;
    public string DisplayName { get; } = displayName;

    /// <summary>
    /// The generated State property raises change notifications for each listed computed property
    /// because they all read State. A new property derived from State needs its own attribute here,
    /// or bindings to it go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailure))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyPropertyChangedFor(nameof(IsConfigured))]
    [NotifyPropertyChangedFor(nameof(IsSkipped))]
    [NotifyPropertyChangedFor(nameof(IsTerminal))]
    [NotifyPropertyChangedFor(nameof(RepairRecommended))]
    [NotifyPropertyChangedFor(nameof(RetryRecommended))]
    [NotifyPropertyChangedFor(nameof(StatusIcon))]
    [NotifyPropertyChangedFor(nameof(StatusState))]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    [NotifyPropertyChangedFor(nameof(RecoveryTitle))]
    [NotifyPropertyChangedFor(nameof(RecoveryExplanation))]
    [NotifyPropertyChangedFor(nameof(RepairActionLabel))]
    [NotifyPropertyChangedFor(nameof(RetryActionLabel))]
    private AgentDeployState _state;

    [ObservableProperty]
    private string? _message;

    /// <summary>
    /// Only RecordReleaseObservation can set this state. Once it is set, IsOfficialInstaller
    /// becomes false, so the official-installer methods then throw and every evidence and recovery
    /// text switches to its externally managed branch.
    /// </summary>
    public bool IsExternallyManaged =>
        ReleaseObservationState == AgentReleaseObservationState.ExternallyManaged;

    /// <summary>
    /// The id comparison ignores case. The official-installer path is tied to this single
    /// hard-coded id and is dropped once the agent is externally managed.
    /// </summary>
    public bool IsOfficialInstaller =>
        string.Equals(AgentId, "openclaw", StringComparison.OrdinalIgnoreCase)
        && !IsExternallyManaged;

    public bool IsConfigured => State == AgentDeployState.Configured;
    public bool IsSkipped => State == AgentDeployState.Skipped;
    public bool IsFailure => State is AgentDeployState.Broken or AgentDeployState.Failed;
    /// <summary>
    /// Currently an alias of IsFailure, so it covers both Broken and Failed.
    /// </summary>
    public bool NeedsAttention => IsFailure;

    /// <summary>
    /// States not listed here, such as Pending and InProgress, count as non-terminal.
    /// </summary>
    public bool IsTerminal => State is AgentDeployState.Configured
        or AgentDeployState.Broken or AgentDeployState.Failed or AgentDeployState.Skipped;

    /// <summary>
    /// Broken points the user to repair and Failed points to retry, so at most one of these two
    /// flags is true at a time.
    /// </summary>
    public bool RepairRecommended => State == AgentDeployState.Broken;
    public bool RetryRecommended => State == AgentDeployState.Failed;

    /// <summary>
    /// Pending, InProgress and any unlisted state share the hollow-circle default.
    /// </summary>
    public string StatusIcon => State switch
    {
        AgentDeployState.Configured => "✓",
        AgentDeployState.Broken or AgentDeployState.Failed => "✗",
        AgentDeployState.Skipped => "-",
        _ => "○"
    };

    /// <summary>
    /// Skipped and Pending both fall to Neutral. Only InProgress is shown as Current.
    /// </summary>
    public NativeUiState StatusState => State switch
    {
        AgentDeployState.Configured => NativeUiState.Success,
        AgentDeployState.Broken or AgentDeployState.Failed => NativeUiState.Error,
        AgentDeployState.InProgress => NativeUiState.Current,
        _ => NativeUiState.Neutral
    };

    /// <summary>
    /// An unlisted enum value yields an empty label rather than throwing.
    /// </summary>
    public string StateLabel => State switch
    {
        AgentDeployState.Pending => "Pending",
        AgentDeployState.InProgress => "In progress",
        AgentDeployState.Configured => "Configured",
        AgentDeployState.Broken => "Needs repair",
        AgentDeployState.Failed => "Failed",
        AgentDeployState.Skipped => "Skipped",
        _ => string.Empty
    };

    /// <summary>
    /// Externally managed takes precedence, then other agents get DisplayName-based text, and the
    /// official agent gets fixed text. Within each branch, Broken selects repair wording and any
    /// other state selects install-failure wording. Because the text depends on both State and the
    /// evidence, it is notified from both sources.
    /// </summary>
    public string RecoveryTitle => IsExternallyManaged
        ? "OpenClaw Docker Compose could not be configured."
        : !IsOfficialInstaller
            ? RepairRecommended
                ? $"{DisplayName} needs a fresh official-installer repair before setup can continue."
                : $"{DisplayName} could not be installed and configured."
            : RepairRecommended
            ? "OpenClaw needs a fresh official-installer repair before setup can continue."
            : "OpenClaw could not be installed and configured.";

    /// <summary>
    /// Follows the same branch order as RecoveryTitle: externally managed first, then other agents,
    /// then the official agent, with Broken choosing the repair sentence.
    /// </summary>
    public string RecoveryExplanation => IsExternallyManaged
        ? "Retry and Repair recheck the externally managed deployment and NorvaNo configuration; neither runs an installer."
        : !IsOfficialInstaller
            ? RepairRecommended
            ? "Repair resolves the latest official release again, reruns the official installer, then detects and configures the installation."
            : "Retry and Repair each resolve the latest official release and start a fresh official installer attempt."
        : RepairRecommended
            ? "Repair downloads and reruns the current official OpenClaw installer, then detects and configures the installed CLI."
            : "Retry and Repair each start a fresh official-installer download and setup attempt.";

    public string RepairActionLabel => $"Repair {DisplayName}";
    public string RetryActionLabel => $"Retry {DisplayName}";

    /// <summary>
    /// Clearing Message stops a new attempt from still showing the previous attempt's failure text.
    /// </summary>
    public void Begin()
    {
        State = AgentDeployState.InProgress;
        Message = null;
    }

    /// <summary>
    /// Message is assigned before State, so a handler reacting to the State change already sees the
    /// matching message. A null message is allowed here, unlike MarkBroken and MarkFailed.
    /// </summary>
    public void MarkConfigured(string? message = null)
    {
        Message = message;
        State = AgentDeployState.Configured;
    }

    public void MarkBroken(string message)
    {
        Message = message;
        State = AgentDeployState.Broken;
    }

    public void MarkFailed(string message)
    {
        Message = message;
        State = AgentDeployState.Failed;
    }

    /// <summary>
    /// The message is fixed text rather than a caller-supplied reason.
    /// </summary>
    public void MarkSkipped()
    {
        Message = "Skipped by the user.";
        State = AgentDeployState.Skipped;
    }

    // Typed, non-secret evidence for official-source installer behavior.
    public string? ReleaseTag { get; private set; }
    public string? InstallerCommit { get; private set; }
    /// <summary>
    /// Unknown means no selection has been made, and HasReleaseReceiptEvidence treats it that way.
    /// </summary>
    public AgentReleaseTargetKind ReleaseTargetKind { get; private set; } =
        AgentReleaseTargetKind.Unknown;
    public string? ExactTarget { get; private set; }
    public AgentReleaseObservationState ReleaseObservationState { get; private set; } =
        AgentReleaseObservationState.NotStarted;
    public string? ReleaseObservationDetail { get; private set; }
    public string? OfficialInstallerUrl { get; private set; }
    public string? ObservedInstalledVersion { get; private set; }

    /// <summary>
    /// Resets all evidence and stores the trimmed URL, returning the state to NotStarted. This call
    /// must come before BeginOfficialInstallerDownload, which refuses a blank URL. The agent check
    /// runs first, so a non-official or externally managed agent throws InvalidOperationException
    /// even when the URL is blank.
    /// </summary>
    public void PrepareOfficialInstaller(string installerUrl)
    {
        if (!IsOfficialInstaller)
        {
            throw new InvalidOperationException(
                "Official website installer evidence is OpenClaw-specific.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(installerUrl);
        ReleaseTag = null;
        InstallerCommit = null;
        ReleaseTargetKind = AgentReleaseTargetKind.Unknown;
        ExactTarget = null;
        OfficialInstallerUrl = installerUrl.Trim();
        ObservedInstalledVersion = null;
        ReleaseObservationDetail = null;
        ReleaseObservationState = AgentReleaseObservationState.NotStarted;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// Clears any version and detail left by an earlier attempt but keeps the prepared URL, so a
    /// retry can re-download without preparing again.
    /// </summary>
    public void BeginOfficialInstallerDownload()
    {
        if (!IsOfficialInstaller || string.IsNullOrWhiteSpace(OfficialInstallerUrl))
        {
            throw new InvalidOperationException(
                "Prepare the official OpenClaw installer before downloading it.");
        }

        ObservedInstalledVersion = null;
        ReleaseObservationDetail = null;
        ReleaseObservationState = AgentReleaseObservationState.DownloadingOfficialInstaller;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// Accepts only five observation states, and the two failure states among them need a detail. A
    /// blank observedVersion keeps the earlier value: if InstalledCliDetected recorded "1.2.3" and
    /// a later InstallFailed passes no version, "1.2.3" remains. The detail is always replaced, and
    /// a blank detail clears it.
    /// </summary>
    public void RecordOfficialInstallerObservation(
        AgentReleaseObservationState state,
        string? detail = null,
        string? observedVersion = null)
    {
        // InstallerDownloaded is accepted here without any release selection, unlike in
        // RecordReleaseObservation, where RequiresReleaseSelection demands one.
        if (!IsOfficialInstaller
            || state is not (AgentReleaseObservationState.RunningOfficialInstaller
                or AgentReleaseObservationState.InstalledCliDetected
                or AgentReleaseObservationState.InstallerDownloaded
                or AgentReleaseObservationState.InstallerDownloadFailed
                or AgentReleaseObservationState.InstallFailed))
        {
            throw new ArgumentOutOfRangeException(
                nameof(state), state, "Invalid official-installer observation.");
        }

        // The is-pattern binds tighter than &&, so this reads as (state is InstallerDownloadFailed
        // or InstallFailed) && detail is blank.
        if (state is AgentReleaseObservationState.InstallerDownloadFailed
            or AgentReleaseObservationState.InstallFailed &&
            string.IsNullOrWhiteSpace(detail))
        {
            throw new ArgumentException(
                "A precise non-secret failure detail is required.", nameof(detail));
        }

        ObservedInstalledVersion = string.IsNullOrWhiteSpace(observedVersion)
            ? ObservedInstalledVersion
            : observedVersion.Trim();
        ReleaseObservationDetail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        ReleaseObservationState = state;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// Wipes every evidence field, including the installer URL, and moves to
    /// ResolvingLatestRelease. No agent check is made, so any agent can start this path.
    /// </summary>
    public void BeginReleaseResolution()
    {
        ReleaseTag = null;
        InstallerCommit = null;
        ReleaseTargetKind = AgentReleaseTargetKind.Unknown;
        ExactTarget = null;
        OfficialInstallerUrl = null;
        ObservedInstalledVersion = null;
        ReleaseObservationDetail = null;
        ReleaseObservationState = AgentReleaseObservationState.ResolvingLatestRelease;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// Validates in order: blank arguments, then a 40-hex installer commit, then a concrete target
    /// kind, then the rule that a Git-commit target matches the commit. The commit is not trimmed,
    /// so surrounding whitespace fails the length check. This does not touch OfficialInstallerUrl
    /// or ObservedInstalledVersion.
    /// </summary>
    public void RecordReleaseSelection(
        string releaseTag,
        string installerCommit,
        AgentReleaseTargetKind targetKind,
        string exactTarget)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(installerCommit);
        ArgumentException.ThrowIfNullOrWhiteSpace(exactTarget);
        if (!IsFullCommit(installerCommit))
        {
            throw new ArgumentException(
                "Installer commit must be a full 40-character hexadecimal Git commit.",
                nameof(installerCommit));
        }

        if (targetKind == AgentReleaseTargetKind.Unknown)
        {
            throw new ArgumentOutOfRangeException(
                nameof(targetKind), targetKind,
                "A concrete release target kind is required.");
        }

        // The comparison ignores case, so "ABCDEF…" and "abcdef…" (40 characters each) match. Any
        // other target kind accepts an arbitrary non-blank exactTarget.
        if (targetKind == AgentReleaseTargetKind.GitCommit &&
            (!IsFullCommit(exactTarget) ||
             !string.Equals(installerCommit, exactTarget, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException(
                "A Git-commit install target must equal the full installer-source commit.",
                nameof(exactTarget));
        }

        ReleaseTag = releaseTag.Trim();
        // Lower-casing normalises stored commits, so two selections that differ only in hex case
        // display identically.
        InstallerCommit = installerCommit.ToLowerInvariant();
        ReleaseTargetKind = targetKind;
        // Git targets are lower-cased like the commit, while other targets such as npm versions
        // only have surrounding whitespace trimmed.
        ExactTarget = targetKind == AgentReleaseTargetKind.GitCommit
            ? exactTarget.ToLowerInvariant()
            : exactTarget.Trim();
        ReleaseObservationDetail = null;
        ReleaseObservationState = AgentReleaseObservationState.ReleaseSelected;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// Rejects the three states owned by the other release methods, then requires a prior selection
    /// for post-selection states, then requires a detail for failure states. No agent check is
    /// made.
    /// </summary>
    public void RecordReleaseObservation(
        AgentReleaseObservationState state,
        string? detail = null)
    {
        if (state is AgentReleaseObservationState.NotStarted
            or AgentReleaseObservationState.ResolvingLatestRelease
            or AgentReleaseObservationState.ReleaseSelected)
        {
            throw new ArgumentOutOfRangeException(
                nameof(state), state,
                "Use BeginReleaseResolution or RecordReleaseSelection for this transition.");
        }

        // The receipt check needs all four fields that only RecordReleaseSelection fills, so any
        // earlier reset makes these observations throw until a new selection is recorded.
        if (RequiresReleaseSelection(state) && !HasReleaseReceiptEvidence)
        {
            throw new InvalidOperationException(
                "A release selection must be recorded before this observation.");
        }

        if (IsReleaseFailure(state) && string.IsNullOrWhiteSpace(detail))
        {
            throw new ArgumentException(
                "A precise non-secret failure detail is required.", nameof(detail));
        }

        // Switching to external management erases installer evidence so displays cannot show stale
        // release data. The detail is set just below, not cleared here.
        if (state == AgentReleaseObservationState.ExternallyManaged)
        {
            ReleaseTag = null;
            InstallerCommit = null;
            ReleaseTargetKind = AgentReleaseTargetKind.Unknown;
            ExactTarget = null;
            OfficialInstallerUrl = null;
            ObservedInstalledVersion = null;
        }

        ReleaseObservationDetail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        ReleaseObservationState = state;
        RaiseReleaseEvidenceChanges();
    }

    /// <summary>
    /// InstalledTargetMismatch and InstallFailed appear in both this set and IsReleaseFailure, so
    /// they need a selection and a detail.
    /// </summary>
    private static bool RequiresReleaseSelection(AgentReleaseObservationState state) =>
        state is AgentReleaseObservationState.InstallerDownloaded
            or AgentReleaseObservationState.InstallingRelease
            or AgentReleaseObservationState.ReleaseInstalled
            or AgentReleaseObservationState.InstalledTargetVerified
            or AgentReleaseObservationState.InstallFailed
            or AgentReleaseObservationState.InstalledTargetMismatch;

    /// <summary>
    /// Used only to demand a non-blank detail. ReleaseResolutionFailed is here but not in
    /// RequiresReleaseSelection, since it can occur before any selection exists.
    /// </summary>
    private static bool IsReleaseFailure(AgentReleaseObservationState state) =>
        state is AgentReleaseObservationState.ReleaseResolutionFailed
            or AgentReleaseObservationState.InstallerDownloadFailed
            or AgentReleaseObservationState.InstallFailed
            or AgentReleaseObservationState.InstalledTargetMismatch;

    /// <summary>
    /// Requires exactly 40 characters, each a hex digit in either case. For example, "abc123" fails
    /// on length and a 40-character string containing "g" fails on content.
    /// </summary>
    private static bool IsFullCommit(string value) =>
        value.Length == 40 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Raises every evidence-derived name on each change, even when only some values moved.
    /// IsExternallyManaged, IsOfficialInstaller and the recovery texts are included because they
    /// read ReleaseObservationState. A new property derived from evidence must be added here.
    /// </summary>
    private void RaiseReleaseEvidenceChanges()
    {
        OnPropertyChanged(nameof(ReleaseTag));
        OnPropertyChanged(nameof(InstallerCommit));
        OnPropertyChanged(nameof(ReleaseTargetKind));
        OnPropertyChanged(nameof(ExactTarget));
        OnPropertyChanged(nameof(ReleaseObservationState));
        OnPropertyChanged(nameof(IsExternallyManaged));
        OnPropertyChanged(nameof(IsOfficialInstaller));
        OnPropertyChanged(nameof(ReleaseObservationDetail));
        OnPropertyChanged(nameof(OfficialInstallerUrl));
        OnPropertyChanged(nameof(ObservedInstalledVersion));
        OnPropertyChanged(nameof(HasReleaseReceiptEvidence));
        OnPropertyChanged(nameof(HasReleaseObservationDetail));
        OnPropertyChanged(nameof(ReleaseTagDisplay));
        OnPropertyChanged(nameof(InstallerCommitAbbreviation));
        OnPropertyChanged(nameof(ReleaseTargetLabel));
        OnPropertyChanged(nameof(ExactTargetDisplay));
        OnPropertyChanged(nameof(InstallerEvidencePrimaryLabel));
        OnPropertyChanged(nameof(InstallerEvidencePrimaryDisplay));
        OnPropertyChanged(nameof(InstallerEvidenceSecondaryLabel));
        OnPropertyChanged(nameof(InstallerEvidenceSecondaryDisplay));
        OnPropertyChanged(nameof(InstallerEvidenceTargetLabel));
        OnPropertyChanged(nameof(InstallerEvidenceTargetDisplay));
        OnPropertyChanged(nameof(ReleaseObservationLabel));
        OnPropertyChanged(nameof(ReleaseObservationSemanticState));
        OnPropertyChanged(nameof(ReleaseObservationIcon));
        OnPropertyChanged(nameof(ReleaseEvidenceAccessibilityName));
        OnPropertyChanged(nameof(RecoveryTitle));
        OnPropertyChanged(nameof(RecoveryExplanation));
    }

    /// <summary>
    /// Requires all four selection fields together, which is what RequiresReleaseSelection gates
    /// on.
    /// </summary>
    public bool HasReleaseReceiptEvidence =>
        !string.IsNullOrWhiteSpace(ReleaseTag) &&
        !string.IsNullOrWhiteSpace(InstallerCommit) &&
        ReleaseTargetKind != AgentReleaseTargetKind.Unknown &&
        !string.IsNullOrWhiteSpace(ExactTarget);
    public bool HasReleaseObservationDetail => !string.IsNullOrWhiteSpace(ReleaseObservationDetail);

    public string ReleaseTagDisplay =>
        string.IsNullOrWhiteSpace(ReleaseTag) ? "Not selected" : ReleaseTag!;

    /// <summary>
    /// Takes the first 12 characters: a 40-character commit shows as its 12-character prefix, and a
    /// shorter value is shown whole.
    /// </summary>
    public string InstallerCommitAbbreviation =>
        string.IsNullOrWhiteSpace(InstallerCommit)
            ? "Not selected"
            : InstallerCommit![..Math.Min(12, InstallerCommit.Length)];

    public string ReleaseTargetLabel => ReleaseTargetKind switch
    {
        AgentReleaseTargetKind.NpmVersion => "Exact npm version",
        AgentReleaseTargetKind.GitCommit => "Exact Git commit",
        _ => "Exact target"
    };

    public string ExactTargetDisplay =>
        string.IsNullOrWhiteSpace(ExactTarget) ? "Not selected" : ExactTarget!;

    /// <summary>
    /// The next six properties share one three-way branch: externally managed, the official
    /// installer, or release evidence for any other agent.
    /// </summary>
    public string InstallerEvidencePrimaryLabel => IsExternallyManaged
        ? "Management"
        : IsOfficialInstaller ? "Official source" : "Release";

    public string InstallerEvidencePrimaryDisplay => IsExternallyManaged
        ? "Docker Compose"
        : IsOfficialInstaller ? "openclaw.ai" : ReleaseTagDisplay;

    public string InstallerEvidenceSecondaryLabel => IsExternallyManaged
        ? "Installer"
        : IsOfficialInstaller ? "Installer URL" : "Installer commit";

    /// <summary>
    /// For the official agent, a null URL shows "Not selected"; a non-null URL is shown exactly as
    /// stored, already trimmed by PrepareOfficialInstaller.
    /// </summary>
    public string InstallerEvidenceSecondaryDisplay => IsExternallyManaged
        ? "Externally managed"
        : IsOfficialInstaller ? OfficialInstallerUrl ?? "Not selected" : InstallerCommitAbbreviation;

    public string InstallerEvidenceTargetLabel => IsExternallyManaged
        ? "NorvaNo action"
        : IsOfficialInstaller ? "Requested install" : ReleaseTargetLabel;

    /// <summary>
    /// The requested install is always latest for the official path. An observed version is
    /// appended, giving for example "npm · latest; observed 1.2.3".
    /// </summary>
    public string InstallerEvidenceTargetDisplay => IsExternallyManaged
        ? "Configuration only"
        : IsOfficialInstaller
            ? string.IsNullOrWhiteSpace(ObservedInstalledVersion)
                ? "npm · latest"
                : $"npm · latest; observed {ObservedInstalledVersion}"
            : ExactTargetDisplay;

    /// <summary>
    /// Verified and mismatch wording follows ReleaseTargetKind, and InstallFailed wording follows
    /// the agent path. An unlisted state yields an empty label.
    /// </summary>
    public string ReleaseObservationLabel => ReleaseObservationState switch
    {
        AgentReleaseObservationState.NotStarted => "Not started",
        AgentReleaseObservationState.ExternallyManaged => "Externally managed",
        AgentReleaseObservationState.DownloadingOfficialInstaller => "Downloading official installer",
        AgentReleaseObservationState.RunningOfficialInstaller => "Running official installer",
        AgentReleaseObservationState.InstalledCliDetected => "Installed CLI detected",
        AgentReleaseObservationState.ResolvingLatestRelease => "Resolving latest release",
        AgentReleaseObservationState.ReleaseSelected => "Release selected",
        AgentReleaseObservationState.InstallerDownloaded => "Installer downloaded",
        AgentReleaseObservationState.InstallingRelease => "Installing release",
        AgentReleaseObservationState.ReleaseInstalled => "Official installer completed",
        AgentReleaseObservationState.InstalledTargetVerified => ReleaseTargetKind switch
        {
            AgentReleaseTargetKind.NpmVersion => "Installed version verified",
            AgentReleaseTargetKind.GitCommit => "Installed commit verified",
            _ => "Installed target verified"
        },
        AgentReleaseObservationState.ReleaseResolutionFailed => "Release resolution failed",
        AgentReleaseObservationState.InstallerDownloadFailed => "Installer download failed",
        AgentReleaseObservationState.InstallFailed => IsOfficialInstaller
            ? "Official installer failed"
            : "Release installation failed",
        AgentReleaseObservationState.InstalledTargetMismatch => ReleaseTargetKind switch
        {
            AgentReleaseTargetKind.NpmVersion => "Installed version mismatch",
            AgentReleaseTargetKind.GitCommit => "Installed commit mismatch",
            _ => "Installed target mismatch"
        },
        _ => string.Empty
    };

    /// <summary>
    /// NotStarted and unlisted states fall to Neutral, and every in-flight step between start and
    /// outcome is Current.
    /// </summary>
    public NativeUiState ReleaseObservationSemanticState =>
        ReleaseObservationState switch
        {
            AgentReleaseObservationState.InstalledCliDetected
                or AgentReleaseObservationState.ReleaseInstalled
                or AgentReleaseObservationState.InstalledTargetVerified =>
                    NativeUiState.Success,
            AgentReleaseObservationState.ExternallyManaged =>
                NativeUiState.Info,
            AgentReleaseObservationState.ReleaseResolutionFailed
                or AgentReleaseObservationState.InstallerDownloadFailed
                or AgentReleaseObservationState.InstallFailed
                or AgentReleaseObservationState.InstalledTargetMismatch =>
                    NativeUiState.Error,
            AgentReleaseObservationState.DownloadingOfficialInstaller
                or AgentReleaseObservationState.RunningOfficialInstaller
                or AgentReleaseObservationState.ResolvingLatestRelease
                or AgentReleaseObservationState.ReleaseSelected
                or AgentReleaseObservationState.InstallerDownloaded
                or AgentReleaseObservationState.InstallingRelease =>
                    NativeUiState.Current,
            _ => NativeUiState.Neutral
        };

    /// <summary>
    /// In-flight states share the hollow circle with NotStarted here, unlike
    /// ReleaseObservationSemanticState, which tells them apart.
    /// </summary>
    public string ReleaseObservationIcon =>
        ReleaseObservationState switch
        {
            AgentReleaseObservationState.InstalledCliDetected
                or AgentReleaseObservationState.ReleaseInstalled
                or AgentReleaseObservationState.InstalledTargetVerified => "✓",
            AgentReleaseObservationState.ReleaseResolutionFailed
                or AgentReleaseObservationState.InstallerDownloadFailed
                or AgentReleaseObservationState.InstallFailed
                or AgentReleaseObservationState.InstalledTargetMismatch => "✗",
            AgentReleaseObservationState.ExternallyManaged => "-",
            _ => "○"
        };

    /// <summary>
    /// Builds one sentence from the same display properties the visible fields use, so it follows
    /// the same three-way branch. The detail is appended only when present.
    /// </summary>
    public string ReleaseEvidenceAccessibilityName =>
        IsExternallyManaged
            ? $"OpenClaw Docker Compose is externally managed. NorvaNo performs configuration only. " +
              $"Observed state {ReleaseObservationLabel}." +
              (HasReleaseObservationDetail
                  ? " Detail: " + ReleaseObservationDetail
                  : string.Empty)
            : IsOfficialInstaller
                ? $"OpenClaw official installer. Source {InstallerEvidenceSecondaryDisplay}. " +
                  $"Requested install npm latest. Observed state {ReleaseObservationLabel}." +
                  (string.IsNullOrWhiteSpace(ObservedInstalledVersion)
                      ? string.Empty
                      : $" Observed installed version {ObservedInstalledVersion}.") +
                  (HasReleaseObservationDetail
                      ? " Detail: " + ReleaseObservationDetail
                      : string.Empty)
                : $"{DisplayName} release evidence. Release {ReleaseTagDisplay}. " +
                  $"Installer commit {InstallerCommitAbbreviation}. {ReleaseTargetLabel} {ExactTargetDisplay}. " +
                  $"Observed state {ReleaseObservationLabel}." +
                  (HasReleaseObservationDetail
                      ? " Detail: " + ReleaseObservationDetail
                      : string.Empty);

}
