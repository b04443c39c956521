using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

/// <summary>HMAC-SHA256 tags over channel transcripts, envelopes and receipts.</summary>
public static class ChannelAuthenticator
{
    public static byte[] CreateTag(OwnedSecretKey key, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(key);
        return HMACSHA256.HashData(key.GetSpan(), data);
    }

    /// <summary>Compares in fixed time; a tag of any length other than 32 bytes fails.</summary>
    public static bool VerifyTag(OwnedSecretKey key, ReadOnlySpan<byte> data, ReadOnlySpan<byte> tag)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (tag.Length != ExecutorChannelConstants.MacSize) return false;
        Span<byte> expected = stackalloc byte[ExecutorChannelConstants.MacSize];
        try
        {
            HMACSHA256.HashData(key.GetSpan(), data, expected);
            return CryptographicOperations.FixedTimeEquals(expected, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
        }
    }
}
