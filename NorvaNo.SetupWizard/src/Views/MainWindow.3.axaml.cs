/*
 * Builds the main window by loading its controls from the matching AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NorvaNo.SetupWizard.Models;
using NorvaNo.SetupWizard.Services;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // Controls declared by name in the markup stay null until this call runs.
        InitializeComponent();
    }
}
