/*
 * Produces random keys as unpadded base64url strings built from cryptographic random bytes. Agent
 * secrets use the same generator and format as admin keys.
 */
using System.Security.Cryptography;

namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Generates cryptographically random secrets for agent and admin keys.
/// </summary>
public static class SecretGenerator
{
    private const int DefaultKeyLengthBytes = 32;

    public static string GenerateAdminKey(int lengthBytes = DefaultKeyLengthBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lengthBytes, 16);

        var bytes = RandomNumberGenerator.GetBytes(lengthBytes);
        // 32 bytes encode to 44 base64 characters with one '=' trimmed, giving 43. The 16-byte
        // minimum gives 22.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    public static string GenerateAgentSecret(int lengthBytes = DefaultKeyLengthBytes) =>
        GenerateAdminKey(lengthBytes);
}
