using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// Wires Serilog file logging into a service's application-level logging pipeline.
/// </summary>
public static class NorvaNoLogging
{
    /// <summary>
    /// Supplies the clock for reading the settings and for the watcher, so tests can substitute
    /// time.
    /// </summary>
    internal static TimeProvider WatcherTimeProvider { get; set; } = TimeProvider.System;

    public static ILoggingBuilder AddNorvaNoFileLog(
        this ILoggingBuilder builder,
        string serviceName,
        string dataRoot)
        => AddNorvaNoFileLog(builder, serviceName, dataRoot, LogRetentionProfiles.For(serviceName));

    internal static ILoggingBuilder AddNorvaNoFileLog(
        ILoggingBuilder builder,
        string serviceName,
        string dataRoot,
        LogRetentionProfile profile)
    {
        // With file logging disabled nothing is added.
        if (LogPathResolver.FileLoggingDisabled)
        {
            return builder;
        }

        var installation = Install(serviceName, dataRoot, profile);

        // The provider owns both the logger and the flipper and disposes them with the container.
        builder.Services.AddSingleton<ILoggerProvider>(_ => new NorvaNoFileLoggerProvider(
            installation.Logger, installation.Flipper));

        // The reloadable level configuration is only available when the settings watcher was installed.
        if (installation.Flipper is not null)
        {
            // This feeds the reloadable level data into the Microsoft.Extensions.Logging filter,
            // so the filter follows settings changes too.
            builder.AddConfiguration(installation.Flipper.MelConfiguration);
        }

        return builder;
    }

    public static ILoggerFactory CreateLoggerFactory(string serviceName, string dataRoot)
        => CreateLoggerFactory(serviceName, dataRoot, LogRetentionProfiles.For(serviceName));

    internal static ILoggerFactory CreateLoggerFactory(string serviceName, string dataRoot, LogRetentionProfile profile)
        => CreateLoggerFactoryCore(serviceName, dataRoot, profile, stderr: null, includeFileSink: true);

    /// <summary>
    /// Same pipeline, but its records also go to <c>stderr</c>.
    /// </summary>
    public static ILoggerFactory CreateLoggerFactory(
        string serviceName,
        string dataRoot,
        StderrLineSinkOptions stderr)
    {
        ArgumentNullException.ThrowIfNull(stderr);
        return CreateLoggerFactoryCore(serviceName, dataRoot, LogRetentionProfiles.For(serviceName), stderr, includeFileSink: true);
    }

    /// <summary>
    /// Same filtered pipeline, without the file sink but with <c>stderr</c> kept.
    /// </summary>
    public static ILoggerFactory CreateStderrOnlyLoggerFactory(
        string serviceName,
        string dataRoot,
        StderrLineSinkOptions stderr)
    {
        ArgumentNullException.ThrowIfNull(stderr);
        return CreateLoggerFactoryCore(serviceName, dataRoot, LogRetentionProfiles.For(serviceName), stderr, includeFileSink: false);
    }

