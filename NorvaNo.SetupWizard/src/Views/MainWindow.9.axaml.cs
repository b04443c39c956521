/*
 * Keeps a change subscription on whichever SetupShellViewModel is the window's DataContext, moving
 * it when the context is replaced; any shell property change reassigns that shell as DataContext.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views
{
    /// <summary>Main setup host window: always-visible title row, contextual subtitle, embedded wizard body.</summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            PropertyChanged += OnPropertyChanged;
        }

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only DataContext changes move the subscription; other window properties are ignored.
            if (e.Property != DataContextProperty)
            {
                return;
            }

            if (e.OldValue is SetupShellViewModel oldShell)
            {
                // Detaching stops a replaced shell from still resetting this window's DataContext.
                oldShell.PropertyChanged -= OnShellPropertyChanged;
            }

            if (e.NewValue is SetupShellViewModel shell)
            {
                shell.PropertyChanged += OnShellPropertyChanged;
            }
        }

        private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender is the subscribed shell raising the change.
            DataContext = sender;
        }
    }
}
