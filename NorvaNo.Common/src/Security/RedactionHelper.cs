using System.Text.RegularExpressions;

namespace NorvaNo.Common.Security;

/// <summary>
/// Strips sensitive header values and payload properties.
/// </summary>
public static partial class RedactionHelper
{
    private const string Redacted = "[REDACTED]";

    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "X-Admin-Key",
        "X-Agent-Signature",
        "X-Agent-Secret",
        "Cookie",
        "Set-Cookie",
        "X-Api-Key"
    };

    // Only exact property key matches are redacted.
    private static readonly HashSet<string> SensitiveProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "adminKey",
        "agentSecret",
        "password",
        "secret",
        "token",
        "tokenId",
        "signature",
        "apiKey",
        "connectionString"
    };

    public static string RedactIfSensitive(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Both sets are checked here, so a header name is redacted through this method even when
        // it is used as a property key.
        if (SensitiveHeaders.Contains(key) || SensitiveProperties.Contains(key))
        {
            return Redacted;
        }
        return value;
    }

    public static IReadOnlyDictionary<string, string> RedactHeaders(IReadOnlyDictionary<string, string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);
        // The result ignores case, so input keys that differ only in case collapse into one entry
        // and the last one wins.
        var result = new Dictionary<string, string>(headers.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in headers)
        {
            // Only header names are checked, so a "password" header passes through unchanged.
            result[k] = SensitiveHeaders.Contains(k) ? Redacted : v;
        }
        return result;
    }

    public static IReadOnlyDictionary<string, string> RedactProperties(IReadOnlyDictionary<string, string> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var result = new Dictionary<string, string>(properties.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in properties)
        {
            // Only property names are checked, so an "Authorization" property passes through
            // unchanged.
            result[k] = SensitiveProperties.Contains(k) ? Redacted : v;
        }
        return result;
    }

    /// <summary>
    /// Scrubs inline secrets that look like key-value pairs within string content.
    /// Pattern: sensitive key names followed by '=' or ':' and an alphanumeric token
    /// of 32+ characters; the token is replaced while the key and separator are kept.
    /// </summary>
    [GeneratedRegex(@"((?:key|token|secret|password|signature|adminKey|apiKey)\s*[=:]\s*)[A-Za-z0-9_\-+/]{32,}", RegexOptions.IgnoreCase)]
    private static partial Regex InlineSecretPattern();

    public static string ScrubInlineSecrets(string? text)
    {
        // Null or empty input is returned as is, so null comes back as null.
        if (string.IsNullOrEmpty(text)) return text!;
        // For example, "apiKey = " followed by 40 token characters becomes "apiKey = [REDACTED]".
        // A token shorter than 32 characters is left intact, and text after the token run is kept.
        return InlineSecretPattern().Replace(text, m => m.Groups[1].Value + Redacted);
    }

    /// <summary>
    /// Returns true if the given key is sensitive and should have its value redacted.
    /// </summary>
    public static bool IsSensitiveKey(string key) =>
        SensitiveHeaders.Contains(key) || SensitiveProperties.Contains(key);
}
