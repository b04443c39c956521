/*
 * Describes to Entity Framework Core the gateway's SQLite schema as of its latest migration:
 * twelve tables with their columns, length limits, keys and indexes. When a new migration is
 * added, EF Core compares the model built from GatewayDbContext against the one BuildModel
 * describes here and writes only the difference, so this description has to match the migrations
 * already applied. BuildModel registers each entity by its type name string, then configures its
 * properties, then its key, its indexes and finally its table name. No relationships are declared,
 * so shared identifiers such as ApprovalId, SessionId or LifecycleId are plain columns with no
 * foreign key behind them.
 */
using System;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    /// <summary>
    /// The attribute binds this snapshot to GatewayDbContext, so migration commands run for that
    /// context compare against this model and not against a snapshot belonging to some other
    /// context.
    /// </summary>
    [DbContext(typeof(GatewayDbContext))]
    internal class GatewayDbContextModelSnapshot : ModelSnapshot
    {
        public string LastMigrationId { get { return "20260727191328_AuditApprovalId"; } }
        /// <summary>
        /// Entities here are named by fully qualified type-name strings, not by CLR types, so the
        /// model can be built without the entity classes. A renamed or moved entity class changes
        /// that string and shows up as a drop-and-create in the next migration unless the migration
        /// is edited by hand.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Suppresses the obsolete-member warnings CS0612 and CS0618 for the fluent calls
            // below, then restores them after the last entity.
            modelBuilder
                .HasAnnotation("ProductVersion", "11.0.0-preview.6.26359.118");

            // The agent table is keyed by a caller-supplied AgentId string. No value generation is
            // configured, so every insert has to set it, and a duplicate id fails on the primary
            // key.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.AgentRegistration", b =>
                {
                    // HasMaxLength is recorded in the model, but SQLite does not enforce the
                    // length of a TEXT column. Longer strings are stored as given unless code
                    // outside the database rejects them.
                    b.Property<string>("AgentId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // DateTimeOffset values are stored as TEXT. SQL comparisons on this column
                    // compare strings, not instants.
                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // bool maps to an INTEGER column holding 0 or 1. Because the CLR type is not
                    // nullable, the column is required even without IsRequired.
                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Required, up to 256 characters. The model only stores this value and says
                    // nothing about how it is produced or checked.
                    b.Property<string>("SecretHash")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.HasKey("AgentId");

                    b.ToTable("Agents", (string)null);
                });

            // An approval row is keyed by a caller-supplied ApprovalId of up to 64 characters.
            // Status, CorrelationId and CanonicalActionHash are the indexed lookup columns.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ApprovalEntity", b =>
                {
                    b.Property<string>("ApprovalId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // String properties without IsRequired, such as this one, are nullable
                    // columns. Only the properties that call IsRequired reject nulls on insert.
                    b.Property<string>("AccessGrantJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalActionHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalisedArgumentsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The nullable timestamps ConsumedAt, ContinuationClaimedAt, ExpiresAt and
                    // ResolvedAt stay NULL until set. Being TEXT, they sort as strings in SQL.
                    b.Property<DateTimeOffset?>("ConsumedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ContinuationClaimedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ExpiresAt")
                        .HasColumnType("TEXT");

                    // A non-nullable int, so the column is required and defaults to 0 when the
                    // entity leaves it unset.
                    b.Property<int>("HostTrustScore")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OriginChannel")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginSender")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginTriggerSource")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PolicyReasonCodesJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("RequestedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResolutionReason")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    // Status is stored as free text of up to 32 characters. The filtered index
                    // below compares it with the literal 'Pending', so a different spelling or
                    // case for that state would drop rows out of the filter.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tool")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("ApprovalId");

                    // A plain, non-unique index. Many approvals may share one CorrelationId.
                    b.HasIndex("CorrelationId");

                    b.HasIndex("Status");

                    // Unique only among rows whose Status is 'Pending'. At most one pending
                    // approval can exist per CanonicalActionHash, while rows in other states may
                    // repeat the hash freely. Example: rows A (hash h, Pending) and B (hash h,
                    // Approved) coexist, but inserting C (hash h, Pending) fails with a
                    // unique-constraint error until A leaves the Pending state.
                    b.HasIndex("CanonicalActionHash")
                        .IsUnique()
                        .HasDatabaseName("IX_Approvals_Pending_Hash")
                        .HasFilter("Status = 'Pending'");

                    // The null second argument is the schema name. SQLite has no schemas, so the
                    // table lives in the default database.
                    b.ToTable("Approvals", (string)null);
                });

            // Audit rows are keyed by EventId. Most columns are nullable, so an event may carry
            // only the identifiers that apply to it. CorrelationId, Details and EventType are the
            // required strings.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.AuditEventEntity", b =>
                {
                    b.Property<string>("EventId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ApprovalId")
                        .HasColumnType("TEXT");

                    // BootEpoch and CapabilityId together form the composite index further down.
                    // SQLite can use that index for a filter on BootEpoch alone or on both
                    // columns, but not for one on CapabilityId alone.
                    b.Property<string>("BootEpoch")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalActionHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("LifecycleId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("LifecycleState")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginChannel")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginSender")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginTriggerSource")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentEventHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParentEventId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // PrevHash, ParentEventHash and EventHash are optional strings of up to 128
                    // characters. The schema stores them without tying them to other rows in any
                    // way.
                    b.Property<string>("PrevHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCode")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Non-nullable long with a unique index below, so no two audit rows can share
                    // a sequence number. A second insert with the same value fails, and an unset
                    // value defaults to 0, which can only be used once.
                    b.Property<long>("SequenceNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TerminalOutcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Indexed below as TEXT. Range queries on it compare formatted strings, which
                    // follow time order only while the stored values share one format and offset.
                    b.Property<DateTimeOffset>("Timestamp")
                        .HasColumnType("TEXT");

                    b.Property<string>("Tool")
                        .HasColumnType("TEXT");

                    b.HasKey("EventId");

                    b.HasIndex("CorrelationId");

                    b.HasIndex("LifecycleId");

                    b.HasIndex("SequenceNumber")
                        .IsUnique();

                    b.HasIndex("Timestamp");

                    // Non-unique here, unlike the same column pair on ExecutionLifecycles. Many
                    // audit events may name the same boot epoch and capability.
                    b.HasIndex("BootEpoch", "CapabilityId");

                    b.ToTable("AuditEvents", (string)null);
                });

            // Chat file metadata keyed by FileId. No string here has a max length set. MessageId
            // is nullable while SessionId is required, so a file can belong to a session without
            // being attached to a message.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ChatFileEntity", b =>
                {
                    b.Property<string>("FileId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContentType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER");

                    // Required, with no length limit. The row holds only this path string and
                    // nothing that checks the path on disk.
                    b.Property<string>("StoragePath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("FileId");

                    b.HasIndex("MessageId");

                    b.HasIndex("SessionId");

                    b.ToTable("ChatFiles", (string)null);
                });

            // Chat messages keyed by a 64-character MessageId. They are indexed by SessionId and
            // by Timestamp separately, so a query filtering by session and ordering by time can
            // use at most one of those indexes directly.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ChatMessageEntity", b =>
                {
                    b.Property<string>("MessageId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Limited to 16 characters. The schema holds Role as plain text and accepts
                    // any value.
                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("Timestamp")
                        .HasColumnType("TEXT");

                    // The Usage* columns are each nullable on their own, so a message can hold
                    // some usage figures and not others. UsageCostUsd is a floating-point REAL
                    // here, unlike the decimal cost columns in the usage tables.
                    b.Property<long?>("UsageCacheReadTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UsageCacheWriteTokens")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("UsageCostUsd")
                        .HasColumnType("REAL");

                    // A nullable bool stored as INTEGER: NULL, 0 or 1.
                    b.Property<bool?>("UsageHasPricing")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UsageInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UsageOutputTokens")
                        .HasColumnType("INTEGER");

                    b.HasKey("MessageId");

                    b.HasIndex("SessionId");

                    b.HasIndex("Timestamp");

                    b.ToTable("ChatMessages", (string)null);
                });

            // Chat sessions keyed by SessionId and indexed by CreatedAt only. The per-session
            // override columns are nullable and leave it to the application what NULL means.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ChatSessionEntity", b =>
                {
                    b.Property<string>("SessionId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("FastModeOverride")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("HermesSessionId")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("LastMessageAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("OpenClawModelOverride")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Non-nullable, so it defaults to 0 (false) for a new session unless the
                    // entity sets it.
                    b.Property<bool>("OpenClawModelOverridePendingApply")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OpenClawSessionKey")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ThinkingLevelOverride")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    b.HasIndex("CreatedAt");

                    b.ToTable("ChatSessions", (string)null);
                });

            // Execution lifecycle rows, keyed by LifecycleId. Required columns hold the
            // identifiers and hashes known when the row is created; the Accepted*, Conflict* and
            // Terminal* columns are nullable and stay NULL until those values are written.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ExecutionLifecycleEntity", b =>
                {
                    b.Property<string>("LifecycleId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AcceptedAcknowledgementDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("AcceptedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("AcceptedReceiptDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AcceptedReceiptId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptEventHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("AttemptEventId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BootEpoch")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalActionHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityEnvelopeDigest")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityEventHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityEventId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CapabilityId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CapabilityMintedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ConflictEventHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConflictEventId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ConflictReceiptDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("DecisionEventHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("DecisionEventId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long?>("DurationMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Outcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalEventHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalEventId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Non-nullable bool, so every lifecycle row stores 0 or 1 and a new row
                    // defaults to 0.
                    b.Property<bool>("Reconciled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminalAcknowledgementDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("TerminalAt")
                        .HasColumnType("TEXT");

                    // The deadline is held twice: as DateTimeOffset TEXT here and as Unix
                    // milliseconds in the next property. Only the integer copy is indexed, and
                    // comparing it in SQL orders by instant. Example: 1000 < 2000 holds
                    // numerically, while TEXT timestamps compare character by character.
                    b.Property<DateTimeOffset?>("TerminalDeadlineAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("TerminalDeadlineUnixMilliseconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TerminalEventHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminalEventId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminalReceiptDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("TerminalReceiptId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tool")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("LifecycleId");

                    b.HasIndex("State");

                    b.HasIndex("TerminalDeadlineUnixMilliseconds");

                    // The filter keeps rows with NULL out of the index, so any number of
                    // lifecycles may lack an accepted receipt, while each non-null
                    // AcceptedReceiptId can appear on only one row.
                    b.HasIndex("AcceptedReceiptId")
                        .IsUnique()
                        .HasFilter("AcceptedReceiptId IS NOT NULL");

                    // Same rule for terminal receipts: NULLs are unlimited, and a non-null
                    // TerminalReceiptId is unique across all lifecycles.
                    b.HasIndex("TerminalReceiptId")
                        .IsUnique()
                        .HasFilter("TerminalReceiptId IS NOT NULL");

                    // Unique composite index. For each BootEpoch and CapabilityId pair at most one
                    // lifecycle row can exist, so a second insert with the same pair fails.
                    b.HasIndex("BootEpoch", "CapabilityId")
                        .IsUnique();

                    b.ToTable("ExecutionLifecycles", (string)null);
                });

            // Security evidence rows keyed by EvidenceId. All strings are required, and
            // DeduplicationKey is unique, so an insert with an existing key fails at the database
            // rather than creating a second row.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ExecutionSecurityEvidenceEntity", b =>
                {
                    b.Property<string>("EvidenceId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BootEpoch")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("BucketStartAt")
                        .HasColumnType("TEXT");

                    // uint is stored in a signed 64-bit INTEGER column, so every uint value fits
                    // without overflow.
                    b.Property<uint>("Count")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeduplicationKey")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // A required long with no index here. Unlike AuditEvents.SequenceNumber, this
                    // table does not require it to be unique.
                    b.Property<long>("EventSequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptDigest")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("EvidenceId");

                    b.HasIndex("BucketStartAt");

                    b.HasIndex("DeduplicationKey")
                        .IsUnique();

                    b.ToTable("ExecutionSecurityEvidence", (string)null);
                });

            // Failover events use a database-assigned long Id. With ValueGeneratedOnAdd on an
            // INTEGER key, SQLite assigns the next rowid on insert and EF Core reads it back into
            // the entity.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.FailoverEventEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // The unique index on DedupKey below makes a repeat insert of the same key
                    // fail. Callers must treat that error as a duplicate, not as an unrelated
                    // failure.
                    b.Property<string>("DedupKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FailureReason")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("FromModel")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    // A Unix-millisecond long, so time ranges compare numerically. Together with
                    // AgentId it forms the composite index, which serves queries for one agent
                    // over a time range; a time-only query cannot use that index.
                    b.Property<long>("ObservedAtUnixMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SessionId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToModel")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AgentId", "ObservedAtUnixMs");

                    b.HasIndex("DedupKey")
                        .IsUnique();

                    b.ToTable("FailoverEvents", (string)null);
                });

            // Proposed actions keyed by ActionId, indexed only by MessageId. ApprovalId and
            // CanonicalActionHash are nullable, so an action can exist before it is linked to an
            // approval.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ProposedActionEntity", b =>
                {
                    b.Property<string>("ActionId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ApprovalId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArgumentsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalActionHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("CorrelationId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tool")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("ActionId");

                    b.HasIndex("MessageId");

                    b.ToTable("ProposedActions", (string)null);
                });

            // Usage records get a database-assigned Id, like FailoverEvents, and have no unique
            // constraint beyond it. Recording the same usage twice creates two rows.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.UsageRecordEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("CacheReadTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CacheWriteTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("InputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<long>("ObservedAtUnixMs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("OutputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provider")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // decimal is stored as TEXT, so the value keeps its exact digits, but SQL
                    // comparisons on the column are lexical. Example: '10.5' sorts before '9.2'.
                    b.Property<decimal?>("ReportedCostUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // ObservedAtUnixMs has its own index plus two composite indexes that lead with
                    // Model and with SessionId. Each composite index serves a filter on its
                    // leading column combined with a time range.
                    b.HasIndex("ObservedAtUnixMs");

                    b.HasIndex("Model", "ObservedAtUnixMs");

                    b.HasIndex("SessionId", "ObservedAtUnixMs");

                    b.ToTable("UsageRecords", (string)null);
                });

            // One watermark row per SessionId and Model pair. Both key columns are implicitly
            // non-null because they form the primary key, even without IsRequired.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.UsageWatermarkEntity", b =>
                {
                    b.Property<string>("SessionId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // Non-nullable cumulative counters that default to 0 for a new row. Only the
                    // reported cost may be NULL.
                    b.Property<long>("CumulativeCacheReadTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CumulativeCacheWriteTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CumulativeInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CumulativeOutputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("CumulativeReportedCostUsd")
                        .HasColumnType("TEXT");

                    // Unix milliseconds as a long, but not indexed, so queries filtering on it
                    // scan the table.
                    b.Property<long>("UpdatedAtUnixMs")
                        .HasColumnType("INTEGER");

                    // A composite primary key. Inserting a second row for an existing session and
                    // model pair fails, so a new reading for that pair has to update the existing
                    // row.
                    b.HasKey("SessionId", "Model");

                    b.ToTable("UsageWatermarks", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
