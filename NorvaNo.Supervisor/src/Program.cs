using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.Core.Diagnostics;
using NorvaNo.Core.SingleInstance;
using NorvaNo.Core.SupervisorControl;
using NorvaNo.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace NorvaNo.Supervisor;

public static class Program
{
    /// <summary>Exit status for a genuinely missing data root.</summary>
    public const int MissingDataRootExitCode = 3;

    public static async Task<int> Main(string[] args)
    {
        // Seed the install-directory hint from this process path before anything
        // resolves the data root.
        OpenClawMcpBridgeConfig.TrySetInstallDirectoryHintFromProcess();

        // The host is spawned from this process, so fill in DOTNET_ROOT when absent
        // so a private runtime can be found by child processes.
        SeedDotNetRootForChildProcesses();

        // Launched by the GUI (which may have no provider tools on PATH), so fall
        // back to standard install locations before spawning the host.
        ManagedNodeEnvironment.SeedCurrentProcessPath();

        // Resolved early (no hosting framework yet) so the missing-data-root
        // pre-check and breadcrumb can use the file log.
        var dataRoot = ParseDataDir(args) ?? AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode());
        // Set before the host is built so services and spawned child processes see the same data
        // root this process resolved, including one given by "--data-dir".
        Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", dataRoot);

        var log = new MinimalFileLog("supervisor");

        // A genuinely missing data root is a check error. Exit 3 and leave the data
        // root strictly untouched; a breadcrumb in the temp folder deduplicates
        // repeated spawns so later runs exit 0 quietly.
        if (!Directory.Exists(dataRoot))
        {
            // The file name is keyed by the data root, so each data folder gets its own breadcrumb
            // and a missing one never silences a different folder.
            var breadcrumb = Path.Combine(Path.GetTempPath(),
                "norvano-supervisor-missing-" + SupervisorControlProtocol.DataRootKey(dataRoot));
            if (File.Exists(breadcrumb))
            {
                log.Write($"Data root '{dataRoot}' still missing; exiting 0 (quiescent).");
                return 0;
            }
            // Failing to write the breadcrumb is ignored; the only cost is that the next spawn
            // reports exit 3 again instead of exiting 0.
            try { File.WriteAllText(breadcrumb, DateTimeOffset.UtcNow.ToString("O")); } catch { }
            log.Write($"Data root '{dataRoot}' does not exist; exiting {MissingDataRootExitCode}. " +
                "Unregister the background service or reinstall NorvaNo.");
            return MissingDataRootExitCode;
        }
        // Runs only once the root exists, so the next loss of the folder is reported with exit 3
        // again rather than being treated as already known.
        TryDeleteMissingDataRootBreadcrumb(dataRoot, log);

        // Own this data root exclusively. A concurrent supervisor losing arbitration is
        // not an error: exit 0 quietly.
        SingleInstanceGuard guard;
        try
        {
            guard = SingleInstanceGuard.Acquire(dataRoot, logger: null);
        }
        catch (InvalidOperationException ex)
        {
            // Ownership is ambiguous. Exit 0 rather than proceed and risk two supervisors.
            log.Write($"Supervision ownership unavailable: {ex.Message}. Exiting 0.");
            return 0;
        }
        // A secondary guard still holds resources, so it is disposed before returning.
        if (!guard.IsPrimary)
        {
            log.Write("Another supervisor owns this data root; exiting 0 (arbitration lost).");
            guard.Dispose();
            return 0;
        }
        log.Write($"Supervision ownership acquired for '{dataRoot}' (pid {Environment.ProcessId}).");

        var state = new SupervisorState(dataRoot, guard);

        try
        {
            // Systemd-aware host, so SIGTERM/SIGINT route through the hosted-service path below.
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddSystemd();
            builder.Services.Configure<HostOptions>(options =>
            {
                // Gives hosted services up to 90 seconds to stop before the host gives up on them.
                options.ShutdownTimeout = TimeSpan.FromSeconds(90);
            });
            builder.Logging.AddNorvaNoFileLog("supervisor", dataRoot);
            builder.Services.AddSingleton(state);
            builder.Services.AddHostedService<SupervisorHostService>();
            builder.Services.AddHostedService<SupervisorControlServer>();

            using var host = builder.Build();
            await host.RunAsync().ConfigureAwait(false);
            // Hosted services may set Environment.ExitCode before shutdown; that value becomes the
            // process exit status.
            return Environment.ExitCode;
        }
        finally
        {
            // Cleanup order: the runtime file goes first, then state, and the guard last, so
            // ownership of the data root is held until everything else is torn down.
            SupervisorRuntimeFile.Delete(dataRoot);
            state.Dispose();
            guard.Dispose();
            log.Write("Supervisor exited.");
        }
    }

    internal static string? ParseDataDir(string[] args)
    {
        // Stops one short of the end so a trailing "--data-dir" with no value is ignored and
        // yields null; the first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data-dir") return args[i + 1];
        }
        return null;
    }

    /// <summary>Clears the missing-data-root breadcrumb once the root is back, so a
    /// later second loss is reported afresh.</summary>
    private static void TryDeleteMissingDataRootBreadcrumb(string dataRoot, MinimalFileLog log)
    {
        try
        {
            var breadcrumb = Path.Combine(Path.GetTempPath(),
                "norvano-supervisor-missing-" + SupervisorControlProtocol.DataRootKey(dataRoot));
            if (File.Exists(breadcrumb))
            {
                File.Delete(breadcrumb);
                log.Write("Data root is back; cleared the missing-data-root breadcrumb.");
            }
        }
        catch { }
    }

    private static void SeedDotNetRootForChildProcesses()
    {
        try
        {
            // An existing DOTNET_ROOT is left untouched, even if it differs from the bundled
            // runtime.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_ROOT"))) return;

            var supervisorDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (supervisorDir is null) return;

            var dotNetRoot = MacBundleLayout.ResolveDotNetRoot(supervisorDir);
            if (dotNetRoot is null) return;

            Environment.SetEnvironmentVariable("DOTNET_ROOT", dotNetRoot);
            var path = Environment.GetEnvironmentVariable("PATH");
            // The runtime folder is put first on PATH so it wins over any other dotnet found
            // later; an empty PATH becomes just that folder.
            Environment.SetEnvironmentVariable("PATH", string.IsNullOrEmpty(path)
                ? dotNetRoot
                : dotNetRoot + Path.PathSeparator + path);
        }
        catch { }
    }
}
