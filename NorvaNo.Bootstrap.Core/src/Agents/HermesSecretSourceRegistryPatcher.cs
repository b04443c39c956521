namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// Adds and removes NorvaNo's marker-delimited registration block in Hermes's secret-source
/// registry (<c>agent/secret_sources/registry.py</c>). Pure text in, text out: every byte outside
/// the block round-trips.
/// </summary>
public static class HermesSecretSourceRegistryPatcher
{
    public enum PatchStatus
    {
        Patched,
        AlreadyPatched,
        UnknownShape,
    }

    internal const string StartMarker = "# --- NorvaNo secret source (managed by NorvaNo; do not edit) ---";
    internal const string EndMarker = "# --- end NorvaNo secret source ---";

    /// <summary>The registry defines the function the block calls; without it the shape is unknown.</summary>
    private const string RegistryShapeAnchor = "def register_source(";

    /// <summary>
    /// Appends the registration block after the registry's own definitions.
    /// </summary>
    public static (PatchStatus Status, string Text) Patch(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Contains(StartMarker, StringComparison.Ordinal))
        {
            return (PatchStatus.AlreadyPatched, text);
        }

        if (!text.Contains(RegistryShapeAnchor, StringComparison.Ordinal))
        {
            return (PatchStatus.UnknownShape, text);
        }

        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var block = string.Join(newline,
            StartMarker,
            "from agent.secret_sources.norvano import NorvaNoSource",
            "register_source(NorvaNoSource())",
            EndMarker) + newline;
        var separator = text.Length == 0 || text.EndsWith('\n') ? newline : newline + newline;
        return (PatchStatus.Patched, text + separator + block);
    }

    /// <summary>
    /// Removes the registration block (and the blank line Patch put before it). Returns false and
    /// the text unchanged when no complete block is present.
    /// </summary>
    public static (bool Removed, string Text) Unpatch(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var start = text.IndexOf(StartMarker, StringComparison.Ordinal);
        var end = start < 0 ? -1 : text.IndexOf(EndMarker, start, StringComparison.Ordinal);
        if (start < 0 || end < 0)
        {
            return (false, text);
        }

        end += EndMarker.Length;
        if (end < text.Length && text[end] == '\r') end++;
        if (end < text.Length && text[end] == '\n') end++;

        var before = text[..start];
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        if (before.EndsWith(newline + newline, StringComparison.Ordinal))
        {
            before = before[..^newline.Length];
        }

        return (true, before + text[end..]);
    }
}
