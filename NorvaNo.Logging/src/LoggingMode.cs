namespace NorvaNo.Logging;

/// <summary>
/// The global logging mode: Normal applies the configured default level; Support is
/// verbose tracing.
/// </summary>
public enum LoggingMode
{
    /// <summary>
    /// Explicit values pin each member's number, so reordering members leaves them unchanged.
    /// </summary>
    Normal = 0,
    Support = 1,
}
