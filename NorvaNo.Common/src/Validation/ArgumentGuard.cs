/*
 * Rejects malformed tool requests by throwing ArgumentException. ValidateToolRequest checks the
 * request, its correlation ID and its argument map, then the tool/action pairing, while the other
 * helpers pull a required path or url argument or bound the correlation ID's length.
 */
using NorvaNo.Contracts.Tools;

namespace NorvaNo.Common.Validation;

/// <summary>
/// Guards against invalid tool request structures.
/// </summary>
public static class ArgumentGuard
{
    public static void ValidateToolRequest(ToolRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CorrelationId);

        // A null map and an empty map both throw, but a map that passes may still lack the key
        // that RequirePathArgument or RequireUrlArgument needs.
        if (request.Arguments is null || request.Arguments.Count == 0)
        {
            throw new ArgumentException("Tool request must include at least one argument.");
        }

        ValidateToolActionCombination(request.Tool, request.Action);
    }

    public static void ValidateToolActionCombination(ToolCategory tool, ToolAction action)
    {
        // Any category without its own arm falls to the default and fails; for example, Filesystem
        // with HttpFetch gives false and throws below.
        var valid = tool switch
        {
            ToolCategory.Filesystem => action is ToolAction.Inspect or ToolAction.ReadText or ToolAction.Preview,
            ToolCategory.Screenshot => action is ToolAction.Display,
            ToolCategory.Network => action is ToolAction.HttpFetch,
            _ => false
        };

        if (!valid)
        {
            throw new ArgumentException($"Tool action '{tool}.{action}' is not a valid MVP combination.");
        }
    }

    public static string RequirePathArgument(IReadOnlyDictionary<string, string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // A missing key and an empty or whitespace value both throw, and whether "path" matches
        // other casings depends on the comparer of the caller's dictionary.
        if (!arguments.TryGetValue("path", out var path) || string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Filesystem tool requests must include a 'path' argument.");
        }

        return path;
    }

    public static string RequireUrlArgument(IReadOnlyDictionary<string, string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        if (!arguments.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("Network tool requests must include a 'url' argument.");
        }

        return url;
    }

    public static void ValidateCorrelationId(string correlationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId, nameof(correlationId));
        // A 128-character ID passes and 129 throws.
        if (correlationId.Length > 128)
        {
            throw new ArgumentException("Correlation ID exceeds maximum length of 128 characters.");
        }
    }
}
