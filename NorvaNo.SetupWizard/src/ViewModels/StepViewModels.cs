/*
 * Welcome step with fixed introductory text and a list of outcome entries, each pairing text with
 * a marker and a display state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.SetupWizard.Presentation;
using System.Collections.Generic;

namespace NorvaNo.SetupWizard.ViewModels;

public sealed record WelcomeOutcomePresentation(
    string Text,
    string Marker,
    NativeUiState State);

public sealed class WelcomeStepViewModel : WizardStepBase
{
    public override string Title => "Welcome";
    /// <summary>
    /// Unlike the WizardStepBase default, this step hides the shell's title.
    /// </summary>
    public override bool ShowShellTitle => false;
    public string Thesis => "Put a governed boundary around your AI agents.";
    public string CloudAccountStatement => "No NorvaNo cloud account is required.";
    public string SecretStorageStatement => "Secrets remain encrypted on this machine.";
    public string DurationEstimate => "Setup usually takes 1-2 minutes.";

    /// <summary>
    /// All three entries share the same bullet marker and the Neutral state.
    /// </summary>
    public IReadOnlyList<WelcomeOutcomePresentation> SetupOutcomes { get; } =
    [
        new(
            "Check this machine",
            "•",
            NativeUiState.Neutral),
        new(
            "Connect the agents you choose",
            "•",
            NativeUiState.Neutral),
        new(
            "Put sensitive actions behind policy or your approval",
            "•",
            NativeUiState.Neutral)
    ];

    public WelcomeStepViewModel()
    {
        // No input is needed, so the step counts as complete from construction.
        IsStepComplete = true;
        PrimaryButtonLabel = "Start setup";
    }
}
