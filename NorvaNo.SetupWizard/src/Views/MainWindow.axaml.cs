using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

/// <summary>
/// Host window for the wizard shell.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeLayout();
        DataContextChanged += OnDataContextChanged;
        Closed += OnClosed;
    }

    private WizardViewModel? _subscribedWizard;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first so a replaced DataContext no longer drives
        // scroll resets on this window.
        if (_subscribedWizard is not null)
        {
            _subscribedWizard.PropertyChanged -= OnWizardPropertyChanged;
        }

        _subscribedWizard = DataContext as WizardViewModel;
        if (_subscribedWizard is not null)
        {
            _subscribedWizard.PropertyChanged += OnWizardPropertyChanged;
        }

        // Posted rather than run now because the new content may not be laid out yet; resetting
        // after layout keeps the offset from being reapplied to the old extent.
        QueueShellContentScrollReset();
    }

    private void OnWizardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WizardViewModel.CurrentStepIndex))
        {
            QueueShellContentScrollReset();
        }
    }

    /// <summary>
    /// Scrolls the shell content back to the top, posted to the UI dispatcher.
    /// </summary>
    private void QueueShellContentScrollReset() =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(ResetShellContentScrollToTop);

    internal void ResetShellContentScrollToTop() =>
        ShellContentScroller.Offset = new global::Avalonia.Vector(0, 0);

    private void OnClosed(object? sender, EventArgs e)
    {
        // When the wizard window closes, stop the deployment and unsubscribe so a stale
        // callback can't run against the view model after the window is gone.
        if (_subscribedWizard is not null)
        {
            // Cancel before unsubscribing, since nothing else ties the deployment's lifetime to
            // this window.
            _subscribedWizard.DeployStep.CancelDeployment();
            _subscribedWizard.PropertyChanged -= OnWizardPropertyChanged;
            _subscribedWizard = null;
        }
    }

    private void OnOpenUrlClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string url)
        {
            return;
        }

        // Only absolute http or https links are opened; any other scheme or a relative path is
        // ignored without feedback.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        // UseShellExecute routes the request to the user's default browser for both HTTP and HTTPS.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Async void because it is an event handler; the button's own DataContext selects which panel
    /// receives the key.
    /// </summary>
    private async void OnPasteKeyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AgentModelPanelViewModel vm } button)
        {
            return;
        }

        IClipboard? clipboard = TopLevel.GetTopLevel(button)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        string? text = await clipboard.TryGetTextAsync();
        // An empty or unavailable clipboard leaves the current key untouched; trimming drops stray
        // whitespace or newlines copied with the key.
        if (!string.IsNullOrEmpty(text))
        {
            vm.ApiKey = text.Trim();
        }
    }
}
