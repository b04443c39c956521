using Microsoft.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// Per-utility retention budget: the minimum level a call site must reach to be recorded
/// and the caps one rolling-file sink enforces.
/// </summary>
/// <param name="DefaultFloor">The minimum level a call site must reach to be recorded.</param>
/// <param name="FileSizeLimitBytes">The rolling file's size cap, in bytes.</param>
/// <param name="RetainedFileCountLimit">How many rolling files the sink retains.</param>
/// <param name="RetainedFileTimeLimit">How long a rolling file is retained.</param>
/// <param name="PerRun">Whether a fresh file is started per process start.</param>
public sealed record LogRetentionProfile(
    LogLevel DefaultFloor,
    long FileSizeLimitBytes,
    int RetainedFileCountLimit,
    TimeSpan RetainedFileTimeLimit,
    bool PerRun = false)
{
}
