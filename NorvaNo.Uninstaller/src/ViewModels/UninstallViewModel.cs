using System.Collections.ObjectModel;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.Bootstrap.Core.Uninstall;
using NorvaNo.Uninstaller.Services;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Uninstaller.ViewModels;

/// <summary>
/// Drives the uninstall wizard: the choice, the live checklist, run
/// log, and summary.
/// </summary>
public partial class UninstallViewModel : ObservableObject
{
    private readonly UninstallOptions _options;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChoicePhase), nameof(IsProgressPhase), nameof(IsDonePhase))]
    private UninstallPhase _phase;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemoveEverything))]
    private bool _keepAgents = true;

    [ObservableProperty]
    private string _currentStepTitle = "";

    [ObservableProperty]
    private string _logText = "";

    [ObservableProperty]
    private bool _hasIssues;

    [ObservableProperty]
    private string _summary = "";

    /// <summary>
    /// Problems to show on the summary: any step that failed or
    /// partially completed, with its detail, then anything left behind
    /// on disk.
    /// </summary>
    public ObservableCollection<string> LeftBehind { get; } = new();

    /// <summary>
    /// The file run log: every step's start, milestones, outcome, and
    /// leftovers. Steps reach it through the runner callback installed
    /// in <see cref="WrapForRunLog"/>; the app points this at its file
    /// sink.
    /// </summary>
    internal Microsoft.Extensions.Logging.ILogger RunLog { get; set; } =
        Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>
    /// Called just before the remove-data-dir step deletes the
    /// directory holding the run log and settings file. Defaults to a
    /// no-op; the app wires it to close the run-log file so the
    /// directory can be removed.
    /// </summary>
    internal System.Action CloseRunLog { get; set; } = () => { };

    internal UninstallViewModel(UninstallOptions options)
    {
        _options = options;
    }

    /// <summary>True while showing the choice (start) UI.</summary>
    public bool IsChoicePhase => Phase == UninstallPhase.Choice;

    /// <summary>True while showing the live checklist.</summary>
    public bool IsProgressPhase => Phase == UninstallPhase.Progress;

    /// <summary>True when the run has finished and the summary is shown.</summary>
    public bool IsDonePhase => Phase == UninstallPhase.Done;

    /// <summary>
    /// "Remove everything, including my agents" toggle: the inverse of
    /// <see cref="KeepAgents"/>.
    /// </summary>
    public bool RemoveEverything
    {
        get => !KeepAgents;
        // Writing KeepAgents raises the change notification for RemoveEverything, so both bindings
        // stay in step.
        set => KeepAgents = !value;
    }

    /// <summary>True when any step reported leftovers.</summary>
    public bool HasLeftBehind => LeftBehind.Count > 0;

    [RelayCommand]
    private async Task UninstallAsync()
    {
        // Phase moves to Progress before the first await, so a second invocation (for example a
        // double click) returns here and cannot start a second run.
        if (Phase != UninstallPhase.Choice) return;

        Phase = UninstallPhase.Progress;
        // The choice is read once on the UI thread, so toggling the checkbox after the run starts
        // cannot change the plan being built.
        var keepAgents = KeepAgents;
        RunLog.LogInformation("Uninstall started (keep agents {KeepAgents})", keepAgents);

        // Progress<T> captures the UI synchronization context when it is created, so ApplyEvent
        // runs on the UI thread even though the steps report from a pool thread.
        var progress = new Progress<UninstallStepEvent>(ApplyEvent);
        UninstallReport report;
        try
        {
            // Building the plan and running the steps happen on a pool thread so the checklist
            // keeps repainting.
            report = await Task.Run(async () =>
            {
                var steps = UninstallPlanBuilder.Build(_options, keepAgents, null, null)
                             .Select(WrapForRunLog)
                             .ToList();
                // Nothing cancels a started run. The Cancel command only shuts the app down.
                return await UninstallEngine.RunAsync(steps, progress, CancellationToken.None).ConfigureAwait(false);
            });
        }
        catch (Exception ex)
        {
            RunLog.LogError(ex, "Uninstall failed to start");
            AppendLog("Uninstall failed to start: " + ex.Message);
            Summary = "Uninstall failed to start: " + ex.Message;
            HasIssues = true;
            Phase = UninstallPhase.Done;
            return;
        }

        BuildSummary(report);
        Phase = UninstallPhase.Done;
    }

    /// <summary>
    /// Wraps a built step so the run log captures what
    /// <see cref="UninstallEngine"/> would otherwise keep to its
    /// progress sink: each step's start (and its leftovers on the way
    /// out) at information level, and every <c>context.Log</c> detail
    /// line. The data root is about to be removed, so the
    /// <c>remove-data-dir</c> step logs its start line and then closes
    /// the run log via <see cref="CloseRunLog"/>.
    /// </summary>
    internal UninstallStep WrapForRunLog(UninstallStep step) => step with
    {
        Run = async (ctx, ct) =>
        {
            // The step is matched by its literal id. If that id is renamed, the run log is never
            // closed before its directory is deleted.
            if (step.Id == "remove-data-dir")
            {
                // The run log lives under the directory this step removes,
                // so it is closed before the step runs.
                RunLog.LogInformation("Step {StepId} starting; closing the run log (the data root is about to be removed)", step.Id);
                CloseRunLog();
            }
            else
            {
                RunLog.LogInformation("Step {StepId} started: {StepTitle}", step.Id, step.Title);
            }

            // Each detail line is sent both to the engine's own context, which keeps the live
            // checklist fed, and to the run log.
            var result = await step.Run(new UninstallStepContext
            {
                Log = line =>
                {
                    ctx.Log(line);
                    RunLog.LogInformation("{UninstallStepDetail}", line);
                }
            }, ct).ConfigureAwait(false);

            if (result.Status != UninstallStepStatus.Done)
                RunLog.LogWarning("Step {StepId} finished {StepStatus}: {StepDetail}", step.Id, result.Status, result.Detail ?? "no further detail");
            else
                RunLog.LogInformation("Step {StepId} finished {StepStatus}", step.Id, result.Status);

            // A step may return null leftovers, which is treated as none.
            foreach (var item in result.LeftBehind ?? Array.Empty<string>())
                RunLog.LogWarning("Left behind: {LeftBehindItem}", item);

            return result;
        }
    };

    [RelayCommand]
    private void Cancel() => Shutdown();

    [RelayCommand]
    private void Close() => Shutdown();

    private void ApplyEvent(UninstallStepEvent evt)
    {
        // An event with neither a status nor a message marks a step starting. It sets the current
        // title and writes a header line.
        if (evt.Completed is null && evt.Message is null)
        {
            CurrentStepTitle = evt.Title;
            AppendLog("─ " + evt.Title);
            return;
        }

        if (evt.Message is not null)
            AppendLog(evt.Message);

        // Clean completions add no line. Only Failed or Skipped outcomes are echoed, tagged with
        // their status.
        if (evt.Completed is { } completed && completed != UninstallStepStatus.Done)
            AppendLog($"[{completed}] {evt.Title}");
    }

    private void AppendLog(string message)
    {
        // Every append replaces the whole string and raises one property change for the log view.
        LogText += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
    }

    /// <summary>Test seam for <see cref="BuildSummary"/>.</summary>
    internal void BuildSummaryForTest(UninstallReport report) => BuildSummary(report);

    private void BuildSummary(UninstallReport report)
    {
        // Every step that did not finish cleanly is listed with its
        // status and detail, followed by each item left behind on disk.
        foreach (var (step, result) in report.Steps)
        {
            if (result.Status == UninstallStepStatus.Done)
                continue;
            var detail = $"[{result.Status}] {step.Title}: "
                         + (string.IsNullOrWhiteSpace(result.Detail)
                                ? "no further detail was reported by this step."
                                : result.Detail);
            LeftBehind.Add(detail);
            // The same lines also go to stderr so they are visible without the UI.
            Console.Error.WriteLine(detail);
        }
        foreach (var item in report.LeftBehind)
        {
            LeftBehind.Add("Left behind: " + item);
            Console.Error.WriteLine("Left behind: " + item);
        }
        // HasIssues depends on the report's warning flag and its leftovers, not on the step counts
        // below.
        HasIssues = report.HasWarnings || report.LeftBehind.Count > 0;

        // Skipped steps are reported as "partially completed". For example, 1 Failed and 2 Skipped
        // give "with 1 failed and 2 partially completed steps".
        var failed = report.Steps.Count(s => s.Item2.Status == UninstallStepStatus.Failed);
        var skipped = report.Steps.Count(s => s.Item2.Status == UninstallStepStatus.Skipped);
        Summary = HasIssues
                      ? $"NorvaNo has been removed, with {failed} failed and {skipped} partially completed steps. What went wrong, and anything left behind, is listed below."
                      : "NorvaNo has been removed from this computer.";

        // This keeps an issues summary from ever showing an empty list.
        if (HasIssues && LeftBehind.Count == 0)
            LeftBehind.Add("A step reported a problem but supplied no detail. This is a NorvaNo bug; please report it.");

        // HasLeftBehind is computed from the collection and Add does not notify it, so it is
        // raised once here.
        OnPropertyChanged(nameof(HasLeftBehind));
    }

    private static void Shutdown()
    {
        // Under any other lifetime, or with no application, shutdown does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }
}
