/*
 * Models one selectable integration entry in the setup wizard, with text and state derived from
 * its name and selection flag for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed partial class IntegrationSelectionItem : ObservableObject
{
    /// <summary>
    /// Uppercases the first character using the invariant culture, so "alpha" gives "A"; empty or
    /// whitespace-only names give "?".
    /// </summary>
    public string Monogram =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? "?"
            : DisplayName.Substring(0, 1).ToUpperInvariant();

    public NativeUiState SelectionState =>
        IsSelected
            ? NativeUiState.Current
            : NativeUiState.Neutral;

    public string SelectionStatus =>
        IsSelected
            ? "Selected"
            : "Not selected";

    /// <summary>
    /// The generated IsSelected property also raises change notifications for the two computed
    /// properties, which would otherwise show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionState))]
    [NotifyPropertyChangedFor(nameof(SelectionStatus))]
    private bool _isSelected;

    public string CatalogId { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string Summary { get; init; } = "";

    public string Category { get; init; } = "";
}
