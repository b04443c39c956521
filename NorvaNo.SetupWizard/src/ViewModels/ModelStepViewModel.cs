using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// The model step (the view model of SetupPages/AgentModelConfigurationPage): one
/// <see cref="AgentModelPanelViewModel"/> per selected agent, the default agent first, shown as
/// tabs; with several agents a toggle switches to one shared panel whose provider, model and key
/// are applied to every agent. Continue applies them.
/// </summary>
public sealed partial class ModelStepViewModel : WizardStepBase
{
    [ObservableProperty] private string? _applyError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroupMode), nameof(IsToolMode), nameof(HasSelectedTab), nameof(SelectedConfigurationPanel), nameof(CurrentStatusText))]
    private bool _isModeToggleChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedConfigurationPanel), nameof(HasSelectedTab))]
    private int _selectedTabIndex;

    public override string Title => "Configure models";

    /// <summary>The install-run log, handed over by the wizard before the step is used.</summary>
    internal ILogger InstallLog { get; set; } = NullLogger.Instance;

    /// <summary>One panel per agent.</summary>
    public ObservableCollection<AgentModelPanelViewModel> Tabs { get; } = new();

    /// <summary>The shared panel (providers every selected agent supports); null with one agent.</summary>
    public AgentModelPanelViewModel? Groups { get; private set; }

    public bool HasModeToggle => Groups is not null;

    public string ModeToggleText => "Use the same model for all agents";

    public bool IsGroupMode => IsModeToggleChecked && Groups is not null;

    public bool IsToolMode => !IsGroupMode;

    public AgentModelPanelViewModel? SelectedConfigurationPanel =>
        IsToolMode && SelectedTabIndex >= 0 && SelectedTabIndex < Tabs.Count ? Tabs[SelectedTabIndex] : null;

    public bool HasSelectedTab => SelectedConfigurationPanel is not null;

    public string CurrentStatusText => IsGroupMode
        ? "One provider, model and key for " + string.Join(" and ", Tabs.Select(tab => tab.DisplayName)) + "."
        : "Each agent gets its own provider, model and key.";

    /// <summary>Continue stays available: it applies the panels, and a failed apply keeps the step.</summary>
    public override bool CanAdvance => Tabs.Count > 0;

    public IReadOnlyList<string> ModelSummaryLines => IsStepComplete
        ? Tabs.Select(panel => panel.DisplayName + ": " + panel.SummaryText).ToArray()
        : Array.Empty<string>();

    public void BuildPanels(
        IReadOnlyList<string> agentIds,
        string primaryAgentId,
        OpenClawInstallMode openClawMode,
        IReadOnlyList<LocalProviderDescriptor> localProviders)
    {
        Tabs.Clear();
        foreach (var agentId in agentIds.OrderByDescending(id => string.Equals(id, primaryAgentId, StringComparison.OrdinalIgnoreCase)))
        {
            Tabs.Add(new AgentModelPanelViewModel(
                agentId,
                WizardAgentCatalog.DisplayNameFor(agentId),
                string.Equals(agentId, primaryAgentId, StringComparison.OrdinalIgnoreCase),
                openClawMode,
                localProviders: localProviders));
        }

        Groups = Tabs.Count > 1
            ? new AgentModelPanelViewModel(Tabs[0].AgentId, "All agents", true, openClawMode, Tabs.Select(tab => tab.AgentId).ToArray())
            : null;
        IsModeToggleChecked = false;
        SelectedTabIndex = 0;
        ApplyError = null;
        IsStepComplete = false;
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(HasModeToggle));
        OnPropertyChanged(nameof(SelectedConfigurationPanel));
        OnPropertyChanged(nameof(HasSelectedTab));
        OnPropertyChanged(nameof(CanAdvance));
    }

    public async Task<bool> ApplyAllAsync()
    {
        ApplyError = null;
        foreach (var panel in Tabs)
        {
            var (ok, error) = IsGroupMode
                ? await panel.ApplySharedAsync(Groups!.SelectedCatalogId ?? string.Empty, Groups.SelectedProviderModelId ?? string.Empty, Groups.ApiKey).ConfigureAwait(true)
                : await panel.ApplyAsync().ConfigureAwait(true);
            if (!ok)
            {
                InstallLog.LogWarning("Model configuration for {AgentId} failed: {Error}", panel.AgentId, error);
                ApplyError = panel.DisplayName + ": " + error;
                return false;
            }
        }

        IsStepComplete = true;
        OnPropertyChanged(nameof(ModelSummaryLines));
        return true;
    }
}
