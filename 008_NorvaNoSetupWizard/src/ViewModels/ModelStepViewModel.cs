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
/// The model step: one <see cref="AgentModelPanelViewModel"/> per selected agent, the default
/// agent first; Continue applies every panel.
/// </summary>
public sealed partial class ModelStepViewModel : WizardStepBase
{
    [ObservableProperty] private string? _applyError;

    public override string Title => "Configure models";

    /// <summary>The install-run log, handed over by the wizard before the step is used.</summary>
    internal ILogger InstallLog { get; set; } = NullLogger.Instance;

    public ObservableCollection<AgentModelPanelViewModel> Panels { get; } = new();

    /// <summary>Continue stays available: it applies the panels, and a failed apply keeps the step.</summary>
    public override bool CanAdvance => Panels.Count > 0;

    public IReadOnlyList<string> ModelSummaryLines => IsStepComplete
        ? Panels.Select(panel => panel.DisplayName + ": " + panel.SummaryText).ToArray()
        : Array.Empty<string>();

    public void BuildPanels(
        IReadOnlyList<string> agentIds,
        string primaryAgentId,
        OpenClawInstallMode openClawMode,
        IReadOnlyList<LocalProviderDescriptor> localProviders)
    {
        Panels.Clear();
        foreach (var agentId in agentIds.OrderByDescending(id => string.Equals(id, primaryAgentId, StringComparison.OrdinalIgnoreCase)))
        {
            Panels.Add(new AgentModelPanelViewModel(
                agentId,
                WizardAgentCatalog.DisplayNameFor(agentId),
                string.Equals(agentId, primaryAgentId, StringComparison.OrdinalIgnoreCase),
                openClawMode,
                localProviders: localProviders));
        }

        IsStepComplete = false;
        OnPropertyChanged(nameof(CanAdvance));
    }

    public async Task<bool> ApplyAllAsync()
    {
        ApplyError = null;
        foreach (var panel in Panels)
        {
            var (ok, error) = await panel.ApplyAsync().ConfigureAwait(true);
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
