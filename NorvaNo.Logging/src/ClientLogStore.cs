/*
 * Opens a Serilog logger that writes every level as compact UTC JSON into the clientlogs service
 * log directory, rolling daily and on size, with limits from a retention profile. When file
 * logging is disabled no logger is built, Enabled is false and Dispose does nothing.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace NorvaNo.Logging;

/// <summary>
/// Persists log records reported by clients into the <see cref="ServiceName"/> service log directory.
/// </summary>
public sealed class ClientLogStore : IDisposable
{
    public const string ServiceName = "clientlogs";

    private readonly Logger? _logger;

    /// <summary>
    /// Looked up on each access rather than cached.
    /// </summary>
    public static LogRetentionProfile Profile => LogRetentionProfiles.For(ServiceName);

    public ClientLogStore(string dataRoot)
        : this(dataRoot, Profile)
    {
    }

    internal ClientLogStore(string dataRoot, LogRetentionProfile profile)
    {
        // A blank root throws before the disabled check, so even a disabled store rejects it.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        // When file logging is disabled there is no sink and nothing is written to disk.
        if (LogPathResolver.FileLoggingDisabled)
        {
            _logger = null;
            return;
        }

        // The data root is resolved before the service subdirectory is taken under it; the
        // trailing dash in the file name is where the rolling sink inserts its period stamp.
        var logDir = LogPathResolver.GetServiceLogPath(LogPathResolver.Resolve(dataRoot), ServiceName);

        _logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                new UtcCompactJsonFormatter(),
                Path.Combine(logDir, $"{ServiceName}-.log"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                fileSizeLimitBytes: profile.FileSizeLimitBytes,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: profile.RetainedFileCountLimit,
                retainedFileTimeLimit: profile.RetainedFileTimeLimit)
            .CreateLogger();
    }

    /// <summary>
    /// Whether a file sink is attached.
    /// </summary>
    public bool Enabled => _logger is not null;

    public void Dispose() => _logger?.Dispose();

    /// <summary>
    /// Critical and every unlisted value, including None, become Fatal.
    /// </summary>
    private static LogEventLevel ToSerilogLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => LogEventLevel.Verbose,
        LogLevel.Debug => LogEventLevel.Debug,
        LogLevel.Information => LogEventLevel.Information,
        LogLevel.Warning => LogEventLevel.Warning,
        LogLevel.Error => LogEventLevel.Error,
        _ => LogEventLevel.Fatal,
    };
}
