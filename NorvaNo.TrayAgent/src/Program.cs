namespace NorvaNo.TrayAgent;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.Core;
using NorvaNo.Core.SingleInstance;
using NorvaNo.Logging;
using Microsoft.Extensions.Logging;

internal static class Program
{
    // App bootstrap is not dependency-injected; the factory is created in
    // Main. NullLoggerFactory default so a logger requested before Main runs
    // is a no-op, never a NullReferenceException.
    internal static ILoggerFactory LogFactory { get; private set; } = Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

    [STAThread]
    public static void Main(string[] args)
    {
        // A --data-dir argument, else the platform data root.
        var dataDir = TrayDataDir.Resolve(args);
        // The children (supervisor, ControlApp) and the plain file log use the same data folder.
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", dataDir);
        // The logging factory is created before anything below asks for a logger, so those loggers
        // write to the data directory rather than to the no-op default.
        LogFactory = NorvaNoLogging.CreateLoggerFactory("trayagent", dataDir);

        // Give the shared managed-runtime resolver a path hint from the
        // on-disk process path before anything probes.
        OpenClawMcpBridgeConfig.TrySetInstallDirectoryHintFromProcess();

        // Seed DOTNET_ROOT for every child this process starts. A no-op when
        // a wrapper already set it.
        SeedDotNetRootForChildProcesses();

        // Prepend the bundle's private managed-Node bin directory (if one
        // exists) to this process's PATH so `node` children resolve to the
        // private copy.
        ManagedNodeEnvironment.SeedCurrentProcessPath(dataDir: null);

        // Single-instance gate: if another instance holds the guard,
        // signal it to re-show its window and exit cleanly.
        var guard = SingleInstanceGuard.Acquire(dataDir, LogFactory.CreateLogger<SingleInstanceGuard>());
        if (!guard.IsPrimary)
        {
            // The activation signal gets at most 3 seconds; after a timeout or a failure this
            // instance starts as a tray app of its own.
            if (guard.TrySendActivation(TimeSpan.FromSeconds(3)))
            {
                // Secondary successfully signalled the primary. Exit
                // cleanly rather than launching a fresh tray icon.
                guard.Dispose();
                LogFactory.Dispose();
                return;
            }
            // The signal reached no live primary — carry on and run rather
            // than refusing to start at all.
        }
        else
        {
            // Primary instance: listens for secondary activation signals.
            guard.ActivationRequested += () => (Application.Current as App)?.Reshow();
            guard.StartServer();
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        // The guard and the logging factory are disposed only after the desktop lifetime returns,
        // so the primary keeps listening for activation for as long as the UI runs.
        guard.Dispose();
        LogFactory.Dispose();
    }
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

        if (OperatingSystem.IsMacOS())
        {
            builder = builder.With(new MacOSPlatformOptions
            {
                ShowInDock = false,
            });
        }

        return builder;
    }

    /// <summary>
    /// Seeds the process-wide <c>DOTNET_ROOT</c> environment variable for
    /// every child process this one starts, using the private runtime the
    /// bundle ships next to this executable, and puts that root first on
    /// <c>PATH</c>.
    ///
    /// A no-op when the variable is already set, or outside a bundle: this
    /// only ever ADDS a missing value, it never overwrites an existing
    /// one.
    /// </summary>
    private static void SeedDotNetRootForChildProcesses()
    {
        try
        {
            if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DOTNET_ROOT")))
            {
                return;
            }

            var baseDir = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath);
            if (baseDir is null)
            {
                return;
            }

            var dotnetRoot = MacBundleLayout.ResolveDotNetRoot(baseDir);
            if (dotnetRoot is null)
            {
                return;
            }

            System.Environment.SetEnvironmentVariable("DOTNET_ROOT", dotnetRoot);

            var path = System.Environment.GetEnvironmentVariable("PATH");
            System.Environment.SetEnvironmentVariable(
                "PATH",
                string.IsNullOrEmpty(path) ? dotnetRoot : $"{dotnetRoot}{System.IO.Path.PathSeparator}{path}");
        }
        catch
        {
            // Best-effort: a missing DOTNET_ROOT just means a child resolves
            // its own root normally.
        }
    }
}
