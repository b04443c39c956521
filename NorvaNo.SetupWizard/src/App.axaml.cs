/*
 * Loads the application's XAML and, under the classic desktop lifetime, opens the main window. The
 * window is bound to a WizardViewModel built from the two static settings that Main fills before
 * startup.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NorvaNo.SetupWizard.ViewModels;
using NorvaNo.SetupWizard.Views;

namespace NorvaNo.SetupWizard;

public class App : Application
{
    /// <summary>Set by Main from the arguments before the desktop lifetime starts.</summary>
    internal static string? DataDirectoryOverride { get; set; }

    /// <summary>
    /// Set by --dev, and handed to the view model as its skip-deploy flag.
    /// </summary>
    internal static bool SkipDeploy { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Any other lifetime gets no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new WizardViewModel(DataDirectoryOverride, SkipDeploy)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
