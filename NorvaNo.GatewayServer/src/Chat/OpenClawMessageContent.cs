/*
 * Pulls the text and the inline images out of one transcript message held as a JsonElement.
 * ExtractText joins the text blocks, or falls back to a top-level text field when there is no
 * content. ExtractImages yields one tuple per image block, decoding its base64 data and checking
 * the bytes with ImageContentSniffer. Both skip blocks of other types and treat missing or
 * mistyped fields as absent instead of throwing.
 */
using System.Text;
using System.Text.Json;
using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Reads an OpenClaw transcript message: <c>content</c> is a string or a list of blocks
/// (<c>{type:"text", text}</c>, <c>{type:"image", data|source.data, mimeType|source.media_type}</c>).
/// </summary>
public static class OpenClawMessageContent
{
    /// <summary>The message's text blocks joined; null when it has none.</summary>
    public static string? ExtractText(JsonElement message)
    {
        // With no content property, or when the message is not an object, the answer is a
        // top-level string text field, else null.
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("content", out var content))
        {
            return message.ValueKind == JsonValueKind.Object && message.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString();
        }

        if (content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Created only when needed, so a content array with no text blocks returns null rather
        // than an empty string.
        StringBuilder? builder = null;
        // Text blocks are appended with no separator: text blocks "a" and "b" on either side of an
        // image give "ab".
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind == JsonValueKind.Object
                && block.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "text"
                && block.TryGetProperty("text", out var blockText) && blockText.ValueKind == JsonValueKind.String)
            {
                (builder ??= new StringBuilder()).Append(blockText.GetString());
            }
        }

        return builder?.ToString();
    }

    /// <summary>
    /// The message's image blocks. An image whose bytes cannot be decoded, or that does not sniff
    /// as a supported image, comes back with a null Image.
    /// </summary>
    public static IEnumerable<(GeneratedImageAttachment? Image, string? MimeType)> ExtractImages(JsonElement message)
    {
        // The method is an iterator, so nothing runs until the result is enumerated, and the
        // JsonDocument behind message must still be undisposed at that point.
        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object
                || !block.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "image")
            {
                continue;
            }

            var source = block.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Object ? s : block;
            // Nested fields win: media_type, then mimeType from source, then the block's own
            // mimeType. With no source object, the first two lookups also read the block.
            var mimeType = ReadString(source, "media_type") ?? ReadString(source, "mimeType") ?? ReadString(block, "mimeType");
            byte[]? bytes = null;
            if (ReadString(source, "data") is { Length: > 0 } data)
            {
                try
                {
                    // Malformed base64 is swallowed, which leaves bytes null, so the block is
                    // reported with a null Image.
                    bytes = Convert.FromBase64String(data);
                }
                catch (FormatException)
                {
                }
            }

            if (bytes is null || !ImageContentSniffer.TryDetectImageContentType(bytes, out var detected))
            {
                yield return (null, mimeType);
                continue;
            }

            // ContentType is the sniffed type, not the declared mimeType, which is returned beside
            // it unchanged.
            yield return (new GeneratedImageAttachment
            {
                Data = bytes,
                ContentType = detected,
                FileName = ReadString(block, "fileName"),
            }, mimeType);
        }
    }

    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
