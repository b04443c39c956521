/*
 * Turns a zero-based wizard step index into step and phase text, per-phase states and an
 * accessibility summary. It does this by looking the step up in a fixed table of nine steps, each
 * tagged with one of four phase indices. Every public method clamps the index first, so an
 * out-of-range index reads as the first or last step and does not throw. The passageComplete flag
 * matters only at the last step, where it switches each output to its finished form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaNo.SetupWizard.Presentation;

/// <summary>
/// Maps the concrete setup proof path onto the shared four-phase journey model.
/// The phases remain groups of the real wizard steps; this is not an alternate order.
/// </summary>
public static class WizardShellProgress
{
    public const int TotalStepCount = 9;
    public const int TotalPhaseCount = 4;

    private static readonly string[] PhaseLabels = { "Choose", "Connect", "Model", "Launch" };
    private sealed record WizardStepPresentation(string ContextLabel, int PhaseIndex);

    /// <summary>
    /// Entry i describes step index i, and its second value indexes PhaseLabels. The array must
    /// hold TotalStepCount entries, because a clamped index can reach TotalStepCount - 1.
    /// </summary>
    private static readonly WizardStepPresentation[] Steps =
    {
        new("Begin setup", 0),
        new("Choose agents", 0),
        new("Set locations", 1),
        new("Choose access mode", 1),
        new("Choose integrations", 1),
        new("Connect agents", 1),
        new("Configure models", 2),
        new("Choose local fast path", 2),
        new("Review readiness", 3),
    };

    public static int StepNumber(int stepIndex) => NormalizeStepIndex(stepIndex) + 1;
    public static string StepContextLabel(int stepIndex) => Steps[NormalizeStepIndex(stepIndex)].ContextLabel;
    public static int PhaseIndex(int stepIndex) => Steps[NormalizeStepIndex(stepIndex)].PhaseIndex;
    public static int PhaseNumber(int stepIndex) => PhaseIndex(stepIndex) + 1;
    public static string PhaseLabel(int stepIndex) => PhaseLabels[PhaseIndex(stepIndex)];
    /// <summary>
    /// For example, stepIndex 2 gives "Step 3 of 9 · Set locations".
    /// </summary>
    public static string VisibleStepContext(int stepIndex) => $"Step {StepNumber(stepIndex)} of {TotalStepCount} · {StepContextLabel(stepIndex)}";
    public static string VisiblePhaseContext(int stepIndex, bool passageComplete = false) =>
        IsTerminalPassageComplete(stepIndex, passageComplete)
            ? "Setup complete"
            : $"Phase {PhaseNumber(stepIndex)} of {TotalPhaseCount} · {PhaseLabel(stepIndex)}";

    public static IReadOnlyList<WizardPhasePresentation> Phases(int stepIndex, bool passageComplete = false)
    {
        if (IsTerminalPassageComplete(stepIndex, passageComplete))
        {
            // In the finished state every phase is Complete, and so is every passage except phase
            // 1's incoming one and phase 4's outgoing one, which do not exist.
            return PhaseLabels
                .Select((label, phaseIndex) => new WizardPhasePresentation(
                    phaseIndex + 1,
                    label,
                    NativeUiState.Complete,
                    phaseIndex > 0 ? NativeUiState.Complete : NativeUiState.Future,
                    phaseIndex < 3 ? NativeUiState.Complete : NativeUiState.Future,
                    "Completed"))
                .ToArray();
        }

        // For example, stepIndex 5 gives phase index 1, so Choose is Complete, Connect is Current,
        // and Model and Launch are Future. Connect's incoming passage is Complete, but its
        // outgoing passage stays Future until the wizard reaches Model.
        var currentPhaseIndex = PhaseIndex(stepIndex);
        return PhaseLabels
            .Select((label, phaseIndex) => new WizardPhasePresentation(
                phaseIndex + 1,
                label,
                phaseIndex < currentPhaseIndex ? NativeUiState.Complete : phaseIndex == currentPhaseIndex ? NativeUiState.Current : NativeUiState.Future,
                phaseIndex > 0 && phaseIndex <= currentPhaseIndex ? NativeUiState.Complete : NativeUiState.Future,
                phaseIndex < currentPhaseIndex ? NativeUiState.Complete : NativeUiState.Future,
                phaseIndex < currentPhaseIndex ? "Completed" : phaseIndex == currentPhaseIndex ? "Current" : "Future"))
            .ToArray();
    }

    public static string AccessibilitySummary(int stepIndex, bool passageComplete = false)
    {
        if (IsTerminalPassageComplete(stepIndex, passageComplete))
        {
            // The finished summary is fixed text and is not built from Phases.
            return $"Step {TotalStepCount} of {TotalStepCount}, Review readiness. Setup complete. All four phases are complete. Choose completed; Connect completed; Model completed; Launch completed.";
        }

        // Each phase becomes its label plus its lowercased state, for example "Choose completed;
        // Connect current; Model future; Launch future".
        var phases = string.Join("; ", Phases(stepIndex, passageComplete).Select(phase => $"{phase.Label} {phase.AccessibilityState.ToLowerInvariant()}"));
        return $"Step {StepNumber(stepIndex)} of {TotalStepCount}, {StepContextLabel(stepIndex)}. Phase {PhaseNumber(stepIndex)} of {TotalPhaseCount}, {PhaseLabel(stepIndex)}. {phases}.";
    }

    /// <summary>
    /// For example, -3 becomes 0 and 20 becomes 8.
    /// </summary>
    private static int NormalizeStepIndex(int stepIndex) => Math.Clamp(stepIndex, 0, TotalStepCount - 1);
    /// <summary>
    /// The flag is ignored before the last step, so (4, true) still gives the ordinary in-progress
    /// output.
    /// </summary>
    private static bool IsTerminalPassageComplete(int stepIndex, bool passageComplete) => passageComplete && NormalizeStepIndex(stepIndex) == TotalStepCount - 1;
}
