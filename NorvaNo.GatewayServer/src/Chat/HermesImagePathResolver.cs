using System.Text.RegularExpressions;
using NorvaNo.Common.Filesystem;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Extracts image-path candidates from an assistant message. Hermes emits the
/// path as <c>MEDIA:/abs/path.png</c>, a markdown image link, or a bare absolute
/// path, so this is loose on purpose: it pulls runs of non-whitespace ending in
/// an image extension. Candidates are only read through
/// <see cref="TryReadContainedImage"/>, which checks containment against the
/// Hermes cache root, so a prompt-injected "MEDIA:/etc/shadow.png" cannot escape.
/// </summary>
internal static class HermesImagePathResolver
{
    private static readonly Regex s_imagePathRegex = new Regex(
        // Run of non-terminator characters ending in an image extension. Deliberately
        // excludes whitespace and the URL/path terminators that commonly bracket an
        // image link in markdown — `()`, `""`, [], `<>`, `|` — over-matching would be
        // harmless (the containment check rejects non-files), but tighter patterns
        // keep the regex from slurping entire log lines on long single-paragraph
        // replies. The negated class subsumes `\)`/`"`/etc., so they stay out of it.
        @"[^\s""'`<>|(){}\[\]]+\.(?:png|jpe?g|gif|webp)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IEnumerable<string> ExtractCandidatePaths(string? text)
    {
        // Null, empty or whitespace-only text yields an empty sequence rather than throwing.
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        // Matches come back in text order and duplicates are not removed, so a path repeated in a
        // reply yields one candidate per occurrence.
        foreach (Match m in s_imagePathRegex.Matches(text))
        {
            yield return m.Value.StartsWith("MEDIA:", StringComparison.Ordinal)
                ? m.Value.Substring("MEDIA:".Length)
                : m.Value;
        }
    }

    /// <summary>
    /// Resolve the candidate against the cache root and verify it's a contained
    /// image (magic-byte sniff matching one of our supported image types). Returns
    /// the bytes + content type, or false.
    ///
    /// Containment is decided by
    /// <see cref="RealPathResolver.Resolve(string, IReadOnlyList{string}, PathOperationIntent, bool)"/>
    /// on the canonical path rather than inferred from string prefixes, and the
    /// bytes are read through the lease it returns.
    /// </summary>
    public static bool TryReadContainedImage(
        string candidate,
        string cacheImagesRoot,
        out byte[] data,
        out string contentType)
    {
        data = Array.Empty<byte>();
        contentType = "";
        try
        {
            // A rooted candidate, including one pointing outside the cache, is passed through
            // unchanged so the resolver alone decides containment, never the string form.
            var resolved = Path.IsPathRooted(candidate)
                ? candidate
                : Path.Combine(cacheImagesRoot, candidate);
            // Disposing the result releases the lease, so the read must happen inside this scope.
            // The flag passed as true is not interpreted here.
            using var result = RealPathResolver.Resolve(
                resolved,
                new[] { cacheImagesRoot },
                PathOperationIntent.ExistingFileRead,
                true);
            // A lease is required even on success, because the bytes are read only through it and
            // never by reopening the path.
            if (!result.Success || result.Lease is null)
            {
                return false;
            }
            // Sync-over-async: this method exposes a synchronous signature.
            var bytes = result.Lease.ReadAllBytesAsync().GetAwaiter().GetResult();
            // Reject anything that doesn't sniff as one of our supported image
            // types, whatever its extension says.
            if (!ImageContentSniffer.TryDetectImageContentType(bytes, out var detectedContentType))
            {
                return false;
            }
            // The outputs are assigned only once every check has passed, so callers never see
            // partial data.
            data = bytes;
            contentType = detectedContentType;
            return true;
        }
        catch (Exception)
        {
            // Any failure, whether a bad path, an I/O error or a resolver exception, becomes a
            // plain false, leaving the outputs empty.
            return false;
        }
    }
}
