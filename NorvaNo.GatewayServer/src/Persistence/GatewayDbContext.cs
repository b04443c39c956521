/*
 * Maps the gateway's entity classes to SQLite tables through EF Core's fluent API. Each entity
 * block names its table, caps string columns, stores enum properties as their names through
 * HasConversion<string>, and declares the key and indexes. A change to a length, key or index here
 * reaches the database only through a new migration.
 */
using Microsoft.EntityFrameworkCore;

namespace NorvaNo.GatewayServer.Persistence;

/// <summary>
/// The gateway's SQLite database. The model matches Migrations/GatewayDbContextModelSnapshot.cs:
/// enums are stored as strings, with the lengths and indexes the migrations create.
/// </summary>
public sealed class GatewayDbContext(DbContextOptions<GatewayDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read, which returns the context's single set for
    /// that entity type instead of a field set up in the constructor.
    /// </summary>
    public DbSet<AgentRegistration> Agents => Set<AgentRegistration>();
    public DbSet<ApprovalEntity> Approvals => Set<ApprovalEntity>();
    public DbSet<AuditEventEntity> AuditEvents => Set<AuditEventEntity>();
    public DbSet<ChatFileEntity> ChatFiles => Set<ChatFileEntity>();
    public DbSet<ChatMessageEntity> ChatMessages => Set<ChatMessageEntity>();
    public DbSet<ChatSessionEntity> ChatSessions => Set<ChatSessionEntity>();
    public DbSet<ExecutionLifecycleEntity> ExecutionLifecycles => Set<ExecutionLifecycleEntity>();
    public DbSet<ExecutionSecurityEvidenceEntity> ExecutionSecurityEvidence => Set<ExecutionSecurityEvidenceEntity>();
    public DbSet<FailoverEventEntity> FailoverEvents => Set<FailoverEventEntity>();
    public DbSet<ProposedActionEntity> ProposedActions => Set<ProposedActionEntity>();
    public DbSet<UsageRecordEntity> UsageRecords => Set<UsageRecordEntity>();
    public DbSet<UsageWatermarkEntity> UsageWatermarks => Set<UsageWatermarkEntity>();

    /// <summary>
    /// EF Core builds this model once per context type and caches it, so this runs on first use,
    /// not for every instance, and must not depend on instance state.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AgentRegistration>(e =>
        {
            e.ToTable("Agents");
            // On SQLite a max length shapes the model and the migrations only; the engine does not
            // reject longer text in a TEXT column.
            e.Property(x => x.AgentId).HasMaxLength(128);
            e.Property(x => x.Name).HasMaxLength(256);
            e.Property(x => x.SecretHash).HasMaxLength(256);
            e.HasKey(x => x.AgentId);
        });

        modelBuilder.Entity<ApprovalEntity>(e =>
        {
            e.ToTable("Approvals");
            e.Property(x => x.ApprovalId).HasMaxLength(64);
            e.Property(x => x.CanonicalActionHash).HasMaxLength(128);
            e.Property(x => x.CorrelationId).HasMaxLength(128);
            e.Property(x => x.OriginChannel).HasMaxLength(128);
            e.Property(x => x.OriginSender).HasMaxLength(256);
            e.Property(x => x.OriginTriggerSource).HasMaxLength(32);
            // Stores the member's name, for example Pending as the text 'Pending'. Renaming a
            // member changes what is written and leaves existing rows holding the old name.
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
            e.HasKey(x => x.ApprovalId);
            e.HasIndex(x => x.CorrelationId);
            e.HasIndex(x => x.Status);
            // Filtered unique index: at most one Pending approval may exist per
            // CanonicalActionHash, while approvals in any other status may share a hash. The
            // filter is raw SQL compared against the stored enum name, so it relies on the Pending
            // member keeping that name. A second Pending row with the same hash fails at
            // SaveChanges with a database error.
            e.HasIndex(x => x.CanonicalActionHash).IsUnique().HasDatabaseName("IX_Approvals_Pending_Hash").HasFilter("Status = 'Pending'");
        });

        modelBuilder.Entity<AuditEventEntity>(e =>
        {
            e.ToTable("AuditEvents");
            e.Property(x => x.EventId).HasMaxLength(64);
            e.Property(x => x.BootEpoch).HasMaxLength(32);
            e.Property(x => x.CanonicalActionHash).HasMaxLength(128);
            e.Property(x => x.CapabilityId).HasMaxLength(64);
            e.Property(x => x.CorrelationId).HasMaxLength(128);
            e.Property(x => x.EventHash).HasMaxLength(128);
            e.Property(x => x.EventType).HasMaxLength(64);
            e.Property(x => x.LifecycleId).HasMaxLength(64);
            e.Property(x => x.LifecycleState).HasMaxLength(32);
            e.Property(x => x.OriginChannel).HasMaxLength(128);
            e.Property(x => x.OriginSender).HasMaxLength(256);
            e.Property(x => x.OriginTriggerSource).HasMaxLength(32);
            e.Property(x => x.ParentEventHash).HasMaxLength(128);
            e.Property(x => x.ParentEventId).HasMaxLength(64);
            e.Property(x => x.PrevHash).HasMaxLength(128);
            e.Property(x => x.ReasonCode).HasMaxLength(64);
            e.Property(x => x.ReceiptDigest).HasMaxLength(64);
            e.Property(x => x.TerminalOutcome).HasMaxLength(32);
            e.HasKey(x => x.EventId);
            e.HasIndex(x => x.CorrelationId);
            e.HasIndex(x => x.LifecycleId);
            // SequenceNumber is unique across the whole table, so no two audit events can hold the
            // same position.
            e.HasIndex(x => x.SequenceNumber).IsUnique();
            e.HasIndex(x => x.Timestamp);
            // This pair is not unique here, unlike the same pair on ExecutionLifecycles, so
            // several audit events may name one capability within a boot epoch.
            e.HasIndex(x => new { x.BootEpoch, x.CapabilityId });
        });

        // No lengths or conversions are configured, so every property of ChatFileEntity follows EF
        // Core's conventions.
        modelBuilder.Entity<ChatFileEntity>(e =>
        {
            e.ToTable("ChatFiles");
            e.HasKey(x => x.FileId);
            e.HasIndex(x => x.MessageId);
            e.HasIndex(x => x.SessionId);
        });

        modelBuilder.Entity<ChatMessageEntity>(e =>
        {
            e.ToTable("ChatMessages");
            e.Property(x => x.MessageId).HasMaxLength(64);
            e.Property(x => x.CorrelationId).HasMaxLength(128);
            // The role is stored by name in at most 16 characters, so a longer member name would
            // exceed the modelled length.
            e.Property(x => x.Role).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.SessionId).HasMaxLength(64);
            e.HasKey(x => x.MessageId);
            e.HasIndex(x => x.SessionId);
            e.HasIndex(x => x.Timestamp);
        });

        modelBuilder.Entity<ChatSessionEntity>(e =>
        {
            e.ToTable("ChatSessions");
            e.Property(x => x.SessionId).HasMaxLength(64);
            e.Property(x => x.AgentId).HasMaxLength(64);
            e.Property(x => x.FastModeOverride).HasMaxLength(16);
            e.Property(x => x.HermesSessionId).HasMaxLength(256);
            e.Property(x => x.OpenClawModelOverride).HasMaxLength(256);
            e.Property(x => x.OpenClawSessionKey).HasMaxLength(256);
            e.Property(x => x.ThinkingLevelOverride).HasMaxLength(16);
            e.Property(x => x.Title).HasMaxLength(256);
            e.HasKey(x => x.SessionId);
            e.HasIndex(x => x.CreatedAt);
        });

        modelBuilder.Entity<ExecutionLifecycleEntity>(e =>
        {
            e.ToTable("ExecutionLifecycles");
            e.Property(x => x.LifecycleId).HasMaxLength(64);
            e.Property(x => x.AcceptedAcknowledgementDigest).HasMaxLength(64);
            e.Property(x => x.AcceptedReceiptDigest).HasMaxLength(64);
            e.Property(x => x.AcceptedReceiptId).HasMaxLength(64);
            e.Property(x => x.Action).HasConversion<string>().HasMaxLength(32);
            e.Property(x => x.AttemptEventHash).HasMaxLength(128);
            e.Property(x => x.AttemptEventId).HasMaxLength(64);
            e.Property(x => x.BootEpoch).HasMaxLength(32);
            e.Property(x => x.CanonicalActionHash).HasMaxLength(64);
            e.Property(x => x.CapabilityEnvelopeDigest).HasMaxLength(64);
            e.Property(x => x.CapabilityEventHash).HasMaxLength(128);
            e.Property(x => x.CapabilityEventId).HasMaxLength(64);
            e.Property(x => x.CapabilityId).HasMaxLength(64);
            e.Property(x => x.ConflictEventHash).HasMaxLength(128);
            e.Property(x => x.ConflictEventId).HasMaxLength(64);
            e.Property(x => x.ConflictReceiptDigest).HasMaxLength(64);
            e.Property(x => x.CorrelationId).HasMaxLength(128);
            e.Property(x => x.DecisionEventHash).HasMaxLength(128);
            e.Property(x => x.DecisionEventId).HasMaxLength(64);
            e.Property(x => x.Outcome).HasConversion<string>().HasMaxLength(32);
            e.Property(x => x.ProposalEventHash).HasMaxLength(128);
            e.Property(x => x.ProposalEventId).HasMaxLength(64);
            e.Property(x => x.Reason).HasConversion<string>().HasMaxLength(64);
            e.Property(x => x.State).HasConversion<string>().HasMaxLength(32);
            e.Property(x => x.TerminalAcknowledgementDigest).HasMaxLength(64);
            e.Property(x => x.TerminalEventHash).HasMaxLength(128);
            e.Property(x => x.TerminalEventId).HasMaxLength(64);
            e.Property(x => x.TerminalReceiptDigest).HasMaxLength(64);
            e.Property(x => x.TerminalReceiptId).HasMaxLength(64);
            e.Property(x => x.Tool).HasConversion<string>().HasMaxLength(32);
            e.HasKey(x => x.LifecycleId);
            e.HasIndex(x => x.State);
            e.HasIndex(x => x.TerminalDeadlineUnixMilliseconds);
            // These filtered unique indexes keep rows whose receipt id is still NULL out of the
            // index. Each non-null AcceptedReceiptId or TerminalReceiptId can belong to only one
            // lifecycle.
            e.HasIndex(x => x.AcceptedReceiptId).IsUnique().HasFilter("AcceptedReceiptId IS NOT NULL");
            e.HasIndex(x => x.TerminalReceiptId).IsUnique().HasFilter("TerminalReceiptId IS NOT NULL");
            // One lifecycle per capability id within a boot epoch. The same capability id in a
            // different epoch does not collide.
            e.HasIndex(x => new { x.BootEpoch, x.CapabilityId }).IsUnique();
        });

        modelBuilder.Entity<ExecutionSecurityEvidenceEntity>(e =>
        {
            e.ToTable("ExecutionSecurityEvidence");
            e.Property(x => x.EvidenceId).HasMaxLength(64);
            e.Property(x => x.BootEpoch).HasMaxLength(32);
            e.Property(x => x.DeduplicationKey).HasMaxLength(256);
            e.Property(x => x.EventHash).HasMaxLength(128);
            e.Property(x => x.EventId).HasMaxLength(64);
            e.Property(x => x.Reason).HasConversion<string>().HasMaxLength(64);
            e.Property(x => x.ReceiptDigest).HasMaxLength(64);
            e.HasKey(x => x.EvidenceId);
            e.HasIndex(x => x.BucketStartAt);
            // With a unique DeduplicationKey, inserting evidence whose key already exists fails at
            // SaveChanges, so each key is stored once. BucketStartAt is indexed for filtering by
            // bucket start.
            e.HasIndex(x => x.DeduplicationKey).IsUnique();
        });

        modelBuilder.Entity<FailoverEventEntity>(e =>
        {
            e.ToTable("FailoverEvents");
            e.Property(x => x.AgentId).HasMaxLength(32);
            e.Property(x => x.DedupKey).HasMaxLength(200);
            e.Property(x => x.FailureReason).HasMaxLength(64);
            e.Property(x => x.FromModel).HasMaxLength(160);
            e.Property(x => x.SessionId).HasMaxLength(128);
            e.Property(x => x.ToModel).HasMaxLength(160);
            e.HasKey(x => x.Id);
            // AgentId leads this index, so it serves queries that fix the agent and then filter or
            // sort by observation time.
            e.HasIndex(x => new { x.AgentId, x.ObservedAtUnixMs });
            // A unique DedupKey makes inserting a second failover row with the same key fail.
            e.HasIndex(x => x.DedupKey).IsUnique();
        });

        modelBuilder.Entity<ProposedActionEntity>(e =>
        {
            e.ToTable("ProposedActions");
            e.Property(x => x.ActionId).HasMaxLength(64);
            e.Property(x => x.Action).HasMaxLength(64);
            e.Property(x => x.ApprovalId).HasMaxLength(64);
            e.Property(x => x.CanonicalActionHash).HasMaxLength(128);
            e.Property(x => x.CorrelationId).HasMaxLength(128);
            e.Property(x => x.MessageId).HasMaxLength(64);
            e.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
            e.Property(x => x.Tool).HasMaxLength(64);
            e.HasKey(x => x.ActionId);
            e.HasIndex(x => x.MessageId);
        });

        modelBuilder.Entity<UsageRecordEntity>(e =>
        {
            e.ToTable("UsageRecords");
            e.Property(x => x.AgentId).HasMaxLength(32);
            e.Property(x => x.Model).HasMaxLength(128);
            e.Property(x => x.Provider).HasMaxLength(64);
            e.Property(x => x.SessionId).HasMaxLength(128);
            e.Property(x => x.Source).HasMaxLength(32);
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.ObservedAtUnixMs);
            // Each composite index here starts with its filter column, Model or SessionId, and
            // ends with ObservedAtUnixMs for time ranges within it. The single-column
            // ObservedAtUnixMs index above serves time-only queries.
            e.HasIndex(x => new { x.Model, x.ObservedAtUnixMs });
            e.HasIndex(x => new { x.SessionId, x.ObservedAtUnixMs });
        });

        modelBuilder.Entity<UsageWatermarkEntity>(e =>
        {
            e.ToTable("UsageWatermarks");
            e.Property(x => x.SessionId).HasMaxLength(128);
            e.Property(x => x.Model).HasMaxLength(128);
            // The composite primary key allows one watermark row per (SessionId, Model) pair with
            // no separate Id. A Find call needs both values, in this order.
            e.HasKey(x => new { x.SessionId, x.Model });
        });
    }
}
