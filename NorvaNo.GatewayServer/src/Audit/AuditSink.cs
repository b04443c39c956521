/*
 * Writes audit events as a hash chain in the gateway database and reads them back. An append hands
 * StageAsync to the coordinator. StageAsync reads the newest stored event, takes the next sequence
 * number, and hashes the canonical JSON of the new event together with the previous event's hash.
 * It then adds the entity to the context without saving it. The read methods query untracked
 * entities and map them to the contract type. Verification replays the whole chain in sequence
 * order and recomputes every hash.
 */
using NorvaNo.Contracts.Audit;
using NorvaNo.Common.Time;
using NorvaNo.Common.Security;
using NorvaNo.Common.Serialization;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Audit;

/// <summary>
/// Append-only audit sink with hash-chain integrity.
/// Each event links to the previous via PrevHash, forming a tamper-evident chain.
/// </summary>
public sealed class AuditSink
{
    private readonly GatewayDbContext _db;
    private readonly IClock _clock;
    private readonly ILogger<AuditSink> _logger;
    /// <summary>
    /// Runs each staging delegate against the shared context. Every append goes through it rather
    /// than calling StageAsync directly.
    /// </summary>
    private readonly AuditAppendCoordinator _coordinator;

    /// <summary>
    /// Falls back to AuditAppendCoordinator.ProcessWide, so every sink built this way shares that
    /// one coordinator instance.
    /// </summary>
    public AuditSink(GatewayDbContext db, IClock clock, ILogger<AuditSink> logger)
        : this(db, clock, logger, AuditAppendCoordinator.ProcessWide)
    {
    }

    /// <summary>
    /// Lets callers pass a coordinator other than the process-wide one.
    /// </summary>
    public AuditSink(GatewayDbContext db, IClock clock, ILogger<AuditSink> logger, AuditAppendCoordinator coordinator)
    {
        _db = db;
        _clock = clock;
        _logger = logger;
        _coordinator = coordinator;
    }

    /// <summary>
    /// Append a new audit event. Computes hash chain linking to the previous event.
    /// </summary>
    public async Task<AuditAppendResult> AppendAsync(
        string eventType,
        string correlationId,
        string details,
        string? agentId = null,
        string? tool = null,
        string? action = null,
        string? canonicalActionHash = null,
        NorvaNo.Contracts.Origin.OriginContext? origin = null,
        CancellationToken cancellationToken = default,
        string? parentEventId = null,
        string? parentEventHash = null,
        string? approvalId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(details);

        // Parent and approval arguments are named because they follow the cancellation token in
        // this method's parameter order but not in the record's.
        var write = new AuditWrite(eventType, correlationId, details, agentId, tool, action, canonicalActionHash, origin, ParentEventId: parentEventId, ParentEventHash: parentEventHash, ApprovalId: approvalId);
        // The delegate receives the coordinator's token, not cancellationToken directly. The
        // result carries the new event's id, hash, sequence number and timestamp.
        var result = await _coordinator.ExecuteAsync(
            _db,
            token => StageAsync(write, token),
            cancellationToken).ConfigureAwait(false);

        _logger.LogDebug(
            "Audit event {EventId} appended: {EventType} seq={Seq}", result.EventId, eventType, result.SequenceNumber);

        return result;
    }

    /// <summary>Appends an event that also carries lifecycle, capability or receipt fields.</summary>
    public Task<AuditAppendResult> AppendAsync(AuditWrite write, CancellationToken cancellationToken) =>
        _coordinator.ExecuteAsync(_db, token => StageAsync(write, token), cancellationToken);