    private static ILoggerFactory CreateLoggerFactoryCore(
        string serviceName,
        string dataRoot,
        LogRetentionProfile profile,
        StderrLineSinkOptions? stderr,
        bool includeFileSink)
    {
        // A file sink is dropped when file logging is disabled globally, even if the caller asked
        // for one.
        var fileSink = includeFileSink && !LogPathResolver.FileLoggingDisabled;

        // No file sink and no stderr left to attach means nothing would read this logger; hand back an empty
        // Microsoft.Extensions.Logging factory.
        if (!fileSink && stderr is null)
        {
            // A factory with no providers accepts loggers but writes nothing.
            return Microsoft.Extensions.Logging.LoggerFactory.Create(static _ => { });
        }

        // Installation happens eagerly, before the factory exists. That includes pruning, reading
        // settings and replacing Current.
        var installation = Install(serviceName, dataRoot, profile, stderr, fileSink);
        return Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
        {
            builder.Services.AddSingleton<ILoggerProvider>(_ => new NorvaNoFileLoggerProvider(
                installation.Logger, installation.Flipper));
            if (installation.Flipper is not null)
            {
                builder.AddConfiguration(installation.Flipper.MelConfiguration);
            }
            else
            {
                // Without reloadable configuration the Serilog switches alone decide what is admitted.
                builder.SetMinimumLevel(LogLevel.Trace);
            }
        });
    }

    private static Installation Install(string serviceName, string dataRoot, LogRetentionProfile profile)
        => Install(serviceName, dataRoot, profile, stderr: null);

    private static Installation Install(
        string serviceName,
        string dataRoot,
        LogRetentionProfile profile,
        StderrLineSinkOptions? stderr,
        bool includeFileSink = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        var resolvedDataRoot = ResolveDataRoot(dataRoot);
        // Settings are read once here, stamped with the current time from WatcherTimeProvider.
        var settings = LoggingSettings.Read(resolvedDataRoot, WatcherTimeProvider.GetUtcNow());

        // No directory is resolved when there is no file sink.
        var logDir = includeFileSink ? LogPathResolver.GetServiceLogPath(LogPathResolver.Resolve(resolvedDataRoot), serviceName) : null;

        // The service's own entry becomes its floor override; every other key becomes a per-category override.
        LogLevel? serviceFloorOverride = null;
        var categoryOverrides = new List<KeyValuePair<string, LogLevel>>();
        foreach (var (key, value) in settings.Overrides)
        {
            // Matching ignores case. If several keys match the service name, the last one
            // enumerated wins.
            if (string.Equals(key, serviceName, StringComparison.OrdinalIgnoreCase))
            {
                serviceFloorOverride = value;
            }
            else
            {
                categoryOverrides.Add(new KeyValuePair<string, LogLevel>(key, value));
            }
        }

        // Support mode, or no service override, starts the global switch at Debug.
        var globalSwitch = new LoggingLevelSwitch(settings.Mode == LoggingMode.Support || serviceFloorOverride is null
            ? LogEventLevel.Debug : ToSerilogLevel(serviceFloorOverride.Value));
        // Keys differing only in case share one switch, and the last value set wins.
        var overrideSwitches = new Dictionary<string, LoggingLevelSwitch>(StringComparer.OrdinalIgnoreCase);

        // Destructuring limits bound how much a structured parameter can put into a record.
        var configuration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(globalSwitch)
            .Destructure.ToMaximumDepth(3)
            .Destructure.ToMaximumStringLength(512)
            .Destructure.ToMaximumCollectionCount(16)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Service", serviceName);

        if (includeFileSink)
        {
            // Pruning keeps RetainedFileCountLimit - 1 old files, leaving room for the file this
            // run creates. With a limit of 5, four old files survive and the total becomes 5. A
            // limit of 1 or less deletes them all.
            if (profile.PerRun)
            {
                // Per-run mode: prune older run files of this service first, then size-limit inside this startup's
                // own file.
                PruneRunFiles(logDir!, serviceName, profile.RetainedFileCountLimit - 1);
                // Local time to the second plus the process id gives each startup a distinct name.
                // This layout sorts by name in start order, which pruning relies on.
                var runStamp = $"{DateTime.Now:yyyyMMdd-HHmmss}-p{Environment.ProcessId}";
                // No rolling and no retention here. Once the file reaches the size limit, Serilog
                // drops further records for this run.
                configuration = configuration.WriteTo.File(
                    new UtcCompactJsonFormatter(),
                    Path.Combine(logDir!, $"{serviceName.ToLowerInvariant()}-{runStamp}.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    fileSizeLimitBytes: profile.FileSizeLimitBytes);
            }
            else
            {
                // shared lets several processes of one service append to the same daily file. The
                // lowercased name must stay in step with the prefix used by PruneRunFiles.
                configuration = configuration.WriteTo.File(
                    new UtcCompactJsonFormatter(),
                    Path.Combine(logDir!, $"{serviceName.ToLowerInvariant()}-.log"),
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    fileSizeLimitBytes: profile.FileSizeLimitBytes,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: profile.RetainedFileCountLimit,
                    retainedFileTimeLimit: profile.RetainedFileTimeLimit);
            }
        }

        if (stderr is not null)
        {
            // The stream's minimum is its configured floor; a stderr-only logger in support mode admits Debug too.
            var streamMinimum = includeFileSink || settings.Mode != LoggingMode.Support
                ? ToSerilogLevel(stderr.Floor) : LogEventLevel.Debug;
            // A null Writer falls back to Console.Error.
            configuration = configuration.WriteTo.Sink(
                new StderrLineSink(stderr.Writer ?? Console.Error, stderr.LinePrefix), streamMinimum);
        }

        // Per-category defaults from logging-settings.json.
        foreach (var (key, value) in categoryOverrides)
        {
            // Each category gets its own switch, kept so the flipper and Current can retarget it
            // without rebuilding the logger.
            var sw = new LoggingLevelSwitch(ToSerilogLevel(value));
            overrideSwitches[key] = sw;
            configuration = configuration.MinimumLevel.Override(key, sw);
        }

        var logger = configuration.CreateLogger();

        // Written after CreateLogger so the warning goes through the configured sinks and filters.
        if (settings.Warning is { } ignoredSettings)
        {
            logger.ForContext("SourceContext", "NorvaNo.Logging")
                .Warning("logging-settings.json ignored (using normal-mode defaults): {Reason}", ignoredSettings);
        }

        LoggingLevelFlipper? flipper = null;
        // Only file-sink installations get a watcher. A stderr-only logger keeps its startup
        // levels and gets no reloadable configuration.
        if (includeFileSink)
        {
            // A failure to install the settings watcher must not crash the service or change the returned logger.
            try
            {
                var monitor = new LoggingSettingsMonitor(resolvedDataRoot, WatcherTimeProvider);
                flipper = new LoggingLevelFlipper(serviceName, settings, globalSwitch, overrideSwitches, monitor, logger);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                logger.ForContext("SourceContext", "NorvaNo.Logging")
                    .Error("The logging-settings watcher could not be installed ({ExceptionType}); levels stay at their startup values", ex.GetType().Name);
            }
        }

        // Process-wide, and replaced by every installation, so the most recent one wins.
        Current = new NorvaNoLogLevelControls(settings.Mode, globalSwitch, overrideSwitches);
        return new Installation(logger, settings, serviceFloorOverride, categoryOverrides, flipper);
    }

    /// <summary>
    /// Null until the first installation.
    /// </summary>
    public static NorvaNoLogLevelControls? Current { get; private set; }

    /// <summary>
    /// Per-run file hygiene: all but the newest <paramref name="keep"/> files of this service's family (ordered by name,
    /// whose stamp sorts chronologically) are deleted before this startup writes.
    /// </summary>
    private static void PruneRunFiles(string logDir, string serviceName, int keep)
    {
        try
        {
            var prefix = serviceName.ToLowerInvariant() + "-";
            // Names are ordered newest first with ordinal comparison, and the first keep entries
            // are left alone.
            foreach (var stale in Directory.GetFiles(logDir, prefix + "*.log")
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(Math.Max(0, keep)))
            {
                // A file that is locked or not permitted is left in place, and pruning continues
                // with the rest.
                try { File.Delete(stale); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (DirectoryNotFoundException)
        {
            // Sink construction creates the directory immediately afterwards.
        }
    }

    /// <summary>
    /// Order of fallbacks: a non-blank argument as given, then NORVANO_DATA_DIR made absolute, then
    /// .norvano under the user profile.
    /// </summary>
    private static string ResolveDataRoot(string dataRoot)
    {
        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            return dataRoot;
        }

        var envOverride = Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");
        return !string.IsNullOrWhiteSpace(envOverride)
            ? Path.GetFullPath(envOverride)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".norvano");
    }

    /// <summary>
    /// Critical maps to Fatal, and None or any unknown value maps to Information.
    /// </summary>
    private static LogEventLevel ToSerilogLevel(LogLevel level)
        => level switch
        {
            LogLevel.Trace => LogEventLevel.Verbose,
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Information => LogEventLevel.Information,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            LogLevel.Critical => LogEventLevel.Fatal,
            _ => LogEventLevel.Information,
        };

    private sealed record Installation(
        Logger Logger,
        LoggingSettings Settings,
        LogLevel? ServiceFloorOverride,
        IReadOnlyList<KeyValuePair<string, LogLevel>> CategoryOverrides,
        LoggingLevelFlipper? Flipper);
}

/// <summary>
/// Logger provider over a Serilog logger that also disposes the settings watcher with it.
/// </summary>
internal sealed class NorvaNoFileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly SerilogLoggerProvider _inner;
    private readonly IDisposable? _flipper;

    internal NorvaNoFileLoggerProvider(Logger logger, IDisposable? flipper)
    {
        // dispose: true makes disposing this provider also dispose the Serilog logger.
        _inner = new SerilogLoggerProvider(logger, dispose: true);
        _flipper = flipper;
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => _inner.CreateLogger(categoryName);

    /// <summary>
    /// Forwarding the scope provider lets Microsoft.Extensions.Logging scopes reach Serilog
    /// records.
    /// </summary>
    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => ((ISupportExternalScope)_inner).SetScopeProvider(scopeProvider);

    public void Dispose()
    {
        // The flipper was given the logger, so it is stopped before that logger is disposed.
        _flipper?.Dispose();
        _inner.Dispose();
    }
}

/// <summary>
/// The writable handles behind the level filter: the global level switch plus the per-category switches.
/// </summary>
public sealed class NorvaNoLogLevelControls
{
    internal NorvaNoLogLevelControls(
        LoggingMode mode,
        LoggingLevelSwitch globalSwitch,
        IReadOnlyDictionary<string, LoggingLevelSwitch> categorySwitches)
    {
        Mode = mode;
        GlobalSwitch = globalSwitch;
        CategorySwitches = categorySwitches;
    }

    public LoggingMode Mode { get; }
    public LoggingLevelSwitch GlobalSwitch { get; }
    public IReadOnlyDictionary<string, LoggingLevelSwitch> CategorySwitches { get; }
}
