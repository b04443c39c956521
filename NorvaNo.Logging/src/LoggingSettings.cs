using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Logging;

/// <summary>
/// The logging settings read from <c>config\logging-settings.json</c>: the logging mode
/// with its support-window expiry, and the per-category level overrides. A missing file
/// reads as normal mode with no overrides.
/// </summary>
public sealed class LoggingSettings
{
    /// <summary>
    /// The read-failure fallbacks reuse this empty, case-insensitive map as their overrides.
    /// </summary>
    public static readonly LoggingSettings Defaults = new(LoggingMode.Normal, new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase), null);

    /// <summary>
    /// Private, so instances come only from Read and Defaults.
    /// </summary>
    private LoggingSettings(
        LoggingMode mode,
        IReadOnlyDictionary<string, LogLevel> overrides,
        string? warning,
        DateTimeOffset? supportModeExpiresUtc = null)
    {
        Mode = mode;
        Overrides = overrides;
        Warning = warning;
        SupportModeExpiresUtc = supportModeExpiresUtc;
    }

    public LoggingMode Mode { get; }

    /// <summary>
    /// Per-category minimum level overrides (category name → level), case-insensitively
    /// keyed.
    /// </summary>
    public IReadOnlyDictionary<string, LogLevel> Overrides { get; }

    /// <summary>Support-mode expiry, in UTC. Null outside support mode.</summary>
    public DateTimeOffset? SupportModeExpiresUtc { get; }

    /// <summary>
    /// Set when the file exists but could not be fully trusted (unreadable or broken JSON,
    /// bad mode, unparseable support expiry, unusable override entry): the affected parts
    /// fall back to normal defaults.
    /// </summary>
    public string? Warning { get; }

    /// <summary>
    /// True when mode, support-window expiry, warning and every override entry match
    /// <paramref name="other"/>.
    /// </summary>
    public bool ContentEquals(LoggingSettings other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Warning text is compared ordinally. A change in the warning alone therefore counts as a
        // change and is reported again.
        if (Mode != other.Mode
            || SupportModeExpiresUtc != other.SupportModeExpiresUtc
            || !string.Equals(Warning, other.Warning, StringComparison.Ordinal))
        {
            return false;
        }

        // With equal counts and unique keys, checking this map's keys against the other's is
        // enough to prove both maps hold the same entries.
        if (Overrides.Count != other.Overrides.Count)
        {
            return false;
        }

        foreach (var (category, level) in Overrides)
        {
            if (!other.Overrides.TryGetValue(category, out var otherLevel) || level != otherLevel)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads <c>&lt;dataRoot&gt;\config\logging-settings.json</c>. Never throws for a
    /// missing, unreadable, or tampered file.
    /// </summary>
    public static LoggingSettings Read(string dataRoot, DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        var path = Path.Combine(dataRoot, "config", "logging-settings.json");
        // A missing file yields the shared Defaults instance with no Warning.
        if (!File.Exists(path))
        {
            return Defaults;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LoggingSettings(
                LoggingMode.Normal,
                Defaults.Overrides,
                warning: "logging-settings.json could not be read or parsed (" + exception.GetType().Name + ")");
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // A non-object root falls back to normal mode with a warning.
                return new LoggingSettings(
                    LoggingMode.Normal,
                    Defaults.Overrides,
                    warning: "logging-settings.json root is not a JSON object");
            }

            var issues = new List<string>();
            // Mode and overrides are read independently. A bad mode keeps valid overrides, and the
            // issues from both are joined with "; ".
            var (mode, expiresUtc) = ReadMode(document.RootElement, nowUtc, issues);
            var overrides = ReadOverrides(document.RootElement, issues);
            return new LoggingSettings(
                mode,
                overrides,
                issues.Count == 0 ? null : string.Join("; ", issues),
                expiresUtc);
        }
    }

    /// <summary>
    /// Support mode without a parseable expiry is treated as normal, and the reader's
    /// Warning names the fallback.
    /// A parseable expiry that has already passed is an unambiguous auto-revert: no Warning.
    /// </summary>
    private static (LoggingMode Mode, DateTimeOffset? SupportModeExpiresUtc) ReadMode(JsonElement root, DateTimeOffset nowUtc, List<string> issues)
    {
        if (!root.TryGetProperty("mode", out var modeElement))
        {
            return (LoggingMode.Normal, null);
        }

        if (modeElement.ValueKind != JsonValueKind.String)
        {
            issues.Add("'mode' is not a string");
            return (LoggingMode.Normal, null);
        }

        var mode = modeElement.GetString();
        if (string.Equals(mode, "normal", StringComparison.OrdinalIgnoreCase))
        {
            return (LoggingMode.Normal, null);
        }

        if (!string.Equals(mode, "support", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add("'mode' is neither 'normal' nor 'support'");
            return (LoggingMode.Normal, null);
        }

        if (!root.TryGetProperty("supportModeExpiresUtc", out var expiryElement)
            || expiryElement.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(expiryElement.GetString(), out var expiresUtc))
        {
            issues.Add("support mode requested without a parseable 'supportModeExpiresUtc'");
            return (LoggingMode.Normal, null);
        }

        // An expired window is an intended, unambiguous auto-revert → normal, no Warning.
        return expiresUtc > nowUtc
            ? (LoggingMode.Support, expiresUtc)
            : (LoggingMode.Normal, null);
    }

    private static IReadOnlyDictionary<string, LogLevel> ReadOverrides(JsonElement root, List<string> issues)
    {
        var overrides = new Dictionary<string, LogLevel>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty("overrides", out var overridesElement))
        {
            return overrides;
        }

        if (overridesElement.ValueKind != JsonValueKind.Object)
        {
            issues.Add("'overrides' is not a JSON object");
            return overrides;
        }

        foreach (var property in overridesElement.EnumerateObject())
        {
            if (string.IsNullOrWhiteSpace(property.Name)
                || property.Value.ValueKind != JsonValueKind.String
                || !Enum.TryParse<LogLevel>(property.Value.GetString(), ignoreCase: true, out var level)
                || level == LogLevel.None)
            {
                // Truncate bounds the warning: a 100-character name appears as 64 characters plus
                // an ellipsis.
                issues.Add("override '" + Truncate(property.Name) + "' has an unusable level");
                continue;
            }

            // Names differing only in case collapse into one entry. The later one in document
            // order wins.
            overrides[property.Name] = level;
        }

        return overrides;
    }

    private static string Truncate(string value) => value.Length > 64 ? value[..64] + "…" : value;
}
