/*
 * Runs the wizard step that picks which agents NorvaNo governs. One agent id is chosen as the
 * default, and the InstallBoth flag adds one more catalog agent as a secondary. Every display
 * property is computed from those two fields, so each field's attributes list the computed
 * properties to re-announce when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class SelectAgentStepViewModel : WizardStepBase
{
    /// <summary>
    /// When true, SelectedAgentIds gains a secondary agent, and the badges and status text switch
    /// to default/secondary wording.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedAgentIds))]
    [NotifyPropertyChangedFor(nameof(SelectedAgentsDisplay))]
    [NotifyPropertyChangedFor(nameof(ShowOpenClawDefaultBadge))]
    [NotifyPropertyChangedFor(nameof(ShowOpenClawSecondaryBadge))]
    [NotifyPropertyChangedFor(nameof(ShowHermesDefaultBadge))]
    [NotifyPropertyChangedFor(nameof(ShowHermesSecondaryBadge))]
    [NotifyPropertyChangedFor(nameof(OpenClawSelectionStatus))]
    [NotifyPropertyChangedFor(nameof(HermesSelectionStatus))]
    private bool _installBoth = false;

    public override string Title => "Choose the agents NorvaNo will govern.";

    public IReadOnlyList<AgentChoice> AvailableAgents { get; } = WizardAgentCatalog.AvailableAgents;

    /// <summary>
    /// Any id other than "hermes" (case-insensitive) counts as the OpenClaw choice in the
    /// properties below. The id is not checked against the catalog.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedAgentName))]
    [NotifyPropertyChangedFor(nameof(SelectedAgentsDisplay))]
    [NotifyPropertyChangedFor(nameof(IsHermesAgent))]
    [NotifyPropertyChangedFor(nameof(SelectedAgentIds))]
    [NotifyPropertyChangedFor(nameof(OpenClawSelectionState))]
    [NotifyPropertyChangedFor(nameof(HermesSelectionState))]
    [NotifyPropertyChangedFor(nameof(OpenClawSelectionIndicator))]
    [NotifyPropertyChangedFor(nameof(HermesSelectionIndicator))]
    [NotifyPropertyChangedFor(nameof(OpenClawSelectionStatus))]
    [NotifyPropertyChangedFor(nameof(HermesSelectionStatus))]
    [NotifyPropertyChangedFor(nameof(ShowOpenClawDefaultBadge))]
    [NotifyPropertyChangedFor(nameof(ShowOpenClawSecondaryBadge))]
    [NotifyPropertyChangedFor(nameof(ShowHermesDefaultBadge))]
    [NotifyPropertyChangedFor(nameof(ShowHermesSecondaryBadge))]
    private string _selectedAgentId = "openclaw";

    public SelectAgentStepViewModel()
    {
        // A default agent id exists from the start, so the step is complete without any click.
        IsStepComplete = true;
        PrimaryButtonLabel = "Continue";
    }

    [RelayCommand]
    private void SelectAgent(string? id)
    {
        // Blank or null ids are ignored, so this command never empties SelectedAgentId.
        if (!string.IsNullOrWhiteSpace(id))
        {
            SelectedAgentId = id;
        }
    }

    /// <summary>
    /// This is derived from the Hermes check rather than a comparison with "openclaw", so exactly
    /// one of the two cards is current at any time.
    /// </summary>
    private bool IsOpenClawSelected => !IsHermesAgent;
    public NativeUiState OpenClawSelectionState => IsOpenClawSelected
        ? NativeUiState.Current
        : NativeUiState.Neutral;
    public NativeUiState HermesSelectionState => IsHermesAgent
        ? NativeUiState.Current
        : NativeUiState.Neutral;
    public string OpenClawSelectionIndicator => IsOpenClawSelected ? "●" : "○";
    public string HermesSelectionIndicator => IsHermesAgent ? "●" : "○";
    public string OpenClawSelectionStatus => BuildSelectionStatus(IsOpenClawSelected);
    public string HermesSelectionStatus => BuildSelectionStatus(IsHermesAgent);
    /// <summary>
    /// Badges appear only with InstallBoth. The selected card then gets the default badge and the
    /// other card gets the secondary badge.
    /// </summary>
    public bool ShowOpenClawDefaultBadge => InstallBoth && IsOpenClawSelected;
    public bool ShowOpenClawSecondaryBadge => InstallBoth && !IsOpenClawSelected;
    public bool ShowHermesDefaultBadge => InstallBoth && IsHermesAgent;
    public bool ShowHermesSecondaryBadge => InstallBoth && !IsHermesAgent;

    public string SelectedAgentName => WizardAgentCatalog.DisplayNameFor(SelectedAgentId);

    public string SelectedAgentsDisplay => WizardAgentCatalog.JoinDisplayNames(SelectedAgentIds);

    public bool IsHermesAgent => string.Equals(SelectedAgentId, "hermes", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> SelectedAgentIds
    {
        get
        {
            if (!InstallBoth)
            {
                return new[] { SelectedAgentId };
            }

            // The secondary agent is the first catalog id that differs case-insensitively from the
            // selection. For example, with a catalog of openclaw and hermes and hermes selected,
            // the result is hermes then openclaw, with the selection first.
            string secondary = AvailableAgents
                                .Select(a => a.Id)
                                .FirstOrDefault(id => !string.Equals(id, SelectedAgentId, StringComparison.OrdinalIgnoreCase))
                            ?? string.Empty;
            // If the catalog holds no other id, the list falls back to the selection alone, even
            // with InstallBoth set.
            return string.IsNullOrEmpty(secondary)
                ? new[] { SelectedAgentId }
                : new[] { SelectedAgentId, secondary };
        }
    }

    private string BuildSelectionStatus(bool isSelected)
    {
        // The unselected card reads as secondary only when both agents are installed.
        if (!isSelected)
        {
            return InstallBoth ? "Installed as secondary agent" : "Not selected";
        }

        return InstallBoth
            ? "Selected; default agent for NorvaNo chat"
            : "Selected";
    }
}
