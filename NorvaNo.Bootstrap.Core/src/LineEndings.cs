/*
 * Detects a text's line terminator, splits the text into lines without terminators, and rejoins
 * lines with a chosen terminator, so a rewritten file keeps its line-ending style.
 */
namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Preserves file line endings when updating configuration values on Windows and Unix.
/// </summary>
internal static class LineEndings
{
    public const string Crlf = "\r\n";
    public const string Lf = "\n";

    public static string Detect(string rawText)
    {
        if (string.IsNullOrEmpty(rawText))
        {
            return System.Environment.NewLine;
        }

        // One CRLF anywhere is enough to pick CRLF: "a\nb\r\nc" gives Crlf.
        return rawText.Contains(Crlf, StringComparison.Ordinal) ? Crlf : Lf;
    }

    public static string DetectFromFile(string path)
    {
        if (!File.Exists(path))
        {
            return System.Environment.NewLine;
        }

        return Detect(File.ReadAllText(path));
    }

    /// <summary>
    /// Only '\n' ends a line; a '\r' just before it is dropped. "a\r\nb\n" gives ["a","b"], and
    /// "a\n\nb" gives ["a","","b"].
    /// </summary>
    public static List<string> SplitLines(string text)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return lines;
        }

        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n')
            {
                continue;
            }

            var end = i;
            if (end > start && text[end - 1] == '\r')
            {
                end--;
            }

            lines.Add(text.Substring(start, end - start));
            start = i + 1;
        }

        // Text after the last '\n' becomes the final line, so a trailing newline adds no empty
        // entry.
        if (start < text.Length)
        {
            lines.Add(text.Substring(start));
        }

        return lines;
    }

    /// <summary>
    /// The terminator goes only between lines, so a trailing newline in the source is not restored
    /// by this call.
    /// </summary>
    public static string Join(IEnumerable<string> lines, string terminator) =>
        string.Join(terminator, lines);
}
