using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using ILogger = Serilog.ILogger;
using SerilogEvents = Serilog.Events.LogEventLevel;

namespace NorvaNo.Logging;

/// <summary>
/// Keeps a process's Serilog level switches and its .NET-side minimum-level configuration in
/// step with <c>config\logging-settings.json</c>. Owns the <see cref="LoggingSettingsMonitor"/>
/// it is handed; on each settled change it moves the global switch, the per-category
/// switches and the projected configuration together.
/// </summary>
internal sealed class LoggingLevelFlipper : IDisposable
{
    // The configuration alias of the service's file provider — the prefix of every
    // projected key.
    private static readonly string FileProviderName = typeof(NorvaNoFileLoggerProvider).FullName!;

    /// <summary>
    /// The override whose key matches this name, ignoring case, drives the global switch and the
    /// projected Default instead of becoming a category key.
    /// </summary>
    private readonly string _serviceName;

    // One global switch plus one switch per category, looked up by category name.
    private readonly LoggingLevelSwitch _globalSwitch;
    /// <summary>
    /// Looked up against settings.Overrides, which is keyed case-insensitively. A category without
    /// an override drops back to Debug on every apply.
    /// </summary>
    private readonly IReadOnlyDictionary<string, LoggingLevelSwitch> _categorySwitches;

    private readonly ReloadableLoggingConfigurationProvider _melProvider;
    private readonly LoggingSettingsMonitor _monitor;
    private readonly ILogger _log;

    /// <summary>
    /// Builds the flipper and its .NET projection: the <paramref name="startupSettings"/>
    /// projection data is loaded into a reloadable in-memory configuration provider that the
    /// monitor's changes replace, then subscribes to the monitor and starts it.
    /// </summary>
    internal LoggingLevelFlipper(
        string serviceName,
        LoggingSettings startupSettings,
        LoggingLevelSwitch globalSwitch,
        IReadOnlyDictionary<string, LoggingLevelSwitch> categorySwitches,
        LoggingSettingsMonitor monitor,
        ILogger log)
    {
        _serviceName = serviceName;
        _globalSwitch = globalSwitch;
        _categorySwitches = categorySwitches;
        _monitor = monitor;

        // This logger's own events carry the library's source context.
        _log = log.ForContext(Constants.SourceContextPropertyName, "NorvaNo.Logging");

        // The projection is seeded before MelConfiguration is built, so the first read of the
        // configuration already reflects the startup settings.
        _melProvider = new ReloadableLoggingConfigurationProvider();
        _melProvider.Replace(BuildMelData(serviceName, startupSettings));
        MelConfiguration = new ConfigurationBuilder().Add(_melProvider).Build();

        // Handlers are attached before Start because the expiry timer armed there can fire at once
        // on another thread. Subscribing afterwards could miss that first change.
        _monitor.Changed += OnSettingsChanged;
        _monitor.WatchFailed += OnWatchFailed;
        _monitor.Start();
    }

    /// <summary>
    /// The flipped .NET-side minimum-level configuration. Live: each applied
    /// <c>logging-settings.json</c> change replaces its data.
    /// </summary>
    public IConfiguration MelConfiguration { get; }

    /// <summary>
    /// Builds the .NET-side projection for <paramref name="settings"/> as
    /// <c>LogLevel</c> keys under the service's file-provider alias. Every override except
    /// the one named <paramref name="serviceName"/> becomes a category key; the alias
    /// default is <see cref="LogLevel.Debug"/> in support mode, otherwise the service's own
    /// override when one is set.
    /// </summary>
    internal static Dictionary<string, string?> BuildMelData(string serviceName, LoggingSettings settings)
    {
        // Case-insensitive keys, matching the override map. Two categories that differ only in
        // case end up as one key.
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        LogLevel? serviceLevel = null;
        foreach (var (category, level) in settings.Overrides)
        {
            if (string.Equals(category, serviceName, StringComparison.OrdinalIgnoreCase))
            {
                serviceLevel = level;
            }
            else
            {
                // Example: service "Svc", overrides {Svc: Warning, Foo: Error}. Only Foo becomes a
                // key here, as "<alias>:LogLevel:Foo" = "Error".
                data[FileProviderName + ":LogLevel:" + category] = level.ToString();
            }
        }

        // Support mode outranks the service's own override. In normal mode with no service
        // override, no Default key is written at all.
        if (settings.Mode == LoggingMode.Support)
        {
            data[FileProviderName + ":LogLevel:Default"] = nameof(LogLevel.Debug);
        }
        else if (serviceLevel is { } serviceMin)
        {
            // Continuing the example: in normal mode, Default becomes "Warning".
            data[FileProviderName + ":LogLevel:Default"] = serviceMin.ToString();
        }

        return data;
    }

