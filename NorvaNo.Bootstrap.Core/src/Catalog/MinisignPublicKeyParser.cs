using System;
using System.Linq;
using System.Security.Cryptography;

namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Extracts the raw Ed25519 public key + key identifier from a minisign
    /// public-key file. Accepts keys carrying the <c>Ed</c> algorithm tag only.
    /// </summary>
    public static class MinisignPublicKeyParser
    {
        /// <summary>Byte length of the key identifier (also matched against the signature's key-id at verify time).</summary>
        private const int KeyIdBytes = 8;

        /// <summary>Byte length of the raw Ed25519 public key.</summary>
        private const int Ed25519PublicKeyBytes = 32;

        /// <summary>Byte length of the algorithm prefix ("Ed").</summary>
        private const int AlgPrefixBytes = 2;

        /// <summary>
        /// Total decoded length: 2 (alg) + 8 (key-id) + 32 (pk) = 42 bytes.
        /// </summary>
        private const int TotalBytes = AlgPrefixBytes + KeyIdBytes + Ed25519PublicKeyBytes;

        // The key file always carries the "Ed" algorithm tag.
        private static readonly byte[] s_ed25519Prefix = "Ed"u8.ToArray();

        /// <summary>
        /// Parses a minisign public-key file. The first non-comment line must
        /// contain the base64 payload. Lines starting with <c>untrusted comment:</c>
        /// are skipped.
        /// </summary>
        /// <exception cref="FormatException">
        /// Payload could not be parsed: missing base64 line, wrong length,
        /// wrong algorithm tag, etc.
        /// </exception>
        public static MinisignPublicKey Parse(string minisignPublicKey)
        {
            if (string.IsNullOrWhiteSpace(minisignPublicKey))
            {
                throw new FormatException("Minisign public key is empty.");
            }

            // Only the first non-blank, non-comment line is used; any later lines are ignored even
            // if they hold another key.
            string? base64Line = ExtractBase64Line(minisignPublicKey)
                ?? throw new FormatException("Minisign public key does not contain a base64 payload line.");

            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(base64Line);
            }
            catch (FormatException ex)
            {
                // Rethrown as FormatException so callers see one exception type for every
                // malformed key, with the base64 error kept as inner.
                throw new FormatException("Minisign public key base64 payload is malformed.", ex);
            }

            // Exact length check before slicing: a 41- or 43-byte payload is rejected here rather
            // than yielding a shifted key id or public key.
            if (decoded.Length != TotalBytes)
            {
                throw new FormatException(
                    $"Minisign public key payload has {decoded.Length} bytes; expected {TotalBytes}.");
            }

            // Order: "Ed" || keyId(8) || publicKey(32).
            if (!CryptographicOperations.FixedTimeEquals(decoded.AsSpan(0, AlgPrefixBytes), s_ed25519Prefix))
            {
                throw new FormatException("Minisign public key does not declare Ed25519 ('Ed') as its algorithm.");
            }

            // Copies out of the decoded buffer, e.g. bytes 2..9 for the key id and 10..41 for the
            // public key, so the record owns independent arrays.
            byte[] keyId = decoded.AsSpan(AlgPrefixBytes, KeyIdBytes).ToArray();
            byte[] publicKey = decoded.AsSpan(AlgPrefixBytes + KeyIdBytes, Ed25519PublicKeyBytes).ToArray();
            return new MinisignPublicKey(keyId, publicKey);
        }

        /// <summary>
        /// Returns the base64 payload from a minisign file: the first non-empty,
        /// non-comment line.
        /// </summary>
        private static string? ExtractBase64Line(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                // Trim already strips '\r'; TrimEnd('\r') only matters if Trim is ever narrowed to
                // spaces.
                string line = raw.Trim().TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                // Comment lines start with "untrusted comment:"; the actual key
                // is the base64 line that follows.
                if (line.StartsWith("untrusted comment:", StringComparison.Ordinal))
                {
                    continue;
                }
                return line;
            }
            return null;
        }
    }
}
