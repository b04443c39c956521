namespace NorvaNo.Logging;

/// <summary>
/// Why a change of the logging settings was notified.
/// </summary>
public enum LoggingSettingsChangeReason
{
    /// <summary>The logging settings file changed on disk.</summary>
    FileChanged = 0,

    /// <summary>The timed Support window elapsed.</summary>
    SupportModeExpired = 1,
}
