/*
 * Declares plain data classes for the gateway's persisted records: audit events, execution
 * lifecycles and security evidence, approvals, agents, chat sessions, messages, proposed actions
 * and files, and usage and failover records. The classes hold no logic; each member is an
 * auto-property, so any consistency between fields is kept by the code that fills them. Members
 * marked required must be set in an object initializer, and nullable members stay null until
 * assigned. Defaults such as DateTimeOffset.UtcNow or an initial lifecycle state are taken when
 * the object is built.
 */
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Chat;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.Persistence;

/// <summary>
/// One audit event; only EventId, CorrelationId, EventType, Timestamp and Details are required, and
/// every other field is optional context.
/// </summary>
public sealed class AuditEventEntity
{
    public required string EventId { get; set; }
    public required string CorrelationId { get; set; }
    public required string EventType { get; set; }
    public required DateTimeOffset Timestamp { get; set; }
    public required string Details { get; set; }
    /// <summary>
    /// PrevHash, EventHash and the parent pair are plain nullable strings; this class neither
    /// computes nor checks them, so any hash chaining is done by the writer.
    /// </summary>
    public string? PrevHash { get; set; }
    public string? EventHash { get; set; }
    public string? AgentId { get; set; }
    public string? Tool { get; set; }
    public string? Action { get; set; }
    public string? CanonicalActionHash { get; set; }
    /// <summary>
    /// SequenceNumber is a non-nullable long, so an event built without setting it carries 0.
    /// </summary>
    public long SequenceNumber { get; set; }
    public string? OriginTriggerSource { get; set; }
    public string? OriginChannel { get; set; }
    public string? OriginSender { get; set; }
    public string? ApprovalId { get; set; }
    public string? LifecycleId { get; set; }
    public string? LifecycleState { get; set; }
    public string? TerminalOutcome { get; set; }
    public string? ReasonCode { get; set; }
    public string? BootEpoch { get; set; }
    public string? CapabilityId { get; set; }
    public string? ReceiptDigest { get; set; }
    public string? ParentEventId { get; set; }
    public string? ParentEventHash { get; set; }
}

/// <summary>
/// Tracks one execution from capability mint to a terminal result, holding the event id and hash of
/// each step alongside receipt and acknowledgement digests.
/// </summary>
public sealed class ExecutionLifecycleEntity
{
    public required string LifecycleId { get; set; }
    public required string BootEpoch { get; set; }
    public required string CapabilityId { get; set; }
    public required string CorrelationId { get; set; }
    public required string CanonicalActionHash { get; set; }
    public required string CapabilityEnvelopeDigest { get; set; }
    public CapabilityToolCategory Tool { get; set; }
    public CapabilityToolAction Action { get; set; }
    /// <summary>
    /// A new lifecycle starts in CapabilityMinted unless the initializer sets another state;
    /// Outcome and Reason stay null until assigned.
    /// </summary>
    public ExecutionLifecycleState State { get; set; } = ExecutionLifecycleState.CapabilityMinted;
    public ExecutionTerminalOutcome? Outcome { get; set; }
    public ExecutionAuditReason? Reason { get; set; }
    public required string ProposalEventId { get; set; }
    public required string ProposalEventHash { get; set; }
    public required string DecisionEventId { get; set; }
    public required string DecisionEventHash { get; set; }
    public required string CapabilityEventId { get; set; }
    public required string CapabilityEventHash { get; set; }
    public DateTimeOffset CapabilityMintedAt { get; set; }
    /// <summary>
    /// The accepted and terminal groups are all nullable, so a lifecycle can be stored before those
    /// values exist.
    /// </summary>
    public string? AcceptedReceiptId { get; set; }
    public string? AcceptedReceiptDigest { get; set; }
    public string? AcceptedAcknowledgementDigest { get; set; }
    public string? AttemptEventId { get; set; }
    public string? AttemptEventHash { get; set; }
    public DateTimeOffset? AcceptedAt { get; set; }
    /// <summary>
    /// TerminalDeadlineAt and TerminalDeadlineUnixMilliseconds are independent properties; nothing
    /// here derives one from the other, so a writer that sets one must set the other itself.
    /// </summary>
    public DateTimeOffset? TerminalDeadlineAt { get; set; }
    public long? TerminalDeadlineUnixMilliseconds { get; set; }
    public string? TerminalReceiptId { get; set; }
    public string? TerminalReceiptDigest { get; set; }
    public string? TerminalAcknowledgementDigest { get; set; }
    public string? TerminalEventId { get; set; }
    public string? TerminalEventHash { get; set; }
    public DateTimeOffset? TerminalAt { get; set; }
    /// <summary>
    /// DurationMilliseconds is not computed from AcceptedAt and TerminalAt in this class.
    /// </summary>
    public long? DurationMilliseconds { get; set; }
    public bool Reconciled { get; set; }
    public string? ConflictReceiptDigest { get; set; }
    public string? ConflictEventId { get; set; }
    public string? ConflictEventHash { get; set; }
}

