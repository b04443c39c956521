using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NorvaNo.Walkthrough.ViewModels;
using NorvaNo.Walkthrough.Views;

namespace NorvaNo.Walkthrough;

public class App : Application
{
    /// <summary>
    /// Set by Main from the definition before the desktop lifetime starts.
    /// </summary>
    internal static MainWindowViewModel? ViewModel { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && ViewModel is not null)
        {
            var window = new MainWindow(ViewModel);
            // Hands the window to the view model, which closes it and writes "cancelled" on close.
            ViewModel.BindWindow(window);
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
