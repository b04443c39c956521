using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// Writes <c>config\logging-settings.json</c> in the exact shape
/// <see cref="LoggingSettings"/> parses (<c>"support"</c> / <c>"normal"</c>; expiry = UTC
/// <c>DateTimeOffset.ToString("O")</c>), so a writer cannot serialize values the reader
/// would ignore or reject.
/// </summary>
public static class LoggingSettingsFile
{
    /// <summary>Upper bound of a support window.</summary>
    public static readonly TimeSpan MaxSupportDuration = TimeSpan.FromDays(7);

    /// <summary>Default support-window length.</summary>
    public static readonly TimeSpan DefaultSupportDuration = TimeSpan.FromHours(24);

    /// <summary>
    /// The same path that LoggingSettings.Read opens.
    /// </summary>
    public static string PathFor(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        return Path.Combine(dataRoot, "config", "logging-settings.json");
    }

    /// <summary>
    /// Flips the settings at <paramref name="dataRoot"/> between normal and support mode,
    /// keeping the existing category overrides. Support mode gets a window of
    /// <see cref="DefaultSupportDuration"/> from now.
    /// </summary>
    /// <returns>The settings read back after the write.</returns>
    public static LoggingSettings ToggleSupportMode(string dataRoot, TimeProvider? timeProvider = null)
    {
        var nowUtc = (timeProvider ?? TimeProvider.System).GetUtcNow();
        var current = LoggingSettings.Read(dataRoot, nowUtc);

        // An expired window already reads as Normal, so toggling it starts a fresh window instead
        // of turning support off.
        if (current.Mode == LoggingMode.Support)
        {
            Write(dataRoot, LoggingMode.Normal, null, current.Overrides);
        }
        else
        {
            // Example: toggled at 10:00 UTC, the window ends at 10:00 UTC the following day.
            Write(dataRoot, LoggingMode.Support, nowUtc + DefaultSupportDuration, current.Overrides);
        }

        // The read-back uses the same nowUtc, so it returns what a service would read at the
        // moment of the toggle.
        return LoggingSettings.Read(dataRoot, nowUtc);
    }

    public static void Write(
        string dataRoot,
        LoggingMode mode,
        DateTimeOffset? supportModeExpiresUtc,
        IReadOnlyDictionary<string, LogLevel>? overrides)
    {
        var path = PathFor(dataRoot);

        // This check runs before the directory is created, so a rejected call touches nothing on
        // disk.
        if (mode == LoggingMode.Support && supportModeExpiresUtc is null)
        {
            throw new ArgumentException("Support mode requires an expiry (the auto-revert contract).", nameof(supportModeExpiresUtc));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["mode"] = mode == LoggingMode.Support ? "support" : "normal",
        };

        if (mode == LoggingMode.Support)
        {
            // Converted to UTC first, so the round-trip string always carries a +00:00 offset
            // whatever offset the caller passed.
            payload["supportModeExpiresUtc"] = supportModeExpiresUtc!.Value.ToUniversalTime().ToString("O");
        }

        // Omitted entirely when empty — absence and an empty map both read as
        // "no overrides".
        if (overrides is { Count: > 0 })
        {
            payload["overrides"] = overrides.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToString(),
                StringComparer.Ordinal);
        }

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

        // Atomic replace: a service reading the file mid-write sees either the old or the
        // new settings, never a torn JSON object.
        var temp = path + ".tmp";
        // The temp file lives in the config directory beside the target. The monitor ignores its
        // name, and the move arrives as a rename onto the settings file's name.
        File.WriteAllText(temp, json);
        File.Move(temp, path, overwrite: true);
    }
}