    /// <summary>
    /// Chains from whatever row currently has the highest SequenceNumber, so the read and the Add
    /// below must not interleave with another append. Otherwise two events could take the same
    /// sequence and PrevHash.
    /// </summary>
    internal async Task<AuditAppendResult> StageAsync(AuditWrite write, CancellationToken cancellationToken)
    {
        // Get the last event to chain from
        var lastEvent = await _db.AuditEvents
            .OrderByDescending(e => e.SequenceNumber)
            .Select(e => new { e.EventHash, e.SequenceNumber })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // An empty table gives null here and sequence 1. A table ending at sequence 41 with hash H
        // gives PrevHash H and sequence 42.
        var prevHash = lastEvent?.EventHash; // null for genesis event
        var sequence = (lastEvent?.SequenceNumber ?? 0) + 1;

        // EventId is a new Guid in "N" format, meaning 32 hex digits without hyphens. The
        // timestamp comes from the injected clock and is part of the hashed payload.
        var entity = new AuditEventEntity
        {
            EventId = Guid.NewGuid().ToString("N"),
            CorrelationId = write.CorrelationId,
            EventType = write.EventType,
            Timestamp = _clock.UtcNow,
            Details = write.Details,
            AgentId = write.AgentId,
            Tool = write.Tool,
            Action = write.Action,
            CanonicalActionHash = write.CanonicalActionHash,
            SequenceNumber = sequence,
            PrevHash = prevHash,
            OriginTriggerSource = write.Origin?.Source.ToString(),
            OriginChannel = write.Origin?.Channel,
            OriginSender = write.Origin?.Sender,
            ApprovalId = write.ApprovalId,
            LifecycleId = write.LifecycleId,
            LifecycleState = write.LifecycleState,
            TerminalOutcome = write.TerminalOutcome,
            ReasonCode = write.ReasonCode,
            BootEpoch = write.BootEpoch,
            CapabilityId = write.CapabilityId,
            ReceiptDigest = write.ReceiptDigest,
            ParentEventId = write.ParentEventId,
            ParentEventHash = write.ParentEventHash
        };

        // Compute the event hash over canonical fields + previous hash
        var canonical = CanonicalJson.Serialize(CreateHashPayload(entity));
        // PrevHash and EventHash are not in the payload. The previous hash enters only as the
        // second argument here, and verification must rebuild the same inputs.
        entity.EventHash = HashChain.ComputeHash(canonical, prevHash);

        // Only stages the entity in the context; nothing here calls SaveChanges.
        _db.AuditEvents.Add(entity);
        return new AuditAppendResult(entity.EventId, entity.EventHash, entity.SequenceNumber, entity.Timestamp);
    }

    /// <summary>
    /// Get recent audit events in reverse chronological order.
    /// </summary>
    public async Task<IReadOnlyList<AuditEvent>> GetRecentAsync(
        int count = 50,
        CancellationToken cancellationToken = default)
    {
        // Newest first by sequence number, capped at count rows.
        var entities = await _db.AuditEvents
            .AsNoTracking()
            .OrderByDescending(e => e.SequenceNumber)
            .Take(count)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Mapped through MapToContract, so lifecycle, capability, receipt and parent fields are
        // not returned.
        return entities.Select(MapToContract).ToList();
    }

    /// <summary>
    /// Trace all events for a given canonical action hash (origin lineage).
    /// </summary>
    public async Task<IReadOnlyList<AuditEvent>> TraceByActionHashAsync(
        string canonicalActionHash,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalActionHash);

        // Ordered by sequence ascending, so lineage reads in append order.
        var entities = await _db.AuditEvents
            .AsNoTracking()
            .Where(e => e.CanonicalActionHash == canonicalActionHash)
            .OrderBy(e => e.SequenceNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(MapToContract).ToList();
    }

    /// <summary>
    /// Get events by correlation ID.
    /// </summary>
    public async Task<IReadOnlyList<AuditEvent>> GetByCorrelationIdAsync(
        string correlationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationId);

        // Ascending sequence order, same as the action-hash trace.
        var entities = await _db.AuditEvents
            .AsNoTracking()
            .Where(e => e.CorrelationId == correlationId)
            .OrderBy(e => e.SequenceNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(MapToContract).ToList();
    }

