using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Progress payload for uninstall steps.
/// <see cref="Completed"/> is set only on the event that ends a step,
/// so progress reporters can distinguish "now running" from "finished".
/// </summary>
public sealed record UninstallStepEvent(
    string StepId,
    string Title,
    string? Message,
    UninstallStepStatus? Completed);

/// <summary>Outcome of one uninstall step.</summary>
public sealed record UninstallStepResult(
    UninstallStepStatus Status,
    string? Detail = null,
    IReadOnlyList<string>? LeftBehind = null);

/// <summary>
/// Everything a step needs from the engine: just a log sink that is reported
/// as progress for the running step.
/// </summary>
public sealed class UninstallStepContext
{
    public required Action<string> Log { get; init; }
}

/// <summary>
/// One uninstall step. Steps are descriptor values, so the plan is a literal list.
/// </summary>
public sealed record UninstallStep(
    string Id,
    string Title,
    TimeSpan Timeout,
    Func<UninstallStepContext, CancellationToken, Task<UninstallStepResult>> Run);

public sealed record UninstallReport(
    IReadOnlyList<(UninstallStep Step, UninstallStepResult Result)> Steps,
    IReadOnlyList<string> LeftBehind)
{
    public bool HasFailures => Steps.Any(s => s.Result.Status == UninstallStepStatus.Failed);

    /// <summary>
    /// NotFound counts as a warning, not a failure.
    /// </summary>
    public bool HasWarnings => Steps.Any(s =>
        s.Result.Status is UninstallStepStatus.Warning or UninstallStepStatus.NotFound);
}

/// <summary>
/// Runs steps in order and NEVER throws: a failed or timed-out step records a
/// result and the run moves on, so the caller gets the completed/left-behind
/// report.
///
/// Once the user cancels, the remaining steps are recorded as Skipped and
/// NOT executed: running on after a cancel would change the machine after
/// the user asked to stop.
/// </summary>
public static class UninstallEngine
{
    public static async Task<UninstallReport> RunAsync(
        IReadOnlyList<UninstallStep> steps,
        IProgress<UninstallStepEvent>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(steps);

        var results = new List<(UninstallStep, UninstallStepResult)>(steps.Count);
        var leftBehind = new List<string>();
        var cancelled = false;

        foreach (var step in steps)
        {
            if (cancelled || ct.IsCancellationRequested)
            {
                cancelled = true;
                var skipped = new UninstallStepResult(UninstallStepStatus.Skipped, "Cancelled.");
                results.Add((step, skipped));
                progress?.Report(new UninstallStepEvent(
                    step.Id, step.Title, skipped.Detail, UninstallStepStatus.Skipped));
                continue;
            }

            progress?.Report(new UninstallStepEvent(step.Id, step.Title, null, null));

            var context = new UninstallStepContext
            {
                Log = message => progress?.Report(
                    new UninstallStepEvent(step.Id, step.Title, message, null)),
            };

            // The linked source lets a user cancel reach the step as well. It is disposed at the
            // end of each iteration.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Timeout must be non-negative or infinite. Zero cancels the step at once.
            linked.CancelAfter(step.Timeout);

            UninstallStepResult result;
            try
            {
                // WaitAsync stops the wait on timeout or cancel even if the step ignores its
                // token. The step's own task may then still be running while later steps start.
                result = await step.Run(context, linked.Token)
                    .WaitAsync(linked.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                cancelled = true;
                result = new UninstallStepResult(UninstallStepStatus.Skipped, "Cancelled.");
            }
            catch (OperationCanceledException)
            {
                result = new UninstallStepResult(
                    UninstallStepStatus.Warning, $"Timed out after {step.Timeout.TotalSeconds:0}s.");
            }
            catch (Exception ex)
            {
                // The exception is kept only as its message, and the run continues.
                result = new UninstallStepResult(UninstallStepStatus.Failed, ex.Message);
            }

            results.Add((step, result));
            // A null LeftBehind is treated as nothing left behind.
            if (result.LeftBehind?.Count > 0)
            {
                leftBehind.AddRange(result.LeftBehind);
            }

            progress?.Report(new UninstallStepEvent(step.Id, step.Title, result.Detail, result.Status));
        }

        return new UninstallReport(results, leftBehind);
    }
}
