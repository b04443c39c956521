/*
 * Shared checks for release tags, commit and SHA-256 hashes, exact URIs and JSON media types; a
 * bad tag throws AgentReleaseException, and the other checks throw ArgumentException or a
 * subclass.
 */
namespace NorvaNo.Bootstrap.Core.Agents.Releases;

internal static class AgentReleaseValidation
{
    internal static string[] ParseCanonicalTagComponents(string tag, int minimumCount, int maximumCount, string displayName)
    {
        // A tag must be 2 to 64 characters and start with a lowercase "v".
        if (tag.Length is < 2 or > 64 || tag[0] != 'v')
        {
            throw InvalidTag(displayName);
        }

        var components = tag[1..].Split('.');
        if (components.Length < minimumCount || components.Length > maximumCount)
        {
            throw InvalidTag(displayName);
        }

        foreach (var component in components)
        {
            // Each component must be non-empty ASCII digits with no leading zero unless it is
            // exactly "0": "v2025.0.3" passes, while "v2025.03.3" and "v2025..3" fail.
            if (component.Length == 0 || component.Length > 1 && component[0] == '0' || !component.All(c => c is >= '0' and <= '9'))
            {
                throw InvalidTag(displayName);
            }
        }

        return components;
    }

    internal static string NormalizeFullSha(string value, string parameterName)
        => NormalizeHex(value, 40, parameterName, "full 40-character commit SHA");

    internal static string NormalizeSha256(string value, string parameterName)
        => NormalizeHex(value, 64, parameterName, "64-character SHA-256");

    internal static void RequireExactUri(Uri actual, Uri expected, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(actual, parameterName);
        // Besides matching the expected URI text, the actual URI must be absolute HTTPS on the
        // default port, with no user info and no fragment.
        if (!actual.IsAbsoluteUri
            || !string.Equals(actual.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !string.IsNullOrEmpty(actual.UserInfo)
            || !actual.IsDefaultPort
            || !string.IsNullOrEmpty(actual.Fragment)
            || !string.Equals(actual.AbsoluteUri, expected.AbsoluteUri, StringComparison.Ordinal))
        {
            throw new ArgumentException("The URI is not the exact descriptor-owned HTTPS URI.", parameterName);
        }
    }

    /// <summary>
    /// Accepts "application/json" or any type with a "+json" suffix, such as
    /// "application/vnd.github+json", ignoring case.
    /// </summary>
    internal static bool IsJsonMediaType(string mediaType)
        => mediaType is not null
           && (string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase)
               || mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase));

    private static string NormalizeHex(string value, int expectedLength, string parameterName, string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Uppercase hex is rejected rather than lowercased, and a valid value is returned
        // unchanged.
        if (value.Length != expectedLength || !value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new ArgumentException("Expected a lowercase " + description + ".", parameterName);
        }

        return value;
    }

    /// <summary>
    /// Any display name other than "Hermes" is attributed to the "openclaw" agent id.
    /// </summary>
    private static AgentReleaseException InvalidTag(string displayName) => new(
        AgentReleaseFailureKind.InvalidTagTarget,
        displayName.Equals("Hermes", StringComparison.Ordinal) ? "hermes" : "openclaw",
        "The " + displayName + " release tag is not in its canonical supported shape.");
}
