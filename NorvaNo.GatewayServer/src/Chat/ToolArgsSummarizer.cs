using System.Text.Json;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>A one-line summary of a tool call's arguments for the chat's tool chip.</summary>
public static class ToolArgsSummarizer
{
    private const int MaxLength = 80;

    // The arguments that say most about a call, in the order they are preferred.
    private static readonly string[] s_preferred = ["command", "path", "file_path", "url", "query", "pattern"];

    /// <summary>
    /// The first preferred string argument, else the first string argument, else null;
    /// longer than 80 characters it is cut and ends in "…".
    /// </summary>
    public static string? Summarize(JsonElement? rawArgs)
    {
        if (rawArgs is not { ValueKind: JsonValueKind.Object } args)
        {
            return null;
        }

        string? value = null;
        foreach (var name in s_preferred)
        {
            if (args.TryGetProperty(name, out var preferred) && preferred.ValueKind == JsonValueKind.String)
            {
                value = preferred.GetString();
                break;
            }
        }

        value ??= args.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
            .Select(p => p.Value.GetString()).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.ReplaceLineEndings(" ").Trim();
        return value.Length > MaxLength ? value[..MaxLength] + "…" : value;
    }
}
