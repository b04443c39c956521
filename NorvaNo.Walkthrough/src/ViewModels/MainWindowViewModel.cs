/*
 * Runs a multi-step walkthrough window: each definition step is wrapped in a StepViewModel, the
 * current index moves with Back and Next, and Next is blocked while the current step's required
 * input is empty. Finishing gathers the entered values and writes a "completed" result as JSON to
 * the result path. Cancel, or closing the window any other way, writes "cancelled". Only the first
 * write attempt happens. BindWindow must be called before Cancel or Finish can close the window,
 * and before a window close can record a cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core.Walkthroughs;
using NorvaNo.Logging;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Walkthrough.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
  private readonly ILogger _log = Program.RunLog;
  private readonly WalkthroughDefinition _definition;
  private readonly string _resultPath;
  private Window? _window;
  /// <summary>
  /// This is set before the write is tried, so a failed write still blocks later attempts,
  /// including the one from OnWindowClosing after Close.
  /// </summary>
  private bool _hasWrittenResult;

  public MainWindowViewModel(WalkthroughDefinition definition, string resultPath)
  {
    _definition = definition;
    _resultPath = resultPath;

    Steps = [.. definition.Steps.Select(s => new StepViewModel(s))];
    foreach (StepViewModel step in Steps)
    {
      // Typing into a step changes CanAdvance, so every step change re-raises the navigation
      // properties.
      step.PropertyChanged += (_, _) => NotifyNavigationState();
    }

    CurrentStepIndex = 0;
  }

  public IReadOnlyList<StepViewModel> Steps { get; }

  public string Title => _definition.Title;

  public string Subtitle => _definition.Subtitle;

  [ObservableProperty]
  public partial int CurrentStepIndex { get; set; }

  /// <summary>
  /// This throws if the definition has no steps. Back and Next keep the index between 0 and
  /// Steps.Count - 1.
  /// </summary>
  public StepViewModel CurrentStep => Steps[CurrentStepIndex];

  public string ProgressLabel => $"Step {CurrentStepIndex + 1} of {Steps.Count}";

  public bool CanGoBack => CurrentStepIndex > 0;

  /// <summary>
  /// With a single step, index 0 is both the first and the last step, so the button reads "Finish"
  /// straight away.
  /// </summary>
  public bool IsLastStep => CurrentStepIndex == Steps.Count - 1;

  public string NextButtonText => IsLastStep ? "Finish" : "Next";

  public bool CanAdvance => CurrentStep.InputSatisfiesRequired;

  public void BindWindow(Window window)
  {
    _window = window;
    window.Closing += OnWindowClosing;
  }

  /// <summary>
  /// These properties have no backing fields, so the bound UI refreshes them only through these
  /// notifications.
  /// </summary>
  private void NotifyNavigationState()
  {
    OnPropertyChanged(nameof(CanGoBack));
    OnPropertyChanged(nameof(IsLastStep));
    OnPropertyChanged(nameof(NextButtonText));
    OnPropertyChanged(nameof(CanAdvance));
    OnPropertyChanged(nameof(ProgressLabel));
  }

  [RelayCommand]
  private void Back()
  {
    if (CanGoBack)
    {
      CurrentStepIndex--;
    }
  }

  [RelayCommand]
  private void Next()
  {
    // Stops a direct command call from moving past a required input that is still empty.
    if (!CanAdvance)
    {
      return;
    }

    if (IsLastStep)
    {
      // On the last step, Next finishes instead of incrementing, so the index never goes past the
      // end.
      CompleteAndClose();
      return;
    }

    CurrentStepIndex++;
  }

  [RelayCommand]
  private void Cancel()
  {
    // The result is written before Close, so the closing handler sees the flag already set and
    // does nothing.
    WriteResult(new WalkthroughResult { Status = "cancelled" });
    _window?.Close();
  }

  [RelayCommand]
  private void OpenLink()
  {
    WalkthroughLink? link = CurrentStep.Link;
    // Relative or malformed URLs are ignored without any message.
    if (link is null || !Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri))
    {
      return;
    }

    // Only http and https links are handed to the OS browser.
    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
    {
      return;
    }

    try
    {
      // UseShellExecute lets the OS open the URL with its default handler.
      Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
    catch (Exception ex)
    {
      _log.LogWarning(ex, "Failed to open the walkthrough link");
    }
  }

  private void CompleteAndClose()
  {
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (StepViewModel step in Steps)
    {
      // Empty values are skipped, but whitespace-only values are kept. If two steps share an input
      // key, the later step's value wins.
      if (step.Input is not null && !string.IsNullOrEmpty(step.InputValue))
      {
        values[step.Input.Key] = step.InputValue;
      }
    }

    WriteResult(new WalkthroughResult { Status = "completed", Values = values });
    _window?.Close();
  }

  private void OnWindowClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
  {
    // Covers the window being closed any way other than the footer buttons.
    if (!_hasWrittenResult)
    {
      WriteResult(new WalkthroughResult { Status = "cancelled" });
    }
  }

  private void WriteResult(WalkthroughResult result)
  {
    if (_hasWrittenResult)
    {
      return;
    }

    _hasWrittenResult = true;
    try
    {
      // For a bare file name this is empty, so no directory is created and the file goes in the
      // current directory.
      string? directory = Path.GetDirectoryName(_resultPath);
      if (!string.IsNullOrEmpty(directory))
      {
        Directory.CreateDirectory(directory);
      }

      using FileStream stream = File.Create(_resultPath);
      JsonSerializer.Serialize(stream, result, WalkthroughJsonContext.Default.WalkthroughResult);
      _log.LogInformation("Walkthrough result written, status {WalkthroughStatus}", result.Status);
    }
    catch (Exception ex)
    {
      _log.LogWarning(ex, "Failed to write the walkthrough result file");
    }
  }

  partial void OnCurrentStepIndexChanged(int value)
  {
    _log.LogInformation("Walkthrough page {StepNumber} of {StepCount}", value + 1, Steps.Count);
    NotifyNavigationState();
    OnPropertyChanged(nameof(CurrentStep));
  }
}