    /// <summary>
    /// Applies a settled change and logs it. A failure must not escape onto the monitor's
    /// timer thread.
    /// </summary>
    private void OnSettingsChanged(LoggingSettingsChange change)
    {
        try
        {
            ApplyLevels(change.Current);

            // Reported on every settled change whose current read carries a warning, not only the
            // first time it appears.
            if (change.Current.Warning is { } warning)
            {
                _log.Warning("logging-settings.json ignored (using normal-mode defaults): {Reason}", warning);
            }

            // An expiry and an operator edit to normal look the same here; only the reason tells
            // them apart.
            if (change.Previous.Mode != change.Current.Mode)
            {
                if (change.Reason == LoggingSettingsChangeReason.SupportModeExpired)
                {
                    _log.Information("Support mode auto-reverted at expiry; file-sink floors returned to normal");
                }
                else
                {
                    _log.Information(
                        "Logging mode changed: {OldMode} -> {NewMode}",
                        change.Previous.Mode,
                        change.Current.Mode);
                }
            }

            if (change.Current.Mode == LoggingMode.Support)
            {
                _log.Debug(
                    "Support-mode verbosity active: file-sink floors dropped to Debug (expires {ExpiresUtc})",
                    change.Current.SupportModeExpiresUtc);
            }
        }
        catch (Exception exception)
        {
            // The switches may be part-way through this change — the next change or a
            // restart reconciles them.
            _log.Error(
                "Applying a logging-settings.json change failed ({ExceptionType}); keeping current levels",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// The watcher has failed: live changes are over for this process until it restarts.
    /// Only the exception type is logged.
    /// </summary>
    private void OnWatchFailed(Exception exception)
    {
        _log.Error(
            "The logging-settings.json watcher failed ({ExceptionType}); this process keeps its " +
            "current levels until restart",
            exception.GetType().Name);
    }

    /// <summary>
    /// Sink levels and the .NET projection always move together: the global switch follows
    /// the service's own override (Debug in support mode or when none is set), category
    /// switches follow their own overrides (Debug when absent), and the projection is
    /// swapped last.
    /// </summary>
    private void ApplyLevels(LoggingSettings settings)
    {
        LogLevel? serviceLevel = null;
        foreach (var (category, level) in settings.Overrides)
        {
            if (string.Equals(category, _serviceName, StringComparison.OrdinalIgnoreCase))
            {
                serviceLevel = level;
            }
        }

        // Example: Svc = Warning in normal mode gives Warning. The same file in support mode, or
        // no Svc override, gives Debug.
        _globalSwitch.MinimumLevel = settings.Mode == LoggingMode.Support || serviceLevel is null
            ? SerilogEvents.Debug
            : ToSerilogLevel(serviceLevel.Value);

        foreach (var (category, categorySwitch) in _categorySwitches)
        {
            // Switches are only ever reassigned. Categories that appear in the file but have no
            // switch affect only the projection.
            categorySwitch.MinimumLevel = settings.Overrides.TryGetValue(category, out var level)
                ? ToSerilogLevel(level)
                : SerilogEvents.Debug;
        }

        // Because this comes last, a throw in a switch assignment leaves the projection holding
        // its previous data.
        _melProvider.Replace(BuildMelData(_serviceName, settings));
    }

    /// <summary>
    /// <see cref="LogLevel"/> and the Serilog level enum agree on every level from
    /// <see cref="LogLevel.Trace"/> through <see cref="LogLevel.Critical"/>; only
    /// <see cref="LogLevel.None"/> has no Serilog equivalent — every
    /// <c>logging-settings.json</c> value that reaches here is already validated
    /// non-<see cref="LogLevel.None"/> by <see cref="LoggingSettings.Read"/>, so the
    /// defensive arm below stays unreachable from the settings file.
    /// </summary>
    private static SerilogEvents ToSerilogLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => SerilogEvents.Verbose,
        LogLevel.Debug => SerilogEvents.Debug,
        LogLevel.Information => SerilogEvents.Information,
        LogLevel.Warning => SerilogEvents.Warning,
        LogLevel.Error => SerilogEvents.Error,
        LogLevel.Critical => SerilogEvents.Fatal,
        _ => SerilogEvents.Information,
    };

    public void Dispose()
    {
        // Handlers are detached before the monitor is disposed, so a change settling during
        // disposal no longer reaches this flipper.
        _monitor.Changed -= OnSettingsChanged;
        _monitor.WatchFailed -= OnWatchFailed;
        _monitor.Dispose();
    }
}
