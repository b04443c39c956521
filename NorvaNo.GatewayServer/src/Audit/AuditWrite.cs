using NorvaNo.Contracts.Origin;

namespace NorvaNo.GatewayServer.Audit;

/// <summary>
/// One audit event to append: the fields the caller supplies; sequence, hashes and timestamp are
/// added when it is staged.
/// </summary>
public sealed record AuditWrite(
    string EventType,
    string CorrelationId,
    string Details,
    string? AgentId,
    string? Tool,
    string? Action,
    string? CanonicalActionHash,
    OriginContext? Origin,
    string? LifecycleId = null,
    string? LifecycleState = null,
    string? TerminalOutcome = null,
    string? ReasonCode = null,
    string? BootEpoch = null,
    string? CapabilityId = null,
    string? ReceiptDigest = null,
    string? ParentEventId = null,
    string? ParentEventHash = null,
    string? ApprovalId = null);
