using Avalonia;

namespace NorvaNo.SetupWizard;

internal static class Program
{
    /// <summary>
    /// <c>NorvaNo.SetupWizard [--data-dir &lt;dir&gt;] [--dev]</c>: the data folder instead of
    /// ~/.norvano, and the development profile, which skips service deployment and key preparation.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data-dir" && i + 1 < args.Length)
                App.DataDirectoryOverride = args[++i];
            else if (args[i] == "--dev")
                App.SkipDeploy = true;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
