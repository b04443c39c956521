/*
 * Entry point for the uninstaller. In plan-check mode it only builds both uninstall plans and
 * exits with a status code. Otherwise it seeds the managed Node path and, on Windows, may hand off
 * to a temporary copy when running from the install directory. It then opens the run log, passes
 * the options to App and runs the desktop loop. Once that loop ends it disposes the logger and, in
 * a relaunched copy, schedules temp cleanup.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.Bootstrap.Core.Uninstall;
using NorvaNo.Logging;
using NorvaNo.Uninstaller.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Threading;

namespace NorvaNo.Uninstaller;

internal static class Program
{
    private static ILoggerFactory? _runLogFactory;

    internal static ILogger RunLog { get; private set; } = NullLogger.Instance;

    /// <summary>Resets the run logger and disposes the uninstaller logger factory.</summary>
    internal static void CloseRunLog()
    {
        // The exchange hands the factory to one caller only, so the view model and Main can both
        // call this and disposal still happens once.
        var factory = Interlocked.Exchange(ref _runLogFactory, null);
        if (factory is null)
            return;

        // Later log calls go to the null logger rather than a disposed factory.
        RunLog = NullLogger.Instance;
        factory.Dispose();
    }

    [STAThread]
    public static int Main(string[] args)
    {
        var options = UninstallOptions.Parse(args);
        if (options.CheckPlanOnly)
        {
            return RunPlanSelfCheck(options);
        }

        ManagedNodeEnvironment.SeedCurrentProcessPath(options.DataRoot);

        if (OperatingSystem.IsWindows()
            && !options.Relaunched
            && SelfRelocation.IsRunningFromInstallDir(options.InstallDir)
            && SelfRelocation.TryCopyToTempAndRelaunch(options))
        {
            // The original process exits after starting the copy; a process started with
            // Relaunched set skips this branch, so it cannot relaunch itself again.
            return 0;
        }

        _runLogFactory = NorvaNoLogging.CreateLoggerFactory("uninstaller", options.DataRoot);
        RunLog = _runLogFactory.CreateLogger("NorvaNo.Uninstaller");

        RunLog.LogInformation(
            "Uninstaller started (pid {Pid}), data root {DataRoot}, relaunched {Relaunched}",
            Environment.ProcessId,
            options.DataRoot,
            options.Relaunched
        );

        // App reads this during framework initialization, so it must be set before the lifetime
        // starts.
        App.Options = options;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        CloseRunLog();
        // The copy relaunched from %TEMP% has its folder removed once it has exited.
        if (options.Relaunched)
            SelfRelocation.ScheduleTempCleanup();
        return 0;
    }

    /// <summary>
    /// Headless build of both uninstall plans, reporting success or failure on the console.
    /// </summary>
    private static int RunPlanSelfCheck(UninstallOptions options)
    {
        // Success prints both plan counts to stdout and returns 0; any exception prints to stderr
        // and returns 1.
        try
        {
            var keep = UninstallPlanBuilder.Build(options, keepAgents: true);
            var full = UninstallPlanBuilder.Build(options, keepAgents: false);
            Console.Out.WriteLine($"uninstall-plan-check OK dataRoot={options.DataRoot} " +
                $"keepAgents={keep.Count} removeEverything={full.Count}");
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("uninstall-plan-check FAILED");
            Console.Error.WriteLine(ex.ToString());
            Console.Error.Flush();
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
