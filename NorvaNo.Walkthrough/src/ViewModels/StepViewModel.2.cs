/*
 * Holds the text and flags shown for one walkthrough step; the toolkit's source generator turns
 * each field into a public property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNo.Walkthrough.ViewModels;

public sealed partial class StepViewModel : ObservableObject
{
    [ObservableProperty] private string title;

    [ObservableProperty] private string body;

    [ObservableProperty] private string? linkLabel;

    /// <summary>
    /// Set separately from LinkLabel, not derived from it.
    /// </summary>
    [ObservableProperty] private bool hasLink;

    [ObservableProperty] private bool hasInput;

    [ObservableProperty] private string? inputLabel;

    [ObservableProperty] private string? inputValue;

    [ObservableProperty] private bool isSecret;
}
