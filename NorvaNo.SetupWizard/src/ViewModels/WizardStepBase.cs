/*
 * Base for wizard steps with an observable completion flag and primary button label; by default a
 * step can advance once complete, and Validate reports no error.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNo.SetupWizard.ViewModels;

public abstract partial class WizardStepBase : ObservableObject
{
    [ObservableProperty] private bool _isStepComplete;
    [ObservableProperty] private string _primaryButtonLabel;

    public abstract string Title { get; }
    public virtual bool ShowShellTitle => true;
    public virtual bool CanAdvance => IsStepComplete;

    public virtual string? Validate() => null;
}
