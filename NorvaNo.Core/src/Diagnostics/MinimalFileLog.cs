using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.Diagnostics;

/// <summary>
/// A plain append-only log at <c>logs/&lt;name&gt;/&lt;name&gt;.log</c> for the moments before (or
/// outside) the logging framework. It finds the data root by itself (NORVANO_DATA_DIR, else the
/// default) and never creates a missing data root; NORVANO_LOG_DIR moves the log root as it does
/// for the framework logs. Failures are swallowed.
/// </summary>
public sealed class MinimalFileLog
{
    private readonly string _name;
    private readonly object _gate = new();

    public MinimalFileLog(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
    }

    public void Write(string message)
    {
        try
        {
            var logRootOverride = Environment.GetEnvironmentVariable("NORVANO_LOG_DIR");
            string logRoot;
            if (!string.IsNullOrWhiteSpace(logRootOverride))
            {
                logRoot = Path.GetFullPath(logRootOverride);
            }
            else
            {
                var dataRoot = AppDataResolver.ResolveCore(AppDataResolver.IsDevelopmentMode());
                if (!Directory.Exists(dataRoot))
                    return;
                logRoot = Path.Combine(dataRoot, "logs");
            }

            var directory = Path.Combine(logRoot, _name);
            lock (_gate)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(
                    Path.Combine(directory, _name + ".log"),
                    $"{DateTimeOffset.UtcNow:O} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostics only.
        }
    }
}
