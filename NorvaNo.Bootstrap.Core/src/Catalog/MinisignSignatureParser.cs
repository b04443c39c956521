using System;
using System.Linq;

namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Parses a minisign <c>.minisig</c> file into its component parts —
    /// algorithm tag, key id, signature, trusted comment, global signature —
    /// without performing any cryptographic verification.
    /// </summary>
    public static class MinisignSignatureParser
    {
        /// <summary>Byte length of the key identifier.</summary>
        private const int KeyIdBytes = 8;

        /// <summary>Byte length of an Ed25519 signature.</summary>
        private const int Ed25519SignatureBytes = 64;

        /// <summary>Byte length of the algorithm prefix ("Ed" or "ED").</summary>
        private const int AlgPrefixBytes = 2;

        /// <summary>Total decoded signature length: 2 (alg) + 8 (keyId) + 64 (sig) = 74 bytes.</summary>
        private const int SignatureTotalBytes = AlgPrefixBytes + KeyIdBytes + Ed25519SignatureBytes;

        private const string TrustedCommentPrefix = "trusted comment: ";

        /// <summary>
        /// Parses a minisign signature. Accepts both hashed (<c>ED</c>) and
        /// legacy non-hashed (<c>Ed</c>) signatures at parse time — the
        /// <see cref="MinisignSignature.IsHashed"/> flag is what the verifier
        /// uses to decide whether to accept the signature.
        /// </summary>
        /// <exception cref="FormatException">
        /// The file is empty, missing one of the four expected lines, contains
        /// a malformed base64 payload, an unknown algorithm tag, or a
        /// <c>trusted comment:</c> line that doesn't match the contract.
        /// </exception>
        public static MinisignSignature Parse(string minisigContents)
        {
            if (string.IsNullOrWhiteSpace(minisigContents))
            {
                throw new FormatException("Minisign signature file is empty.");
            }

            // Split on newlines, drop trailing CR / empty lines that might
            // come from Windows line endings or a final-newline at EOF.
            string[] lines = minisigContents
                .Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => l.Length > 0)
                .ToArray();

            // More than four lines is accepted; anything after index 3 is never read.
            if (lines.Length < 4)
            {
                throw new FormatException(
                    $"Minisign signature file is truncated: expected 4 lines, got {lines.Length}.");
            }

            // Line 2 (index 1): base64 signature payload — algorithm + keyId + signature.
            // Line 1 (index 0): the "untrusted comment:" header — ignored on verify.
            byte[] sigPayload;
            try
            {
                sigPayload = Convert.FromBase64String(lines[1]);
            }
            catch (FormatException ex)
            {
                throw new FormatException("Minisign signature payload (line 2) is not valid base64.", ex);
            }

            // Payload must be exactly 2 + 8 + 64 = 74 bytes so the fixed offsets below land on the
            // key id and signature.
            if (sigPayload.Length != SignatureTotalBytes)
            {
                throw new FormatException(
                    $"Minisign signature payload has {sigPayload.Length} bytes; expected {SignatureTotalBytes}.");
            }

            // "Ed" = unhashed Ed25519; "ED" = hashed (Blake2b-512 prehash before signing).
            ReadOnlySpan<byte> alg = sigPayload.AsSpan(0, AlgPrefixBytes);
            bool isHashed;
            // Case matters: "ED" marks hashed and "Ed" unhashed; any other tag, including "ed" or
            // "eD", is rejected here rather than passed on with a guessed flag.
            if (alg[0] == (byte)'E' && alg[1] == (byte)'D')
            {
                isHashed = true;
            }
            else if (alg[0] == (byte)'E' && alg[1] == (byte)'d')
            {
                // Unhashed signatures still parse successfully; rejecting them is left to
                // MinisignVerifier, which checks IsHashed.
                isHashed = false;
            }
            else
            {
                throw new FormatException(
                    $"Minisign signature declares unknown algorithm '{(char)alg[0]}{(char)alg[1]}'.");
            }

            byte[] keyId = sigPayload.AsSpan(AlgPrefixBytes, KeyIdBytes).ToArray();
            byte[] signature = sigPayload.AsSpan(
                AlgPrefixBytes + KeyIdBytes,
                Ed25519SignatureBytes).ToArray();

            // Line 3 (index 2): "trusted comment: <payload>".
            if (!lines[2].StartsWith(TrustedCommentPrefix, StringComparison.Ordinal))
            {
                throw new FormatException("Minisign signature is missing the 'trusted comment: ' line.");
            }
            // Only the exact prefix "trusted comment: " with one trailing space is stripped; the
            // rest is kept verbatim, including any trailing spaces.
            string trustedComment = lines[2][TrustedCommentPrefix.Length..];

            // Line 4 (index 3): base64 global signature.
            byte[] globalSignature;
            try
            {
                globalSignature = Convert.FromBase64String(lines[3]);
            }
            catch (FormatException ex)
            {
                throw new FormatException("Minisign global signature payload (line 4) is not valid base64.", ex);
            }

            // Only the length of the global signature is checked here; this parser never verifies
            // it against the trusted comment.
            if (globalSignature.Length != Ed25519SignatureBytes)
            {
                throw new FormatException(
                    $"Minisign global signature has {globalSignature.Length} bytes; expected {Ed25519SignatureBytes}.");
            }

            // Key id and signature are fresh copies of the decoded payload, not views into it.
            return new MinisignSignature(keyId, signature, trustedComment, globalSignature, isHashed);
        }
    }
}
