using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// The local fast path step: decide now not to use it, or leave it to be finished from Home after
/// setup (the Ready receipt then shows "Ready to finish from Home"). The choice is saved in the
/// Local FastPath state file (<see cref="LocalFastPathStore"/>: pending or dismissed).
/// </summary>
public sealed partial class LocalFastPathStepViewModel : WizardStepBase
{
    private LocalFastPathStateFile? _state;

    [ObservableProperty] private string? _saveError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingDecision), nameof(SkipFastPath))]
    private bool _finishFromHome = true;

    public override string Title => "Local fast path";

    /// <summary>The other choice of the pair: not now.</summary>
    public bool SkipFastPath
    {
        get => !FinishFromHome;
        set => FinishFromHome = !value;
    }

    public bool HasPendingDecision => FinishFromHome;

    public LocalFastPathStepViewModel()
    {
        IsStepComplete = true;
        PrimaryButtonLabel = "Continue";
    }

    /// <summary>Reads an earlier decision, so a repeated setup starts from it.</summary>
    public async Task EnterAsync()
    {
        _state = await LocalFastPathStore.ReadAsync().ConfigureAwait(true);
        if (_state is not null)
            FinishFromHome = _state.Status != LocalFastPathStateFile.StatusDismissed;
    }

    public async Task PersistDecisionAsync()
    {
        await LocalFastPathStore.WriteAsync((_state ?? new LocalFastPathStateFile()) with
        {
            // A fast path already completed from Home stays completed.
            Status = !FinishFromHome ? LocalFastPathStateFile.StatusDismissed
                : _state?.Status == LocalFastPathStateFile.StatusCompleted ? _state.Status
                : LocalFastPathStateFile.StatusPending
        }).ConfigureAwait(true);
        SaveError = null;
    }
}
