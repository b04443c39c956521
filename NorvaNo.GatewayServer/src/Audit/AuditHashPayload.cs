namespace NorvaNo.GatewayServer.Audit;

/// <summary>
/// The fields of an audit event that its hash covers, in the order AuditSink lists them; the order
/// is part of the hash.
/// </summary>
public sealed record AuditHashPayload(
    string EventId,
    string CorrelationId,
    string EventType,
    DateTimeOffset Timestamp,
    string Details,
    string? AgentId,
    string? Tool,
    string? Action,
    string? CanonicalActionHash,
    long SequenceNumber,
    string? OriginTriggerSource,
    string? OriginChannel,
    string? OriginSender,
    string? LifecycleId,
    string? LifecycleState,
    string? TerminalOutcome,
    string? ReasonCode,
    string? BootEpoch,
    string? CapabilityId,
    string? ReceiptDigest,
    string? ParentEventId,
    string? ParentEventHash,
    string? ApprovalId);
