/*
 * Builds the wizard's main window and closes it once the view model's cancel command reports
 * cancellation; with no view model, nothing is subscribed.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow(WizardMainViewModel? viewModel = null)
    {
        InitializeComponent();
        // Propagate cancel to window closure.
        viewModel?.CancelCommand.PropertyChanged += (_, _) =>
        {
            // This runs on every property change of the command, so other changes leave the window
            // open.
            if (viewModel.CancelCommand.IsCanceled)
            {
                Close();
            }
        };
    }
}
