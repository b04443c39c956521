using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.Common.Security;

/// <summary>
/// SHA-256 hash chaining for integrity evidence. Computes the chain hash
/// by concatenating the previous hash with the canonical JSON of the current step.
/// </summary>
public static class HashChain
{
    /// <summary>
    /// Computes the chain hash: SHA-256(previousHash + canonicalJson).
    /// If previousHash is null or empty, only the canonical JSON is hashed.
    /// </summary>
    public static string ComputeHash(string canonicalJson, string? previousHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalJson);

        // Null and empty previousHash give the same result, which marks the start of a chain.
        var input = (previousHash ?? string.Empty) + canonicalJson;
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = SHA256.HashData(inputBytes);
        // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
        return Convert.ToHexStringLower(hashBytes);
    }

    /// <summary>
    /// Verifies that the provided hash matches the computed chain hash.
    /// </summary>
    public static bool Verify(string canonicalJson, string? previousHash, string expectedHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedHash);
        var computed = ComputeHash(canonicalJson, previousHash);
        // The comparison is ordinal, so an uppercase expectedHash never matches.
        return string.Equals(computed, expectedHash, StringComparison.Ordinal);
    }
}
