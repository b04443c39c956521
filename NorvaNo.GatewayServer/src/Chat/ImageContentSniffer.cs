/*
 * Recognises PNG, JPEG, GIF and WebP images from their leading bytes, and maps a detected content
 * type to a file extension.
 */
namespace NorvaNo.GatewayServer.Chat;

internal static class ImageContentSniffer
{
    /// <summary>
    /// Signatures are tested in a fixed order and the first match wins. Each test checks the length
    /// first, so short input is never read past its end. Input that matches nothing returns false
    /// and leaves contentType empty.
    /// </summary>
    public static bool TryDetectImageContentType(ReadOnlySpan<byte> bytes, out string contentType)
    {
        contentType = "";
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
        {
            contentType = "image/png";
            return true;
        }

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            contentType = "image/jpeg";
            return true;
        }

        if (bytes.Length >= 6 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' && (bytes[4] == '7' || bytes[4] == '9') && bytes[5] == 'a')
        {
            contentType = "image/gif";
            return true;
        }

        // Only bytes 0–3 and 8–11 are compared; bytes 4–7 are never inspected.
        if (bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
            && bytes[8] == 'W' && bytes[9] == 'E' && bytes[10] == 'B' && bytes[11] == 'P')
        {
            contentType = "image/webp";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any content type not listed here falls back to ".png".
    /// </summary>
    public static string ExtensionFor(string contentType) => contentType switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        _ => ".png"
    };
}
