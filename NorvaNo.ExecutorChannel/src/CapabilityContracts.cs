/*
 * Defines the shared vocabulary for signed capability grants. It holds byte-backed enums for tool
 * categories, actions, path intents and purposes, redirect and HTTP policy. It also holds the
 * statuses returned when an envelope is verified, its time window checked or its identifier
 * consumed, plus a table of sizes and limits. Every type is an enum with explicit numbers or a set
 * of compile-time constants, so other code depends on these exact values.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Values are set explicitly and 2 to 4 are unused, so a stored byte keeps its meaning only while
/// these numbers stay fixed.
/// </summary>
public enum CapabilityToolCategory : byte
{
    Filesystem = 0,
    Network = 1,
    Process = 5,
    CodeResearchReadOnly = 6,
    Verification = 7
}

public enum CapabilityToolAction : byte
{
    ReadText = 0,
    WriteText = 1,
    List = 2,
    HttpFetch = 3,
    Execute = 4
}

public enum CapabilityEnvelopeAlgorithm : byte
{
    /// <summary>
    /// The only member is 1, so the enum's default value 0 names no algorithm.
    /// </summary>
    HmacSha256 = 1
}

public static class CapabilityEnvelopeConstants
{
    public const ushort Version = 1;
    /// <summary>
    /// Taken from the enum by cast, so this constant and CapabilityEnvelopeAlgorithm.HmacSha256
    /// cannot drift apart.
    /// </summary>
    public const byte AlgorithmHmacSha256 = (byte)CapabilityEnvelopeAlgorithm.HmacSha256;
    public const byte MessageKindGrant = 1;
    public const ushort PathAuthorityFormatVersion = 1;
    public const int EpochSize = 16;
    public const int CapabilityIdSize = 32;
    public const int CanonicalActionHashSize = 32;
    public const int TagSize = 32;
    public const int BinaryHashSize = 32;
    public const int ArgvDigestSize = 32;
    public const int MaximumEnvelopeBytes = 64 * 1024;
    /// <summary>
    /// Ceiling of 4n/3, the unpadded Base64 length of n bytes: for 65536 bytes, (262144 + 2) / 3 =
    /// 87382 characters.
    /// </summary>
    public const int MaximumTransportCharacters = (MaximumEnvelopeBytes * 4 + 2) / 3;
    public const int MaximumCorrelationBytes = 128;
    public const int MaximumPathAuthorities = 32;
    public const int MaximumDomainAuthorities = 32;
    public const int MaximumPathLocatorBytes = 1024;
    public const int MaximumResolvedPathBytes = 1024;
    public const int MaximumFingerprintBytes = 128;
    public const int MaximumDomainBytes = 253;
    public const int MaximumArgvCount = 256;
    public const int MaximumArgumentBytes = 4096;
    public const int MaximumArgvTranscriptBytes = 64 * 1024;
    public const int MaximumRedirects = 5;
    public const int MaximumProcessTimeoutMilliseconds = 600000;
    public const int ProcessOutputBytesPerStream = 1024 * 1024;
    public const int ConsumptionCacheCapacity = 4096;
    /// <summary>
    /// 60000 ms is one minute; the future-skew bound below is 30 seconds.
    /// </summary>
    public const long MaximumLifetimeMilliseconds = 60000;
    public const long MaximumFutureSkewMilliseconds = 30000;
}

public enum CapabilityPathIntent : byte
{
    ExistingFileRead = 0,
    ExistingDirectoryList = 1,
    ExistingDirectoryCwd = 2,
    CreateOrReplaceFile = 3,
    DirectoryRoot = 4
}

public enum CapabilityPathPurpose : byte
{
    ResolutionRoot = 1,
    OperationTarget = 2,
    Executable = 3,
    WorkingDirectory = 4,
    ArgumentPath = 5,
    ManagedNodeBinDirectory = 6
}

public enum CapabilityPathEntryKind : byte
{
    Missing = 0,
    RegularFile = 1,
    Directory = 2,
    SymbolicLink = 3,
    Other = 4
}

public enum CapabilityRedirectPolicy : byte
{
    Deny = 1,
    SameHostOnly = 2,
    AllowedDomains = 3
}

public enum CapabilityHttpMethod : byte
{
    Get = 1
}

public enum CapabilityProcessEnvironmentProfile : byte
{
    SanitizedProcessV1 = 1
}

public enum CapabilityRestrictionKind : byte
{
    Filesystem = 1,
    Network = 2,
    Process = 3
}

public enum CapabilityEnvelopeVerificationStatus : byte
{
    /// <summary>
    /// Verified is 0, so a default or zeroed status reads as success; the same holds for Valid and
    /// Accepted in the two enums below.
    /// </summary>
    Verified = 0,
    InvalidEncoding = 1,
    UnsupportedVersion = 2,
    UnsupportedAlgorithm = 3,
    WrongIssuer = 4,
    WrongAudience = 5,
    WrongEpoch = 6,
    InvalidProof = 7,
    InvalidClaims = 8,
    NonCanonical = 9
}

public enum CapabilityTimeValidationStatus : byte
{
    Valid = 0,
    InvalidLifetime = 1,
    Expired = 2,
    IssuedTooFarInFuture = 3,
    ExpiresTooFarInFuture = 4
}

public enum CapabilityConsumptionResult : byte
{
    Accepted = 0,
    InvalidCapabilityId = 1,
    Expired = 2,
    Duplicate = 3,
    CapacityExceeded = 4
}
