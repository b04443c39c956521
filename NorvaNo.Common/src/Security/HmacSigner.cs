using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.Common.Security;

/// <summary>
/// HMAC-SHA256 signing and verification. Signature is hex-encoded.
/// </summary>
public static class HmacSigner
{
    /// <summary>
    /// Computes an HMAC-SHA256 signature of the UTF-8 encoded payload.
    /// </summary>
    public static string Sign(string payload, byte[] key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        ArgumentNullException.ThrowIfNull(key);

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        // The key is used as given; key length is not checked here.
        var mac = HMACSHA256.HashData(key, payloadBytes);
        return Convert.ToHexStringLower(mac);
    }

    /// <summary>
    /// Verifies a hex-encoded HMAC-SHA256 signature against the payload.
    /// Uses constant-time comparison on the computed signatures.
    /// </summary>
    public static bool Verify(string payload, byte[] key, string signature)
    {
        var computed = Sign(payload, key);
        // The computed value is lowercase hex, so an uppercase signature fails. FixedTimeEquals
        // returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(computed),
            Encoding.UTF8.GetBytes(signature));
    }
}
