/*
 * Backs the optional integrations step. It builds one selectable item per catalog entry at
 * construction and keeps the ticked count current through each item's change events. Ticked items
 * are written out only when PersistSelectionAsync is called. Derived flags such as ShowEmptyState
 * have no setters, so every change to their inputs re-raises them by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.Bootstrap.Core.ActionItems;
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class SelectIntegrationsStepViewModel : WizardStepBase
{
    [ObservableProperty]
    private ObservableCollection<IntegrationSelectionItem> _integrations = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _loadError;

    public int SelectedCount => Integrations.Count(i => i.IsSelected);
    public bool HasSelections => SelectedCount > 0;
    public bool HasIntegrations => Integrations.Count > 0;
    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadError);
    public bool ShowEmptyState => !IsLoading && !HasLoadError && !HasIntegrations;

    public override string Title => "Integrations";

    public SelectIntegrationsStepViewModel()
        : this(IntegrationCatalog.GetEntries)
    {
    }

    /// <summary>
    /// The catalog source is injectable, and the public constructor passes
    /// IntegrationCatalog.GetEntries. Loading runs synchronously inside the constructor.
    /// </summary>
    internal SelectIntegrationsStepViewModel(Func<IReadOnlyList<CatalogEntry>> catalogLoader)
    {
        IsStepComplete = true; // Skippable
        // This runs before any item exists, so the label starts as "Skip for now".
        UpdatePrimaryButtonLabel();
        try
        {
            foreach (CatalogEntry entry in catalogLoader())
            {
                IntegrationSelectionItem item = new IntegrationSelectionItem
                {
                    CatalogId = entry.Id,
                    DisplayName = entry.DisplayName,
                    Summary = entry.Description,
                    Category = entry.Category,
                };
                // This subscription is what lets ticking an item refresh SelectedCount and the
                // button label.
                item.PropertyChanged += OnItemPropertyChanged;
                Integrations.Add(item);
            }
        }
        catch (Exception ex)
        {
            // A failing loader does not throw out of the constructor. Items added before the
            // failure stay in the list, and the message surfaces through HasLoadError.
            LoadError = $"Couldn't load the integrations catalog: {ex.Message}";
        }

        IsLoading = false;
        // The collection's Add does not raise these computed properties, so they are announced
        // once after loading.
        OnPropertyChanged(nameof(HasIntegrations));
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    public async Task PersistSelectionAsync(CancellationToken ct)
    {
        // With nothing ticked, the writer is never called.
        if (SelectedCount == 0)
        {
            return;
        }

        var selected = Integrations
            .Where(i => i.IsSelected)
            .Select(i => new SelectedIntegration { CatalogId = i.CatalogId, DisplayName = i.DisplayName })
            .ToArray();
        await SelectedIntegrationsWriter.WriteAsync(selected, ct).ConfigureAwait(false);
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on an item leave the count unchanged, so they are ignored.
        if (e.PropertyName != nameof(IntegrationSelectionItem.IsSelected))
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelections));
        UpdatePrimaryButtonLabel();
    }

    /// <summary>
    /// For example, two ticked items give "Continue with 2".
    /// </summary>
    private void UpdatePrimaryButtonLabel()
    {
        PrimaryButtonLabel = HasSelections
            ? $"Continue with {SelectedCount}"
            : "Skip for now";
    }

    /// <summary>
    /// The toolkit's generated setter calls this, which keeps the empty state in step with the
    /// loading flag.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    partial void OnLoadErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(ShowEmptyState));
    }
}
