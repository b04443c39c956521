/*
 * View model for the wizard's final summary step, plus an optional offer to install a tray
 * extension. A single ReadyPresentation object, assigned through SetPresentation, feeds several
 * read-only properties, so one assignment refreshes all of their bindings. EnterTrayOfferAsync
 * uses an injected predicate to decide whether the offer is shown. The install and skip commands
 * then run an injected installer and record "completed" or "dismissed" through an injected state
 * writer. The public constructor supplies the real implementations, and the internal one accepts
 * substitutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.State;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.Services;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>The wizard's closing "Ready" step.</summary>
public sealed partial class ReadyStepViewModel : WizardStepBase
{
    [ObservableProperty]
    private string _dataDirectory = string.Empty;

    [ObservableProperty]
    private string _installDirectory = string.Empty;

    /// <summary>
    /// The path to the original installer bundle file (e.g.
    /// <c>norvano-0.1.2-linux-x64.tar.gz</c>) when this wizard run was
    /// launched from one. Empty (the default) for every normal run.
    /// </summary>
    public string InstallerBundlePath { get; set; } = string.Empty;

    [ObservableProperty]
    private string _gatewayUrl = "http://localhost:5100";

    /// <summary>
    /// Each derived property further down reads from this object, so every one of them must appear
    /// in the NotifyPropertyChangedFor list; a property left off would keep showing its old value
    /// after SetPresentation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllRequiredOutcomesSuccessful))]
    [NotifyPropertyChangedFor(nameof(TerminalState))]
    [NotifyPropertyChangedFor(nameof(ConfiguredAgentsDisplay))]
    [NotifyPropertyChangedFor(nameof(VerdictText))]
    [NotifyPropertyChangedFor(nameof(SupportingExplanation))]
    [NotifyPropertyChangedFor(nameof(ReceiptRows))]
    [NotifyPropertyChangedFor(nameof(VerdictGlyph))]
    [NotifyPropertyChangedFor(nameof(VerdictAccessibilityName))]
    private ReadyPresentation _presentation = ReadyPresentation.Incomplete;

    /// <summary>
    /// Changing this also raises a notification for the toggle label, because that label's text is
    /// computed from this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AdvancedDetailsToggleLabel))]
    private bool _showAdvancedDetails;

    [ObservableProperty]
    private bool _showTrayExtensionOffer;

    [ObservableProperty]
    private string _trayOfferStatus = string.Empty;

    [ObservableProperty]
    private bool _isInstallingTrayExtension;

    [ObservableProperty]
    private bool _showWaylandReloginNote;

    /// <summary>
    /// Injected seams so the offer's decision/state/install branches are
    /// deterministically testable without touching a real DBus session,
    /// file system, or package manager.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _shouldOfferTrayExtension;
    /// <summary>
    /// The installer receives a callback that it calls with output lines, and it returns an outcome
    /// that the install command switches on.
    /// </summary>
    private readonly Func<Action<string>, CancellationToken, Task<TrayExtensionInstallResult>> _installTrayExtension;
    /// <summary>
    /// Receives the status string to record; this class only ever passes "completed" or
    /// "dismissed".
    /// </summary>
    private readonly Func<string, CancellationToken, Task> _writeTrayExtensionState;
    /// <summary>
    /// Captured once at construction, it chooses both the post-install message and whether the
    /// re-login note is shown.
    /// </summary>
    private readonly bool _sessionIsWayland;

    [ObservableProperty]
    private bool _canOfferTrashInstaller;

    [ObservableProperty]
    private bool _trashInstallerAfterExit;

    /// <summary>
    /// Production wiring: the GNOME checks, the AppIndicator installer, the state store and the
    /// session type read from DesktopSessionInfo.
    /// </summary>
    public ReadyStepViewModel()
        : this(
            shouldOfferTrayExtension: DefaultShouldOfferAsync,
            installTrayExtension: (onOutput, ct) =>
                new GnomeAppIndicatorInstaller().InstallAndEnableAsync(onOutput, ct),
            writeTrayExtensionState: (status, ct) => TrayExtensionStore.WriteAsync(
                new TrayExtensionStateFile { Status = status }, ct),
            sessionIsWayland: DesktopSessionInfo.IsWayland)
    {
    }

    internal ReadyStepViewModel(
        Func<CancellationToken, Task<bool>> shouldOfferTrayExtension,
        Func<Action<string>, CancellationToken, Task<TrayExtensionInstallResult>> installTrayExtension,
        Func<string, CancellationToken, Task> writeTrayExtensionState,
        bool sessionIsWayland)
    {
        _shouldOfferTrayExtension = shouldOfferTrayExtension;
        _installTrayExtension = installTrayExtension;
        _writeTrayExtensionState = writeTrayExtensionState;
        _sessionIsWayland = sessionIsWayland;
        // Read-only summary step: nothing to fill in, so it is already
        // complete and its primary action ("Launch dashboard") is enabled from
        // the moment the screen renders.
        IsStepComplete = true;
        // The action label says what the primary action actually does.
        PrimaryButtonLabel = "Launch dashboard";
    }

    /// <summary>The tray offer's decision, reified for tests.</summary>
    internal async Task EnterTrayOfferAsync(CancellationToken ct = default)
    {
        // Any exception from the predicate, including cancellation, hides the offer instead of
        // reaching the caller; ConfigureAwait(true) resumes on the captured context before the
        // property is set.
        try
        {
            ShowTrayExtensionOffer = await _shouldOfferTrayExtension(ct).ConfigureAwait(true);
        }
        catch
        {
            ShowTrayExtensionOffer = false;
        }
    }

    /// <summary>
    /// Returns true only on Linux under GNOME when the DBus probe finds no tray host and the store
    /// does not report the offer as resolved. For example, GNOME with no host and no stored record
    /// gives true, while any tray host present gives false.
    /// </summary>
    private static async Task<bool> DefaultShouldOfferAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsLinux() || !DesktopSessionInfo.IsGnome)
        {
            return false;
        }

        if (new DBusTrayCapabilityProbe().IsTrayHostAvailable())
        {
            return false;
        }

        return !await TrayExtensionStore.IsResolvedAsync(ct).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task InstallTrayExtension()
    {
        // Ignores repeat invocations while an install is still running, so two installs never
        // overlap.
        if (IsInstallingTrayExtension)
        {
            return;
        }

        IsInstallingTrayExtension = true;
        ShowWaylandReloginNote = false;
        TrayOfferStatus = "Installing…";
        try
        {
            // Each output line replaces the status text, so the user sees only the most recent
            // line; CancellationToken.None means this view model never cancels an install.
            var result = await _installTrayExtension(
                line => TrayOfferStatus = line,
                CancellationToken.None).ConfigureAwait(true);

            switch (result.Outcome)
            {
                case TrayExtensionInstallOutcome.Installed:
                    // The state is recorded before the offer is hidden; on Wayland the message
                    // asks for a log-out instead of a session restart.
                    await PersistTrayStateAsync("completed").ConfigureAwait(true);
                    ShowWaylandReloginNote = _sessionIsWayland;
                    TrayOfferStatus = _sessionIsWayland
                        ? "Installed. The tray icon will appear after you log out and back in. NorvaNo works fully via its dashboard window in the meantime."
                        : "Installed. The tray icon will appear after you restart your session.";
                    ShowTrayExtensionOffer = false;
                    break;
                // All three outcomes are recorded as "dismissed", and the installer's Detail text
                // is preferred over the generic message when it is present.
                case TrayExtensionInstallOutcome.Declined:
                case TrayExtensionInstallOutcome.ElevationUnavailable:
                case TrayExtensionInstallOutcome.Unsupported:
                    await PersistTrayStateAsync("dismissed").ConfigureAwait(true);
                    TrayOfferStatus = result.Detail ?? "Skipped. NorvaNo works fully via its dashboard window.";
                    ShowTrayExtensionOffer = false;
                    break;
                // Nothing is recorded and the offer stays visible, so the user can retry or skip.
                case TrayExtensionInstallOutcome.Failed:
                    TrayOfferStatus = result.Detail ?? "The install failed. You can try again or skip.";
                    break;
            }
        }
        finally
        {
            // The busy flag is reset even if the installer throws; the exception itself still
            // propagates out of the command.
            IsInstallingTrayExtension = false;
        }
    }

    [RelayCommand]
    private async Task SkipTrayExtension()
    {
        await PersistTrayStateAsync("dismissed").ConfigureAwait(true);
        ShowTrayExtensionOffer = false;
        TrayOfferStatus = string.Empty;
    }

    /// <summary>
    /// A failed state write is swallowed, so the caller's status and visibility updates still run
    /// afterwards.
    /// </summary>
    private async Task PersistTrayStateAsync(string status)
    {
        try
        {
            await _writeTrayExtensionState(status, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // Best-effort.
        }
    }

    public override string Title => "Ready";

    public override bool ShowShellTitle => false;

    /// <summary>
    /// These pass-throughs read straight from Presentation and rely on the field's change
    /// notifications to refresh.
    /// </summary>
    public bool AllRequiredOutcomesSuccessful => Presentation.AllRequiredOutcomesSuccessful;

    public NativeUiState TerminalState => Presentation.TerminalState;

    public string ConfiguredAgentsDisplay => Presentation.ConfiguredAgentsDisplay;

    public string VerdictText => Presentation.VerdictText;

    public string SupportingExplanation => Presentation.SupportingExplanation;

    public IReadOnlyList<ReadyReceiptRowPresentation> ReceiptRows => Presentation.ReceiptRows;

    public string VerdictGlyph => Presentation.VerdictGlyph;

    public string VerdictAccessibilityName => Presentation.VerdictAccessibilityName;

    /// <summary>
    /// The text spells out the current state, so the label itself reports whether the details are
    /// expanded.
    /// </summary>
    public string AdvancedDetailsToggleLabel
        => ShowAdvancedDetails ? "Advanced details, expanded" : "Advanced details, collapsed";

    public string LaunchExplanation
        => "Launch dashboard starts NorvaNo's local services and opens the dashboard.";

    /// <summary>
    /// Assigning the property raises change notifications for Presentation and for every derived
    /// property listed on the field.
    /// </summary>
    public void SetPresentation(ReadyPresentation presentation)
    {
        Presentation = presentation;
    }
}
