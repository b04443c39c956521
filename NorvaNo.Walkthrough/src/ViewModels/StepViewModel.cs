/*
 * Flattens a step's fields for binding, with empty-string fallbacks when the link or input is
 * missing, and holds the typed value. InputSatisfiesRequired is re-raised on each edit, and
 * MainWindowViewModel uses that to update CanAdvance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.Bootstrap.Core.Walkthroughs;

namespace NorvaNo.Walkthrough.ViewModels;

// Wraps one catalog step with the mutable input value the user types into.
public sealed partial class StepViewModel : ObservableObject
{
  public StepViewModel(WalkthroughStep step)
  {
    Step = step;
    InputValue = "";
  }

  public WalkthroughStep Step { get; }

  public string Title => Step.Title;

  public string Body => Step.Body;

  public WalkthroughLink? Link => Step.Link;

  public WalkthroughInput? Input => Step.Input;

  public bool HasLink => Step.Link is not null;

  public bool HasInput => Step.Input is not null;

  /// <summary>
  /// Only the exact, case-sensitive Kind "secret" masks the input. A missing input gives false.
  /// </summary>
  public bool IsSecret => Step.Input?.Kind == "secret";

  public string InputLabel => Step.Input?.Label ?? "";

  public string LinkLabel => Step.Link?.Label ?? "";

  [ObservableProperty]
  public partial string? InputValue { get; set; }

  /// <summary>
  /// For example, a required input holding "  " gives false, while an optional one gives true.
  /// </summary>
  public bool InputSatisfiesRequired =>
    Step.Input is null || !Step.Input.Required || !string.IsNullOrWhiteSpace(InputValue);

  partial void OnInputValueChanged(string? value)
  {
    OnPropertyChanged(nameof(InputSatisfiesRequired));
  }
}
