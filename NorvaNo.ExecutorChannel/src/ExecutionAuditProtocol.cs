/*
 * Fixes the constants and codes of the execution audit exchange: message kinds such as accepted
 * attempts, terminal results and acknowledgements, terminal outcomes, audit reasons, verification
 * statuses and acknowledgement dispositions, with size and time limits for messages and proofs.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

public static class ExecutionAuditProtocolConstants
{
    public const ushort Version = 1;
    public const byte AlgorithmHmacSha256 = (byte)CapabilityEnvelopeAlgorithm.HmacSha256;
    public const int ReceiptIdSize = 32;
    public const int DigestSize = 32;
    public const int MaximumMessageSize = 4 * 1024;
    public const int MaximumEventIdBytes = 64;
    public const int MaximumEventHashBytes = 128;
    /// <summary>
    /// The L suffix keeps these products in long arithmetic; 30L * 1000 is 30 seconds.
    /// </summary>
    public const long MaximumProofLifetimeMilliseconds = 30L * 1000;
    /// <summary>
    /// 11 * 60 * 1000 = 660000 ms, one minute more than
    /// CapabilityEnvelopeConstants.MaximumProcessTimeoutMilliseconds (600000).
    /// </summary>
    public const long MaximumTerminalHorizonMilliseconds = 11L * 60 * 1000;
    public const long DirectRejectionBucketMilliseconds = 60L * 1000;
    public const int DirectRejectionBucketCapacity = 8;
}

public enum ExecutionAuditMessageKind : byte
{
    AcceptedAttempt = 1,
    TerminalResult = 2,
    ValidationFailure = 3,
    DirectRejectionSummary = 4,
    Acknowledgement = 5
}

public enum ExecutionTerminalOutcome : byte
{
    /// <summary>
    /// None is 0, so a default outcome is None rather than Succeeded.
    /// </summary>
    None = 0,
    Succeeded = 1,
    Failed = 2,
    TimedOut = 3,
    Killed = 4,
    Indeterminate = 5
}

/// <summary>
/// Backed by ushort, with values 1 to 25 in a contiguous run after None.
/// </summary>
public enum ExecutionAuditReason : ushort
{
    None = 0,
    InvalidTransportAuthentication = 1,
    RequestBodyTooLarge = 2,
    InvalidCapabilityEnvelope = 3,
    CapabilityExpired = 4,
    CapabilityReplay = 5,
    ParameterMismatch = 6,
    ScopeValidationFailed = 7,
    ExecutionFailed = 8,
    DeadlineElapsed = 9,
    ShutdownRequested = 10,
    TerminalObservationLost = 11,
    PriorEpochReconciliation = 12,
    StaleAttemptReconciliation = 13,
    RedirectBlocked = 14,
    ProcessTerminationUnconfirmed = 15,
    NetworkDispatchUnknown = 16,
    FilesystemPublicationUnknown = 17,
    AuditUnavailable = 18,
    ConflictingReceipt = 19,
    InvalidReceipt = 20,
    RequestRejected = 21,
    ParameterRejected = 22,
    CapabilityRejected = 23,
    PathOrUrlRejected = 24,
    GatewayUnavailable = 25
}

/// <summary>
/// Int-backed with implicit numbering from Verified = 0, so member order fixes each value.
/// </summary>
public enum ExecutionAuditVerificationStatus
{
    Verified,
    InvalidEncoding,
    UnsupportedVersion,
    UnsupportedAlgorithm,
    WrongRole,
    WrongEpoch,
    InvalidProof,
    InvalidTime,
    InvalidFields,
    NonCanonical
}

public enum ExecutionAuditAcknowledgementDisposition : byte
{
    /// <summary>
    /// Numbering starts at 1, leaving 0 with no named disposition.
    /// </summary>
    Committed = 1,
    Duplicate = 2,
    Conflict = 3,
    Rejected = 4
}
