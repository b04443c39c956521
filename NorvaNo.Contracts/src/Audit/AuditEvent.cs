using System;

namespace NorvaNo.Contracts.Audit;

/// <summary>
/// A hash-chained audit event.
/// </summary>
public sealed record AuditEvent
{
    /// <summary>Unique identifier of this event.</summary>
    public required string EventId { get; init; }

    /// <summary>Correlation identifier tying related events to one flow.</summary>
    public required string CorrelationId { get; init; }

    /// <summary>Event type discriminator.</summary>
    public required string EventType { get; init; }

    /// <summary>Event timestamp.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>Redacted event details.</summary>
    public required string Details { get; init; }

    /// <summary>Hash of the previous event in the chain (null for the first event).</summary>
    public string? PrevHash { get; init; }

    /// <summary>Hash of this event, linking it into the chain.</summary>
    public string? EventHash { get; init; }

    /// <summary>Identifier of the Agent or adapter that submitted the action, if any.</summary>
    public string? AgentId { get; init; }

    /// <summary>Tool the action targeted, if any.</summary>
    public string? Tool { get; init; }

    /// <summary>Parsed action name (typically the local tool name), if any.</summary>
    public string? Action { get; init; }

    /// <summary>Lowercase SHA-256 of the canonical action, linking the event to a stored approval, if any.</summary>
    public string? CanonicalActionHash { get; init; }

    /// <summary>Monotonic per-chain counter that orders events unambiguously.</summary>
    public long SequenceNumber { get; init; }

    /// <summary>Originating runtime provenance: the trigger source; null when unassigned or for legacy events.</summary>
    public string? OriginTriggerSource { get; init; }

    /// <summary>Originating runtime provenance: the chat/channel name; null when unassigned or for legacy events.</summary>
    public string? OriginChannel { get; init; }

    /// <summary>Originating runtime provenance: the sender identifier; null when unassigned or for legacy events.</summary>
    public string? OriginSender { get; init; }

    /// <summary>The approval this event belongs to, if any.</summary>
    public string? ApprovalId { get; init; }
}
