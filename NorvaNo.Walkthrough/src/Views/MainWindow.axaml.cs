/*
 * Builds the main window, loading its markup before binding the supplied view model.
 */
using Avalonia.Controls;
using NorvaNo.Walkthrough.ViewModels;

namespace NorvaNo.Walkthrough.Views;

public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
