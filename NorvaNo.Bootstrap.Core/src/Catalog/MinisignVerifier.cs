using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Verifies a hashed (<c>ED</c>) minisign signature over arbitrary data
    /// using an Ed25519 public key.
    /// </summary>
    public static class MinisignVerifier
    {
        /// <summary>
        /// Matches the 512-bit digest size requested from Blake2bDigest below; the two must change
        /// together.
        /// </summary>
        private const int Blake2bOutputBytes = 64;

        /// <summary>
        /// Blake2b-512 the data, then Ed25519-verify <paramref name="signature"/>
        /// over the digest with <paramref name="publicKey"/>.
        /// </summary>
        /// <exception cref="MinisignVerificationException">
        /// The signature does not match the data under the supplied key, the key
        /// ids differ, or the signature is an unhashed (<c>Ed</c>) variant.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The supplied public-key bytes are not a valid Ed25519 public key.
        /// </exception>
        public static void Verify(ReadOnlySpan<byte> data, MinisignSignature signature, MinisignPublicKey publicKey)
        {
            ArgumentNullException.ThrowIfNull(signature);
            ArgumentNullException.ThrowIfNull(publicKey);

            // Checked before any hashing so an "Ed" signature fails with a clear message instead
            // of a generic mismatch.
            if (!signature.IsHashed)
            {
                throw new MinisignVerificationException(
                    "Legacy non-hashed minisign signatures are not supported. "
                    + "Use `minisign -Sm` (the modern default) which emits hashed signatures over a Blake2b-512 prehash.");
            }

            // A key id mismatch is reported separately from a bad signature; both arrays are 8
            // bytes when produced by the two parsers.
            if (!CryptographicOperations.FixedTimeEquals(signature.KeyId, publicKey.KeyId))
            {
                throw new MinisignVerificationException(
                    "Minisign key id mismatch: signature was produced by a different keypair than the one we trust. "
                    + "The catalog must be re-signed with the embedded trust-root key.");
            }

            // Hashed signatures cover the Blake2b-512 digest of the data (64 bytes).
            byte[] dataBytes = data.ToArray();
            // Ed25519 signs the 64-byte Blake2b-512 digest, not the raw data, so the full payload
            // is hashed first and only the prehash reaches the signer.
            var digest = new Blake2bDigest(512);
            digest.BlockUpdate(dataBytes, 0, dataBytes.Length);
            byte[] prehash = new byte[Blake2bOutputBytes];
            digest.DoFinal(prehash, 0);

            var verifier = new Ed25519Signer();
            // The constructor reads 32 bytes from offset 0; the parser guarantees PublicKey has
            // exactly that length.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey.PublicKey, 0));
            verifier.BlockUpdate(prehash, 0, prehash.Length);

            // Only the 64-byte signature from line 2 is checked; the trusted comment and global
            // signature take no part in this result.
            if (!verifier.VerifySignature(signature.Signature))
            {
                throw new MinisignVerificationException(
                    "Minisign Ed25519 signature verification failed: the catalog tarball does not match its signature under the trusted public key.");
            }
        }
    }

    /// <summary>
    /// Raised by <see cref="MinisignVerifier.Verify"/> when the signature does
    /// not match the payload under the supplied public key.
    /// </summary>
    public sealed class MinisignVerificationException : Exception
    {
        public MinisignVerificationException(string message) : base(message) { }
        public MinisignVerificationException(string message, Exception inner) : base(message, inner) { }
    }
}
