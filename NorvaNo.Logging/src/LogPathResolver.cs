namespace NorvaNo.Logging;

/// <summary>
/// Resolves the runtime log root and the per-service log subdirectory.
/// The default root is <c>&lt;dataRoot&gt;\logs</c>, while <c>NORVANO_LOG_DIR</c> overrides
/// the whole runtime log root. Directory creation failures surface to the caller.
/// </summary>
public static class LogPathResolver
{
    public const string LogDirEnvVar = "NORVANO_LOG_DIR";

    // Set to "1" or "true" to turn off per-service file logging in this process.
    public const string FileLoggingDisabledEnvVar = "NORVANO_FILE_LOGGING_DISABLED";
    /// <summary>
    /// Process-wide. Null means nothing has written the flag.
    /// </summary>
    private static bool? _fileLoggingDisabled;

    /// <summary>
    /// Whether per-service file logging is disabled for this process. An explicit write
    /// wins for the process's lifetime; the environment variable is the fallback, consulted
    /// only while nothing has written this flag.
    /// </summary>
    public static bool FileLoggingDisabled
    {
        // The environment is re-read on every get while unset; nothing is cached.
        get => _fileLoggingDisabled ?? IsDisabledByEnvironment();
        set => _fileLoggingDisabled = value;
    }

    /// <summary>
    /// Restores the environment fallback.
    /// </summary>
    internal static void ResetFileLoggingDisabledForTesting() => _fileLoggingDisabled = null;

    // Only "1" or a case-insensitive "true" disables.
    private static bool IsDisabledByEnvironment()
    {
        var raw = Environment.GetEnvironmentVariable(FileLoggingDisabledEnvVar);
        // Example: "TRUE" disables; "yes" and "0" do not.
        return string.Equals(raw, "1", StringComparison.Ordinal)
            || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static string Resolve(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        var overrideDir = Environment.GetEnvironmentVariable(LogDirEnvVar);
        // A blank override is ignored. A relative one is resolved against the current working
        // directory.
        var logRoot = !string.IsNullOrWhiteSpace(overrideDir)
            ? Path.GetFullPath(overrideDir)
            : Path.Combine(dataRoot, "logs");

        // Creating a directory that already exists is a no-op, so Resolve can be called
        // repeatedly.
        Directory.CreateDirectory(logRoot);
        return logRoot;
    }

    public static string GetServiceLogPath(string logRoot, string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // Directory names are lower-cased culture-invariantly.
        var serviceDirectory = Path.Combine(logRoot, serviceName.ToLowerInvariant());

        Directory.CreateDirectory(serviceDirectory);
        return serviceDirectory;
    }
}