/// <summary>
/// One security evidence record tied to an audit event through EventId, EventHash and
/// EventSequence, with DeduplicationKey for deduplication.
/// </summary>
public sealed class ExecutionSecurityEvidenceEntity
{
    public required string EvidenceId { get; set; }
    public required string DeduplicationKey { get; set; }
    public required string BootEpoch { get; set; }
    public ExecutionAuditReason Reason { get; set; }
    public required string ReceiptDigest { get; set; }
    /// <summary>
    /// Count is unsigned, so it can't go below 0; in unchecked arithmetic, incrementing past
    /// uint.MaxValue wraps to 0.
    /// </summary>
    public uint Count { get; set; }
    public DateTimeOffset? BucketStartAt { get; set; }
    public required string EventId { get; set; }
    public required string EventHash { get; set; }
    public long EventSequence { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// One approval request with its canonical action hash and arguments as JSON text; the resolution,
/// consumption and continuation times stay null until set.
/// </summary>
public sealed class ApprovalEntity
{
    public required string ApprovalId { get; set; }
    public required string CorrelationId { get; set; }
    public required string Tool { get; set; }
    public required string Action { get; set; }
    public required string CanonicalActionHash { get; set; }
    public required string CanonicalisedArgumentsJson { get; set; }
    /// <summary>
    /// HostTrustScore defaults to 0 when not set, and no range is enforced here.
    /// </summary>
    public int HostTrustScore { get; set; }
    public string? PolicyReasonCodesJson { get; set; }
    public required DateTimeOffset RequestedAt { get; set; }
    public ApprovalStatus Status { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? AgentId { get; set; }
    public string? ResolutionReason { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public string? OriginTriggerSource { get; set; }
    public string? OriginChannel { get; set; }
    public string? OriginSender { get; set; }
    public string? AccessGrantJson { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }
    public DateTimeOffset? ContinuationClaimedAt { get; set; }
}

/// <summary>
/// IsEnabled defaults to true, so a registration is active unless set otherwise, and CreatedAt is
/// stamped at construction.
/// </summary>
public sealed class AgentRegistration
{
    public required string AgentId { get; set; }
    public required string Name { get; set; }
    public required string SecretHash { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The agent, session-key and override fields are nullable strings, and
/// OpenClawModelOverridePendingApply defaults to false.
/// </summary>
public sealed class ChatSessionEntity
{
    public required string SessionId { get; set; }
    public required string Title { get; set; }
    public DateTimeOffset? LastMessageAt { get; set; }
    public string? AgentId { get; set; }
    public string? OpenClawSessionKey { get; set; }
    public string? HermesSessionId { get; set; }
    public string? OpenClawModelOverride { get; set; }
    public bool OpenClawModelOverridePendingApply { get; set; }
    public string? ThinkingLevelOverride { get; set; }
    public string? FastModeOverride { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The usage fields are nullable so a message without usage data stays distinct from one that
/// reported 0 tokens.
/// </summary>
public sealed class ChatMessageEntity
{
    public required string MessageId { get; set; }
    public required string SessionId { get; set; }
    public required ChatMessageRole Role { get; set; }
    public required string Content { get; set; }
    public string? CorrelationId { get; set; }

    public long? UsageInputTokens { get; set; }
    public long? UsageOutputTokens { get; set; }
    public long? UsageCacheReadTokens { get; set; }
    public long? UsageCacheWriteTokens { get; set; }
    /// <summary>
    /// Cost here is a double, while UsageRecordEntity and UsageWatermarkEntity hold cost as
    /// decimal, so values moved between them are converted.
    /// </summary>
    public double? UsageCostUsd { get; set; }
    public bool? UsageHasPricing { get; set; }

    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// An action linked to a message by MessageId, with approval, correlation and hash links that stay
/// null until assigned.
/// </summary>
public sealed class ProposedActionEntity
{
    public required string ActionId { get; set; }
    public required string MessageId { get; set; }
    public required string Tool { get; set; }
    public required string Action { get; set; }
    public required string ArgumentsJson { get; set; }
    public string? Description { get; set; }
    public ProposedActionStatus Status { get; set; }
    public string? ApprovalId { get; set; }
    public string? CorrelationId { get; set; }
    public string? CanonicalActionHash { get; set; }
}

/// <summary>
/// MessageId may be null, while SessionId is required; UploadedAt is stamped at construction.
/// </summary>
public sealed class ChatFileEntity
{
    public required string FileId { get; set; }
    public required string SessionId { get; set; }
    public string? MessageId { get; set; }
    public required string FileName { get; set; }
    public required string ContentType { get; set; }
    public required long SizeBytes { get; set; }
    public required string StoragePath { get; set; }
    public DateTimeOffset UploadedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Token counts default to 0, ReportedCostUsd stays null when no cost is set, and ObservedAtUnixMs
/// is a raw millisecond count rather than a DateTimeOffset.
/// </summary>
public sealed class UsageRecordEntity
{
    public long Id { get; set; }
    public required string SessionId { get; set; }
    public required string AgentId { get; set; }
    public string? Provider { get; set; }
    public required string Model { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWriteTokens { get; set; }
    public long ObservedAtUnixMs { get; set; }
    public decimal? ReportedCostUsd { get; set; }
    public required string Source { get; set; }
}

/// <summary>
/// Cumulative totals held alongside SessionId and Model, with UpdatedAtUnixMs in Unix milliseconds.
/// </summary>
public sealed class UsageWatermarkEntity
{
    public required string SessionId { get; set; }
    public required string Model { get; set; }
    public long CumulativeInputTokens { get; set; }
    public long CumulativeOutputTokens { get; set; }
    public long CumulativeCacheReadTokens { get; set; }
    public long CumulativeCacheWriteTokens { get; set; }
    public decimal? CumulativeReportedCostUsd { get; set; }
    public long UpdatedAtUnixMs { get; set; }
}

/// <summary>
/// A switch from FromModel to ToModel for an agent with its reason; SessionId is optional and
/// DedupKey is required.
/// </summary>
public sealed class FailoverEventEntity
{
    public long Id { get; set; }
    public required string AgentId { get; set; }
    public long ObservedAtUnixMs { get; set; }
    public required string FromModel { get; set; }
    public required string ToModel { get; set; }
    public required string FailureReason { get; set; }
    public string? SessionId { get; set; }
    public required string DedupKey { get; set; }
}
