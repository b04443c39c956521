/*
 * Switches a single splash window between progress, success, error and shutdown looks by rewriting
 * its status text, text colour and progress bar.
 */
namespace NorvaNo.TrayAgent;

using Avalonia.Controls;

public partial class StartupStatusWindow : Window
{
    public StartupStatusWindow()
    {
        InitializeComponent();
    }

    public void UpdateStatus(string status)
    {
        StatusText.Text = status;
    }

    public void ShowSuccess()
    {
        StatusText.Text = "Ready";
        // Turns off the indeterminate animation so the fixed Value below is what shows.
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 1;
    }

    public void ShowError(string error)
    {
        StatusText.Text = error;
        StatusText.Foreground = Avalonia.Media.SolidColorBrush.Parse("#EF4444");
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 0;
    }

    /// <summary>
    /// Switches the splash into a "shutting down" presentation. The
    /// indeterminate progress bar keeps running while the application
    /// tears down.
    /// </summary>
    public void BeginShutdown(string message = "Shutting down NorvaNo…")
    {
        TitleText.Text = "Shutting down";
        StatusText.Text = message;
        // Resets the colour ShowError may have set, so shutdown text never shows in the error
        // colour.
        StatusText.Foreground = Avalonia.Media.SolidColorBrush.Parse("#A1A1AA");
        ProgressBar.IsIndeterminate = true;
        ProgressBar.Value = 0;
    }
}
