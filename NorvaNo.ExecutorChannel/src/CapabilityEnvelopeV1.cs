/*
 * Turns capability claims into a fixed big-endian byte layout followed by an HMAC-SHA256 tag, and
 * turns such envelopes back into claims. Issuing encodes the claims, computes the tag with the
 * owned key and appends it; the Base64Url methods wrap the binary ones. Verification runs a
 * structural check against the expected epoch, checks the tag over the signed prefix, decodes the
 * fields with CapabilityReader, then re-encodes the decoded claims and requires byte equality.
 * Intermediate byte arrays on these paths are wiped with CryptographicOperations.ZeroMemory once
 * used.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Exact binary encoder/verifier for rule-model IPC capabilities. Verification
/// compares canonical inner bytes and the HMAC tag, then re-encodes the claims
/// to reject any compatible but non-canonical field encoding before returning
/// a verdict.
/// </summary>
public static partial class CapabilityEnvelopeV1
{
    /// <summary>
    /// Throwing on invalid data makes an unpaired surrogate on encode or a malformed sequence on
    /// decode fail instead of being replaced; no BOM is emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Leading 32-bit marker at the start of every encoding, covered by the tag like all other
    /// claim bytes.
    /// </summary>
    private const uint Magic = 0x4C5A4345;

    public static byte[] IssueBinary(CapabilityClaimsV1 claims, OwnedSecretKey key)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(key);
        if (!CapabilityTimeValidator.HasValidLifetime(claims))
        {
            throw new ArgumentException(
                "Capability lifetime must be positive and no greater than 60 seconds.",
                nameof(claims));
        }

        var signedClaims = EncodeClaims(claims);
        // The envelope is the signed claims followed directly by the fixed-size tag; checked
        // guards the length sum against overflow.
        var envelope = new byte[checked(signedClaims.Length + CapabilityEnvelopeConstants.TagSize)];
        Span<byte> tag = stackalloc byte[CapabilityEnvelopeConstants.TagSize];
        try
        {
            // The tag covers only the encoded claims.
            HMACSHA256.HashData(key.GetSpan(), signedClaims, tag);
            signedClaims.CopyTo(envelope, 0);
            tag.CopyTo(envelope.AsSpan(signedClaims.Length));
            return envelope;
        }
        catch
        {
            // A partly filled envelope is wiped before the exception propagates.
            CryptographicOperations.ZeroMemory(envelope);
            throw;
        }
        finally
        {
            // Runs on success and failure alike; the envelope already holds copies, so the claims
            // buffer and stack tag can be cleared.
            CryptographicOperations.ZeroMemory(signedClaims);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    public static string IssueBase64Url(CapabilityClaimsV1 claims, OwnedSecretKey key)
    {
        var envelope = IssueBinary(claims, key);
        try
        {
            return Base64Url.Encode(envelope);
        }
        finally
        {
            // The binary envelope is wiped once its text form exists; the caller only receives the
            // string.
            CryptographicOperations.ZeroMemory(envelope);
        }
    }

    public static CapabilityEnvelopeVerificationStatus VerifyBase64Url(
        string? encodedEnvelope,
        OwnedSecretKey key,
        ReadOnlySpan<byte> expectedEpoch,
        out CapabilityClaimsV1? claims)
    {
        ArgumentNullException.ThrowIfNull(key);
        claims = null;
        // Decoding is bounded at 65,536 bytes, and malformed text yields InvalidEncoding before
        // any key work.
        if (!Base64Url.TryDecode(encodedEnvelope, maximumDecodedLength: 65_536, out var envelope))
        {
            return CapabilityEnvelopeVerificationStatus.InvalidEncoding;
        }

        try
        {
            return VerifyBinary(envelope, key, expectedEpoch, out claims);
        }
        finally
        {
            // Cleared whatever VerifyBinary returns or throws.
            CryptographicOperations.ZeroMemory(envelope);
        }
    }

    public static CapabilityEnvelopeVerificationStatus VerifyBinary(
        ReadOnlySpan<byte> envelope,
        OwnedSecretKey key,
        ReadOnlySpan<byte> expectedEpoch,
        out CapabilityClaimsV1? claims)
    {
        ArgumentNullException.ThrowIfNull(key);
        // claims stays null on every return other than Verified.
        claims = null;
        // The structural check runs before any HMAC work and reports where the signed prefix ends;
        // any other status is returned unchanged.
        var structural = ValidateStructure(envelope, expectedEpoch, out var signedLength);
        if (structural != CapabilityEnvelopeVerificationStatus.Verified)
        {
            return structural;
        }

        var signedClaims = envelope[..signedLength];
        var tag = envelope.Slice(signedLength, CapabilityEnvelopeConstants.TagSize);
        // The tag is checked before decoding, so field parsing only runs on bytes whose tag
        // matched under this key.
        if (!ChannelAuthenticator.VerifyTag(key, signedClaims, tag))
        {
            return CapabilityEnvelopeVerificationStatus.InvalidProof;
        }

        CapabilityClaimsV1 decoded;
        try
        {
            // DecodeClaims throws InvalidDataException for truncation, bad text lengths, unknown
            // restriction kinds or trailing bytes, and the strict decoder's invalid-byte exception
            // derives from ArgumentException; all become InvalidClaims.
            decoded = DecodeClaims(signedClaims);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or OverflowException)
        {
            return CapabilityEnvelopeVerificationStatus.InvalidClaims;
        }

        byte[] canonical;
        try
        {
            // Re-encoding applies the writer's bounds to the decoded values: checked casts, text
            // limits and the total size cap.
            canonical = EncodeClaims(decoded);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            return CapabilityEnvelopeVerificationStatus.InvalidClaims;
        }
        try
        {
            // Exact equality rejects encodings that decode to the same claims but differ on the
            // wire. Example: a target-exists byte of 2 decodes as false, re-encodes as 0, and the
            // mismatch returns NonCanonical.
            if (canonical.Length != signedClaims.Length ||
                !CryptographicOperations.FixedTimeEquals(canonical, signedClaims))
            {
                return CapabilityEnvelopeVerificationStatus.NonCanonical;
            }
        }
        finally
        {
            // The canonical copy is wiped whether or not it matched.
            CryptographicOperations.ZeroMemory(canonical);
        }

        claims = decoded;
        return CapabilityEnvelopeVerificationStatus.Verified;
    }

    /// <summary>
    /// Fields are written in fixed order: integers big-endian, text as a 16-bit byte length plus
    /// strict UTF-8, hashes raw with no prefix. DecodeClaims reads the same order, so the two must
    /// change together.
    /// </summary>
    private static byte[] EncodeClaims(CapabilityClaimsV1 claims)
    {
        var writer = new ArrayBufferWriter<byte>();
        try
        {
            WriteUInt32(writer, Magic);
            WriteUInt16(writer, claims.Version);
            WriteByte(writer, (byte)claims.Algorithm);
            // Constant header byte; DecodeClaims skips it and the canonical comparison enforces
            // it.
            WriteByte(writer, 1);
            WriteByte(writer, (byte)claims.Issuer);
            WriteByte(writer, (byte)claims.Audience);
            WriteByte(writer, claims.OneShot ? (byte)1 : (byte)0);
            WriteByte(writer, (byte)claims.AuthorizationBasis);
            WriteByte(writer, (byte)claims.Tool);
            WriteByte(writer, (byte)claims.Action);
            // checked makes a score outside 0 to 255 throw OverflowException instead of wrapping.
            WriteByte(writer, checked((byte)claims.HostTrustScore));
            WriteInt64(writer, claims.IssuedAtUnixMilliseconds);
            WriteInt64(writer, claims.ExpiresAtUnixMilliseconds);
            // Raw fields carry no length prefix; the decoder finds their boundaries from the fixed
            // size constants alone.
            WriteRaw(writer, claims.Epoch);
            WriteRaw(writer, claims.CapabilityId);
            WriteRaw(writer, claims.CanonicalActionHash);
            WriteUtf8(writer, claims.CorrelationId, CapabilityEnvelopeConstants.MaximumCorrelationBytes, allowEmpty: false);
            // The count prefix is 16 bits, so more than 65,535 authorities throws
            // OverflowException.
            WriteUInt16(writer, checked((ushort)claims.PathAuthorities.Count));
            foreach (var authority in claims.PathAuthorities)
            {
                // Each path authority is six fixed bytes (purpose, two-byte format version,
                // intent, exists flag, kind) then six length-prefixed strings, of which only the
                // locator must be non-empty.
                WriteByte(writer, (byte)authority.Purpose);
                WriteUInt16(writer, authority.FormatVersion);
                WriteByte(writer, (byte)authority.Intent);
                WriteByte(writer, authority.TargetExists ? (byte)1 : (byte)0);
                WriteByte(writer, (byte)authority.TargetKind);
                WriteUtf8(writer, authority.Locator, CapabilityEnvelopeConstants.MaximumPathLocatorBytes, allowEmpty: false);
                WriteUtf8(writer, authority.ResolvedPath, CapabilityEnvelopeConstants.MaximumResolvedPathBytes, allowEmpty: true);
                WriteUtf8(writer, authority.ResolvedRoot, CapabilityEnvelopeConstants.MaximumResolvedPathBytes, allowEmpty: true);
                WriteUtf8(writer, authority.NearestExistingAncestor, CapabilityEnvelopeConstants.MaximumResolvedPathBytes, allowEmpty: true);
                WriteUtf8(writer, authority.NearestExistingAncestorFingerprint, CapabilityEnvelopeConstants.MaximumFingerprintBytes, allowEmpty: true);
                WriteUtf8(writer, authority.Fingerprint, CapabilityEnvelopeConstants.MaximumFingerprintBytes, allowEmpty: true);
            }

            WriteUInt16(writer, checked((ushort)claims.DomainAuthorities.Count));
            foreach (var authority in claims.DomainAuthorities)
            {
                WriteUtf8(writer, authority.Host, CapabilityEnvelopeConstants.MaximumDomainBytes, allowEmpty: false);
            }

            // The kind byte selects the tail, but the switch uses the runtime type, so Kind and
            // type must agree for the decoder to rebuild the same restriction.
            WriteByte(writer, (byte)claims.Restriction.Kind);
            switch (claims.Restriction)
            {
                case FilesystemCapabilityRestrictionV1 filesystem:
                    WriteByte(writer, (byte)filesystem.OperationIntent);
                    break;
                case NetworkCapabilityRestrictionV1 network:
                    WriteByte(writer, (byte)network.Method);
                    WriteByte(writer, (byte)network.RedirectPolicy);
                    WriteByte(writer, checked((byte)network.MaximumRedirects));
                    break;
                // Process tail: profile byte, 16-bit argv count, raw binary hash and argv digest,
                // then timeout and output cap as signed 32-bit values.
                case ProcessCapabilityRestrictionV1 process:
                    WriteByte(writer, (byte)process.EnvironmentProfile);
                    WriteUInt16(writer, checked((ushort)process.ArgvCount));
                    WriteRaw(writer, process.BinarySha256);
                    WriteRaw(writer, process.ArgvDigest);
                    WriteInt32(writer, process.TimeoutMilliseconds);
                    WriteInt32(writer, process.MaximumOutputBytes);
                    break;
                default:
                    throw new ArgumentException(
                        "Unsupported capability restriction.",
                        nameof(claims));
            }

            // 65,504 plus a 32-byte HMAC-SHA256 tag is 65,536, the decode bound in
            // VerifyBase64Url.
            if (writer.WrittenCount > 65504)
            {
                throw new ArgumentException(
                    "The capability envelope exceeds its total byte limit.",
                    nameof(claims));
            }

            return writer.WrittenSpan.ToArray();
        }
        finally
        {
            // Clear resets the writer and zeroes its written region on both the return and throw
            // paths.
            writer.Clear();
        }
    }

    /// <summary>
    /// Reads fields in EncodeClaims order from the authenticated prefix. Version, algorithm, the
    /// constant byte, issuer, audience and the one-shot flag are read only to advance, leaving them
    /// to the canonical comparison.
    /// </summary>
    private static CapabilityClaimsV1 DecodeClaims(ReadOnlySpan<byte> signedClaims)
    {
        var reader = new CapabilityReader(signedClaims);
        _ = reader.ReadUInt32();
        _ = reader.ReadUInt16();
        _ = reader.ReadByte();
        _ = reader.ReadByte();
        _ = reader.ReadByte(); // Issuer
        _ = reader.ReadByte(); // Audience
        _ = reader.ReadByte(); // One-shot
        var basis = (CapabilityAuthorizationBasis)reader.ReadByte();
        var tool = (CapabilityToolCategory)reader.ReadByte();
        var action = (CapabilityToolAction)reader.ReadByte();
        var hostTrustScore = reader.ReadByte();
        var issuedAt = reader.ReadInt64();
        var expiresAt = reader.ReadInt64();
        var epoch = reader.ReadExact(CapabilityEnvelopeConstants.EpochSize);
        var capabilityId = reader.ReadExact(CapabilityEnvelopeConstants.CapabilityIdSize);
        var actionHash = reader.ReadExact(CapabilityEnvelopeConstants.CanonicalActionHashSize);
        var correlationId = reader.ReadUtf8String(
            CapabilityEnvelopeConstants.MaximumCorrelationBytes,
            allowEmpty: false);
        var pathCount = reader.ReadUInt16();
        // Capacity comes from a 16-bit count; a count beyond the remaining data fails at the first
        // short read.
        var paths = new List<CapabilityPathAuthorityV1>(pathCount);
        for (var index = 0; index < pathCount; index++)
        {
            var purpose = (CapabilityPathPurpose)reader.ReadByte();
            var formatVersion = reader.ReadUInt16();
            var intent = (CapabilityPathIntent)reader.ReadByte();
            // Any byte other than 1 reads as false.
            var targetExists = reader.ReadByte() == 1;
            var targetKind = (CapabilityPathEntryKind)reader.ReadByte();
            var locator = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumPathLocatorBytes,
                allowEmpty: false);
            var resolvedPath = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
                allowEmpty: true);
            var resolvedRoot = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
                allowEmpty: true);
            var nearestAncestor = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumResolvedPathBytes,
                allowEmpty: true);
            var nearestAncestorFingerprint = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumFingerprintBytes,
                allowEmpty: true);
            var fingerprint = reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumFingerprintBytes,
                allowEmpty: true);
            paths.Add(CapabilityPathAuthorityV1.CreateDecoded(
                formatVersion,
                purpose,
                intent,
                targetExists,
                targetKind,
                locator,
                resolvedPath,
                resolvedRoot,
                nearestAncestor,
                nearestAncestorFingerprint,
                fingerprint));
        }

        var domainCount = reader.ReadUInt16();
        var domains = new List<CapabilityDomainAuthorityV1>(domainCount);
        for (var index = 0; index < domainCount; index++)
        {
            domains.Add(new CapabilityDomainAuthorityV1(reader.ReadUtf8String(
                CapabilityEnvelopeConstants.MaximumDomainBytes,
                allowEmpty: false)));
        }

        var restrictionKind = (CapabilityRestrictionKind)reader.ReadByte();
        // Constructor arguments are evaluated left to right, so each tail is consumed in the order
        // EncodeClaims wrote it; unknown kinds throw.
        CapabilityToolRestrictionV1 restriction = restrictionKind switch
        {
            CapabilityRestrictionKind.Filesystem =>
                new FilesystemCapabilityRestrictionV1((CapabilityPathIntent)reader.ReadByte()),
            CapabilityRestrictionKind.Network => new NetworkCapabilityRestrictionV1(
                (CapabilityHttpMethod)reader.ReadByte(),
                (CapabilityRedirectPolicy)reader.ReadByte(),
                reader.ReadByte()),
            CapabilityRestrictionKind.Process => new ProcessCapabilityRestrictionV1(
                (CapabilityProcessEnvironmentProfile)reader.ReadByte(),
                reader.ReadUInt16(),
                reader.ReadExact(CapabilityEnvelopeConstants.BinaryHashSize),
                reader.ReadExact(CapabilityEnvelopeConstants.ArgvDigestSize),
                reader.ReadInt32(),
                reader.ReadInt32()),
            _ => throw new InvalidDataException("Invalid capability restriction.")
        };
        // Bytes left after the restriction are not described by the claims and are rejected.
        if (!reader.IsAtEnd)
        {
            throw new InvalidDataException("Trailing capability claims data.");
        }

        return new CapabilityClaimsV1(
            epoch,
            capabilityId,
            correlationId,
            issuedAt,
            expiresAt,
            tool,
            action,
            actionHash,
            basis,
            hostTrustScore,
            paths,
            domains,
            restriction);
    }

    /// <summary>
    /// Accepts 1 to MaximumCorrelationBytes bytes drawn from ASCII letters, digits and the
    /// characters colon, underscore, hyphen and dot; for example, "req-1.a" passes while "req 1"
    /// fails on the space.
    /// </summary>
    private static bool IsCanonicalCorrelationId(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length is 0 or > CapabilityEnvelopeConstants.MaximumCorrelationBytes)
        {
            return false;
        }

        foreach (var unit in encoded)
        {
            var safe = unit is >= (byte)'0' and <= (byte)'9'
                or >= (byte)'A' and <= (byte)'Z'
                or >= (byte)'a' and <= (byte)'z'
                or (byte)':' or (byte)'_' or (byte)'-' or (byte)'.';
            if (!safe)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Bounds apply to encoded bytes, not characters, and are also capped at ushort.MaxValue to fit
    /// the two-byte prefix; an unpaired surrogate throws an ArgumentException subtype.
    /// </summary>
    private static void WriteUtf8(
        IBufferWriter<byte> writer,
        string value,
        int maximumBytes,
        bool allowEmpty)
    {
        var encoded = StrictUtf8.GetBytes(value);
        try
        {
            if ((!allowEmpty && encoded.Length == 0) ||
                encoded.Length > maximumBytes ||
                encoded.Length > ushort.MaxValue)
            {
                throw new ArgumentException(
                    "Capability text field violates its byte bound.",
                    nameof(value));
            }

            WriteUInt16(writer, checked((ushort)encoded.Length));
            WriteRaw(writer, encoded);
        }
        finally
        {
            // The temporary encoding is wiped after being copied into the writer.
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Each helper requests just enough span, writes it and advances; the numeric ones use
    /// big-endian order to match CapabilityReader.
    /// </summary>
    private static void WriteByte(IBufferWriter<byte> writer, byte value)
    {
        var span = writer.GetSpan(1);
        span[0] = value;
        writer.Advance(1);
    }

    private static void WriteUInt16(IBufferWriter<byte> writer, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(writer.GetSpan(2), value);
        writer.Advance(2);
    }

    private static void WriteUInt32(IBufferWriter<byte> writer, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(writer.GetSpan(4), value);
        writer.Advance(4);
    }

    private static void WriteInt32(IBufferWriter<byte> writer, int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(writer.GetSpan(4), value);
        writer.Advance(4);
    }

    private static void WriteInt64(IBufferWriter<byte> writer, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(writer.GetSpan(8), value);
        writer.Advance(8);
    }

    /// <summary>
    /// Copies the bytes as they are, with no length prefix.
    /// </summary>
    private static void WriteRaw(IBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        value.CopyTo(writer.GetSpan(value.Length));
        writer.Advance(value.Length);
    }

    /// <summary>
    /// Forward-only cursor over the signed span; all reads go through ReadExact, so running short
    /// throws InvalidDataException, and returned spans alias the input.
    /// </summary>
    private ref struct CapabilityReader
    {
        private readonly ReadOnlySpan<byte> _encoded;
        private int _offset;

        public CapabilityReader(ReadOnlySpan<byte> encoded)
        {
            _encoded = encoded;
        }

        public bool IsAtEnd => _offset == _encoded.Length;

        public byte ReadByte() => ReadExact(1)[0];

        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(ReadExact(2));

        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(ReadExact(4));

        public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(ReadExact(4));

        public long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(ReadExact(8));

        public ReadOnlySpan<byte> ReadUtf8Bytes(int maximumBytes, bool allowEmpty)
        {
            var length = ReadUInt16();
            // Mirrors WriteUtf8: zero length only where allowed, never above the field maximum.
            if ((!allowEmpty && length == 0) || length > maximumBytes)
            {
                throw new InvalidDataException("Invalid capability text field length.");
            }

            var encoded = ReadExact(length);
            // Counting characters runs the strict decoder over the bytes, throwing on malformed
            // UTF-8 before the slice is returned.
            StrictUtf8.GetCharCount(encoded);
            return encoded;
        }

        public string ReadUtf8String(int maximumBytes, bool allowEmpty) =>
            StrictUtf8.GetString(ReadUtf8Bytes(maximumBytes, allowEmpty));

        public ReadOnlySpan<byte> ReadExact(int length)
        {
            // Comparing against the remaining length avoids overflow in offset plus length;
            // negative lengths are refused too.
            if (length < 0 || length > _encoded.Length - _offset)
            {
                throw new InvalidDataException("Truncated capability envelope.");
            }

            var result = _encoded.Slice(_offset, length);
            _offset += length;
            return result;
        }
    }
}
