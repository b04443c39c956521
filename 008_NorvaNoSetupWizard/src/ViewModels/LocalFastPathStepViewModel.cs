using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// The local fast path step. The decision is left to Home after setup, which the Ready receipt
/// shows as "Ready to finish from Home".
/// </summary>
public sealed partial class LocalFastPathStepViewModel : WizardStepBase
{
    [ObservableProperty] private string? _saveError;

    public override string Title => "Local fast path";

    public bool HasPendingDecision => true;

    public LocalFastPathStepViewModel()
    {
        IsStepComplete = true;
        PrimaryButtonLabel = "Continue";
    }

    public Task EnterAsync() => Task.CompletedTask;

    public Task PersistDecisionAsync() => Task.CompletedTask;
}
