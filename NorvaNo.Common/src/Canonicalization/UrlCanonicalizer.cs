using System.Globalization;
using System.Net;

namespace NorvaNo.Common.Canonicalization;

/// <summary>
/// Canonicalize URLs before allowlist comparison.
/// Prevents trivial bypass via case differences, IDN tricks, or
/// unexpected host resolution.
/// </summary>
public static class UrlCanonicalizer
{
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http",
        "https",
    };

    /// <summary>
    /// UseStd3AsciiRules makes GetAscii throw on labels with characters outside letters, digits and
    /// hyphen, which TryCanonicalizeHost reports as false.
    /// </summary>
    private static readonly IdnMapping Idn = new() { UseStd3AsciiRules = true };

    /// <summary>
    /// Canonicalize a URL for allowlist comparison.
    /// Normalizes scheme, host, port, and path; rejects dangerous schemes.
    /// </summary>
    /// <param name="url">The caller-supplied URL.</param>
    /// <param name="allowedDomains">The configured allowed domain list.</param>
    /// <returns>Canonicalized URL string.</returns>
    public static string Canonicalize(string url, IReadOnlyList<string> allowedDomains)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        ArgumentNullException.ThrowIfNull(allowedDomains);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            throw new InvalidOperationException("URL is not a valid absolute URI.");
        }

        if (!AllowedSchemes.Contains(parsed.Scheme))
        {
            throw new InvalidOperationException(
                $"URL scheme '{parsed.Scheme}' is not allowed. Only http and https are permitted.");
        }

        // Credentials are refused outright rather than stripped, since the rebuilt URL would
        // otherwise drop them silently.
        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            throw new InvalidOperationException("URLs with embedded credentials are not allowed.");
        }

        // Canonicalize host and reject IP literals. Named hosts avoid raw-IP destinations
        // and private/link-local bypasses that IP ACL checks can miss.
        var rawHost = parsed.IdnHost.TrimEnd('.').ToLowerInvariant();

        var hostType = Uri.CheckHostName(rawHost);
        // IP literals are refused even if the domain list names the same address.
        if (hostType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            throw new InvalidOperationException("Direct IP address URLs are not allowed. Use a named host.");
        }

        // The trailing dot is removed so "example.com." and "example.com" are checked as one host.
        if (!IsDomainAllowed(rawHost, allowedDomains))
        {
            throw new InvalidOperationException($"Domain '{rawHost}' is not on the allowed domain list.");
        }

        // Rebuild canonicalized URL: lowercase scheme + host, normalized port
        var scheme = parsed.Scheme.ToLowerInvariant();
        var port = parsed.Port;
        var isDefaultPort = (scheme == "http" && port == 80) || (scheme == "https" && port == 443);

        var canonical = new UriBuilder
        {
            Scheme = scheme,
            Host = rawHost,
            Port = isDefaultPort ? -1 : port,
            Path = parsed.AbsolutePath,
            Query = parsed.Query,
        };

        // The fragment is not copied, so two URLs differing only after '#' canonicalize
        // identically.
        return canonical.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Check whether a host is in the allowed domain list.
    /// Supports exact matches and subdomain patterns with a leading dot (.example.com).
    /// </summary>
    public static bool IsDomainAllowed(string host, IReadOnlyList<string> allowedDomains)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(allowedDomains);

        if (!TryCanonicalizeHost(host, out var canonicalHost))
        {
            return false;
        }

        foreach (var entry in allowedDomains)
        {
            // Blank entries are ignored rather than matching everything.
            if (string.IsNullOrWhiteSpace(entry)) continue;

            var trimmed = entry.Trim();

            // Subdomain match: .example.com matches example.com and api.example.com
            if (trimmed.StartsWith('.'))
            {
                // A lone "." leaves an empty suffix, which fails to canonicalize and is skipped.
                var suffix = trimmed[1..];
                if (!TryCanonicalizeHost(suffix, out var canonicalSuffix))
                {
                    continue;
                }

                if (string.Equals(canonicalHost, canonicalSuffix, StringComparison.Ordinal))
                {
                    return true;
                }
                // The required dot stops ".example.com" from matching "badexample.com".
                if (!canonicalHost.EndsWith("." + canonicalSuffix, StringComparison.Ordinal))
                {
                    continue;
                }

                return true;
            }

            // Exact match only (e.g., "example.com" must match exactly)
            if (TryCanonicalizeHost(trimmed, out var canonicalEntry) &&
                string.Equals(canonicalHost, canonicalEntry, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryCanonicalizeHost(string host, out string canonical)
    {
        canonical = string.Empty;

        var trimmed = host.Trim().TrimEnd('.');
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Brackets are stripped so "[::1]" and "::1" canonicalize to the same address text.
        if (IPAddress.TryParse(trimmed.TrimStart('[').TrimEnd(']'), out var address))
        {
            canonical = address.ToString().ToLowerInvariant();
            return true;
        }

        try
        {
            var punycode = Idn.GetAscii(trimmed);
            var normalized = punycode.ToLowerInvariant();
            // Only names classed as DNS hosts pass; anything else yields false rather than
            // throwing.
            if (Uri.CheckHostName(normalized) != UriHostNameType.Dns)
            {
                return false;
            }

            canonical = normalized;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
