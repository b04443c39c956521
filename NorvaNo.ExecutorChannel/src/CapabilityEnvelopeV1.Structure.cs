using System.Buffers.Binary;
using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

public static partial class CapabilityEnvelopeV1
{
    /// <summary>
    /// Offsets of the fixed header EncodeClaims writes: magic (4), version (2), algorithm (1),
    /// message kind (1), issuer, audience, one-shot, basis, tool, action, score (1 each), issued (8),
    /// expires (8), then epoch (16), capability id (32), action hash (32) and the correlation id.
    /// </summary>
    private const int VersionOffset = 4;
    private const int AlgorithmOffset = 6;
    private const int IssuerOffset = 8;
    private const int AudienceOffset = 9;
    private const int EpochOffset = 31;
    private const int CorrelationOffset = EpochOffset + 16 + 32 + 32;

    /// <summary>
    /// Checks what can be read before the tag is verified: overall size, magic, version,
    /// algorithm, roles, epoch and the correlation id's form. signedLength is the length of the
    /// claims block that precedes the 32-byte tag.
    /// </summary>
    private static CapabilityEnvelopeVerificationStatus ValidateStructure(
        ReadOnlySpan<byte> envelope,
        ReadOnlySpan<byte> expectedEpoch,
        out int signedLength)
    {
        signedLength = 0;
        if (envelope.Length < CorrelationOffset + 2 + CapabilityEnvelopeConstants.TagSize ||
            envelope.Length > CapabilityEnvelopeConstants.MaximumEnvelopeBytes ||
            BinaryPrimitives.ReadUInt32BigEndian(envelope) != Magic)
        {
            return CapabilityEnvelopeVerificationStatus.InvalidEncoding;
        }
        if (BinaryPrimitives.ReadUInt16BigEndian(envelope[VersionOffset..]) != CapabilityEnvelopeConstants.Version)
        {
            return CapabilityEnvelopeVerificationStatus.UnsupportedVersion;
        }
        if (envelope[AlgorithmOffset] != CapabilityEnvelopeConstants.AlgorithmHmacSha256)
        {
            return CapabilityEnvelopeVerificationStatus.UnsupportedAlgorithm;
        }
        if (envelope[IssuerOffset] != (byte)ChannelRole.Gateway)
        {
            return CapabilityEnvelopeVerificationStatus.WrongIssuer;
        }
        if (envelope[AudienceOffset] != (byte)ChannelRole.Executor)
        {
            return CapabilityEnvelopeVerificationStatus.WrongAudience;
        }
        if (expectedEpoch.Length != CapabilityEnvelopeConstants.EpochSize ||
            !CryptographicOperations.FixedTimeEquals(envelope.Slice(EpochOffset, CapabilityEnvelopeConstants.EpochSize), expectedEpoch))
        {
            return CapabilityEnvelopeVerificationStatus.WrongEpoch;
        }
        int correlationLength = BinaryPrimitives.ReadUInt16BigEndian(envelope[CorrelationOffset..]);
        int available = envelope.Length - CapabilityEnvelopeConstants.TagSize - CorrelationOffset - 2;
        if (correlationLength > available ||
            !IsCanonicalCorrelationId(envelope.Slice(CorrelationOffset + 2, correlationLength)))
        {
            return CapabilityEnvelopeVerificationStatus.InvalidEncoding;
        }
        signedLength = envelope.Length - CapabilityEnvelopeConstants.TagSize;
        return CapabilityEnvelopeVerificationStatus.Verified;
    }
}
