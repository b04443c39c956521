/*
 * Connects the Avalonia desktop app to the options Program prepared. Under the classic desktop
 * lifetime it creates the main window, whose view model gets the options plus Program's run logger
 * and its close callback.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NorvaNo.Uninstaller.Services;
using NorvaNo.Uninstaller.ViewModels;
using NorvaNo.Uninstaller.Views;

namespace NorvaNo.Uninstaller;

public class App : Application
{
    internal static UninstallOptions? Options { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // If Options was never set before startup, options come from an empty argument list.
            var options = Options ?? UninstallOptions.Parse([]);
            desktop.MainWindow = new MainWindow
            {
                DataContext = new UninstallViewModel(options)
                {
                    RunLog = Program.RunLog,
                    CloseRunLog = Program.CloseRunLog,
                },
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