    /// <summary>
    /// Verify the integrity of the hash chain from genesis to latest event.
    /// Returns true if the chain is intact (no tampering detected).
    /// </summary>
    public async Task<bool> VerifyChainIntegrityAsync(CancellationToken cancellationToken = default)
    {
        var result = await VerifyChainIntegrityDetailedAsync(cancellationToken).ConfigureAwait(false);
        // Discards the event count and failing sequence that the detailed result carries.
        return result.IsValid;
    }

    /// <summary>
    /// Verify the integrity of the hash chain and return detailed results.
    /// </summary>
    public async Task<ChainIntegrityResult> VerifyChainIntegrityDetailedAsync(
        CancellationToken cancellationToken = default)
    {
        // Loads every audit event into memory in ascending sequence order, so the cost grows with
        // the full table.
        var events = await _db.AuditEvents
            .AsNoTracking()
            .OrderBy(e => e.SequenceNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Starts at null because the genesis event is written with a null PrevHash.
        string? expectedPrevHash = null;

        // Each event must point at the previous event's hash, and its own hash must recompute from
        // its fields plus that previous hash.
        foreach (var entity in events)
        {
            // Verify prevHash matches
            if (!string.Equals(entity.PrevHash, expectedPrevHash, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Hash chain broken at seq {Seq}: expected prevHash {Expected}, got {Actual}",
                    entity.SequenceNumber, expectedPrevHash, entity.PrevHash);
                // Reports failure with the total number of loaded events and the sequence number
                // where checking stopped.
                return new ChainIntegrityResult(false, events.Count, entity.SequenceNumber);
            }

            // Verify event hash
            var payload = CanonicalJson.Serialize(CreateHashPayload(entity));

            // A missing EventHash counts as a failure without calling Verify.
            if (entity.EventHash is null || !HashChain.Verify(payload, expectedPrevHash, entity.EventHash))
            {
                _logger.LogWarning(
                    "Hash chain verification failed at seq {Seq}", entity.SequenceNumber);
                return new ChainIntegrityResult(false, events.Count, entity.SequenceNumber);
            }

            // The stored hash, not a recomputed one, becomes the link expected by the next event.
            expectedPrevHash = entity.EventHash;
        }

        // An empty table passes with a count of zero.
        return new ChainIntegrityResult(true, events.Count);
    }

    /// <summary>
    /// Copies only the fields listed here onto the contract.
    /// </summary>
    private static AuditEvent MapToContract(AuditEventEntity e) => new()
    {
        EventId = e.EventId,
        CorrelationId = e.CorrelationId,
        EventType = e.EventType,
        Timestamp = e.Timestamp,
        Details = e.Details,
        PrevHash = e.PrevHash,
        EventHash = e.EventHash,
        AgentId = e.AgentId,
        Tool = e.Tool,
        Action = e.Action,
        CanonicalActionHash = e.CanonicalActionHash,
        SequenceNumber = e.SequenceNumber,
        OriginTriggerSource = e.OriginTriggerSource,
        OriginChannel = e.OriginChannel,
        OriginSender = e.OriginSender,
        ApprovalId = e.ApprovalId
    };

    /// <summary>
    /// Fixes which fields the event hash covers. Adding, removing or reordering arguments changes
    /// the canonical JSON, and stored events would then fail verification.
    /// </summary>
    private static AuditHashPayload CreateHashPayload(AuditEventEntity entity) => new(
        entity.EventId,
        entity.CorrelationId,
        entity.EventType,
        entity.Timestamp,
        entity.Details,
        entity.AgentId,
        entity.Tool,
        entity.Action,
        entity.CanonicalActionHash,
        entity.SequenceNumber,
        entity.OriginTriggerSource,
        entity.OriginChannel,
        entity.OriginSender,
        entity.LifecycleId,
        entity.LifecycleState,
        entity.TerminalOutcome,
        entity.ReasonCode,
        entity.BootEpoch,
        entity.CapabilityId,
        entity.ReceiptDigest,
        entity.ParentEventId,
        entity.ParentEventHash,
        entity.ApprovalId);
}
