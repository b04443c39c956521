/*
 * Immutable display data for one wizard phase: its 1-based number, label, and states for the phase
 * and the passages on either side of it.
 */
namespace NorvaNo.SetupWizard.Presentation;

public sealed record WizardPhasePresentation(
    int Number,
    string Label,
    NativeUiState State,
    NativeUiState IncomingPassageState,
    NativeUiState OutgoingPassageState,
    string AccessibilityState)
{
    public bool HasIncomingPassage => Number > 1;
    /// <summary>
    /// Phase 1 has no passage before it, and the last phase has none after it.
    /// </summary>
    public bool HasOutgoingPassage => Number < WizardShellProgress.TotalPhaseCount;

    public string AccessibilityName => $"Phase {Number} of {WizardShellProgress.TotalPhaseCount}, {Label}";
}
