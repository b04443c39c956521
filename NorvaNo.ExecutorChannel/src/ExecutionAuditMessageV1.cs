/*
 * Holds one v1 execution audit message as init-only properties. Five of them are required when the
 * object is created; the rest are optional and stay null or zero unless set. CreateReceiptId
 * supplies a random 32-byte value from the cryptographic generator.
 */
using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// A v1 execution-provenance message.
/// </summary>
public sealed class ExecutionAuditMessageV1
{
    public required ExecutionAuditMessageKind Kind { get; init; }

    /// <summary>
    /// Init-only stops the array reference from being replaced after construction, but the array's
    /// contents can still be changed through it.
    /// </summary>
    public required byte[] Epoch { get; init; }
    public required long IssuedAtUnixMilliseconds { get; init; }
    public required long ExpiresAtUnixMilliseconds { get; init; }
    public required byte[] ReceiptId { get; init; }

    public byte[]? CapabilityId { get; init; }
    public string? CorrelationId { get; init; }
    public byte[]? CanonicalActionHash { get; init; }
    public CapabilityToolCategory Tool { get; init; }
    public CapabilityToolAction Action { get; init; }
    public byte[]? PriorDigest { get; init; }

    /// <summary>
    /// Unset numeric and enum properties read as zero, which looks the same as an explicit zero.
    /// </summary>
    public long TerminalDeadlineUnixMilliseconds { get; init; }
    public ExecutionTerminalOutcome Outcome { get; init; }
    public ExecutionAuditReason Reason { get; init; }
    public long DurationMilliseconds { get; init; }

    public long BucketStartUnixMilliseconds { get; init; }
    public uint Count { get; init; }

    public ExecutionAuditMessageKind AcknowledgedKind { get; init; }
    public ExecutionAuditAcknowledgementDisposition Disposition { get; init; }
    public string? EventId { get; init; }
    public string? EventHash { get; init; }
    public long EventSequence { get; init; }
    public long CommittedAtUnixMilliseconds { get; init; }

    /// <summary>
    /// Each call returns a new 32-byte array from RandomNumberGenerator.
    /// </summary>
    public static byte[] CreateReceiptId()
    {
        return RandomNumberGenerator.GetBytes(32);
    }
}
