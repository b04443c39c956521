/*
 * Describes a schema migration for the gateway's database. Up adds a nullable timestamp column to
 * the approvals table, and Down removes it again. The two are exact inverses, so migrating back
 * and forth leaves the earlier schema unchanged. BuildTargetModel records the complete entity
 * model as it stands once Up has run. The migrations framework compares that recorded model
 * against the live entity classes to work out what the next migration must contain, so the
 * snapshot has to reflect the model faithfully.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    /// <summary>
    /// Adds a nullable <c>ConsumedAt</c> column to the <c>Approvals</c> table.
    /// Existing rows have no value and are unaffected.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::NorvaNo.GatewayServer.Persistence.GatewayDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260713131700_AddApprovalConsumedAt")]
    public partial class _20260713131700_AddApprovalConsumedAt : Migration
    {
        /// <summary>
        /// Applies the change by issuing a single column addition. No default value is supplied, so
        /// the column must stay nullable: every row that already exists simply reads as NULL, and
        /// no data has to be backfilled.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The DateTimeOffset value is stored as TEXT. That matches every other DateTimeOffset
            // property in the model snapshot below, so the new column sorts and compares the same
            // way as its neighbours.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ConsumedAt",
                table: "Approvals",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping the column. Any consumption timestamps already written are lost
        /// when this runs, and rolling forward again recreates the column with every value set to
        /// NULL.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ConsumedAt",
                table: "Approvals");
        }

        /// <summary>
        /// Holds the full target model rather than just the delta: every entity, property, key,
        /// index and table name. Editing this method does not alter the database. It only changes
        /// what the framework believes the schema to be, and a mismatch would make the next
        /// scaffolded migration add or drop the wrong things.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which tooling version produced this snapshot; it has no effect on any table
            // or column.
            modelBuilder
                .HasAnnotation("ProductVersion", "11.0.0-preview.5.26302.115");

            // Maps agent registrations to the Agents table. The primary key is the caller-supplied
            // string AgentId, capped at 128 characters, so the database never generates values for
            // it.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.AgentRegistration", b =>
            {
                b.Property<string>("AgentId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsEnabled")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                // The secret column is required and holds at most 256 characters.
                b.Property<string>("SecretHash")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.HasKey("AgentId");

                // Passing a null schema places the table in the provider's default schema; every
                // entity in this snapshot does the same.
                b.ToTable("Agents", (string?)null);
            });

            // Maps approvals to the Approvals table, keyed by ApprovalId with a cap of 64
            // characters. Required columns include Action, Tool, Status, CorrelationId,
            // CanonicalActionHash and the canonicalised arguments; the origin, grant and
            // resolution columns may be NULL.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.ApprovalEntity", b =>
            {
                b.Property<string>("ApprovalId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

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

                // The property added by this migration. Its nullable DateTimeOffset type agrees
                // with the nullable: true passed to AddColumn in Up, so the snapshot and the
                // schema stay in step.
                b.Property<DateTimeOffset?>("ConsumedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                // ExpiresAt and ResolvedAt are nullable as well, while RequestedAt is not: a row
                // must carry a request time but may lack the others.
                b.Property<DateTimeOffset?>("ExpiresAt")
                    .HasColumnType("TEXT");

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

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("Tool")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("ApprovalId");

                // Plain, non-unique lookup indexes on CorrelationId and Status, so any number of
                // rows may share either value.
                b.HasIndex("CorrelationId");

                b.HasIndex("Status");

                // A filtered unique index: among rows whose Status is 'Pending', no two may share
                // a CanonicalActionHash. Rows with any other status fall outside the filter and
                // may repeat a hash. For example, two rows with hash H, one Pending and one in
                // another state, are accepted, but inserting a second Pending row with H fails.
                // The filter is raw SQL comparing against the literal 'Pending', so a status
                // stored with different spelling or case would escape the constraint.
                b.HasIndex("CanonicalActionHash")
                    .IsUnique()
                    .HasDatabaseName("IX_Approvals_Pending_Hash")
                    .HasFilter("Status = 'Pending'");

                b.ToTable("Approvals", (string?)null);
            });

            // Maps audit events to the AuditEvents table, keyed by the string EventId. Details,
            // EventType and CorrelationId are required, while PrevHash and EventHash are optional
            // and capped at 128 characters.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.AuditEventEntity", b =>
            {
                b.Property<string>("EventId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("Action")
                    .HasColumnType("TEXT");

                b.Property<string>("AgentId")
                    .HasColumnType("TEXT");

                b.Property<string>("CanonicalActionHash")
                    .HasMaxLength(128)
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

                b.Property<string>("OriginChannel")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("OriginSender")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<string>("OriginTriggerSource")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("PrevHash")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<long>("SequenceNumber")
                    .HasColumnType("INTEGER");

                b.Property<DateTimeOffset>("Timestamp")
                    .HasColumnType("TEXT");

                b.Property<string>("Tool")
                    .HasColumnType("TEXT");

                b.HasKey("EventId");

                b.HasIndex("CorrelationId");

                // The unique index on SequenceNumber means the database rejects a second event
                // carrying a number that is already used. A writer assigning these numbers must
                // therefore avoid collisions or handle the failed insert.
                b.HasIndex("SequenceNumber")
                    .IsUnique();

                // Indexes on Timestamp and CorrelationId support lookups by time and by
                // correlation; neither is unique.
                b.HasIndex("Timestamp");

                b.ToTable("AuditEvents", (string?)null);
            });

            // Maps uploaded chat files to the ChatFiles table. The key FileId and the other string
            // columns have no maximum length here. MessageId is optional, so a file row can exist
            // without a message, while SessionId is required.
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

                // The file size is a 64-bit integer, so it can hold sizes beyond the range of a
                // 32-bit int.
                b.Property<long>("SizeBytes")
                    .HasColumnType("INTEGER");

                b.Property<string>("StoragePath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTimeOffset>("UploadedAt")
                    .HasColumnType("TEXT");

                b.HasKey("FileId");

                b.HasIndex("MessageId");

                b.HasIndex("SessionId");

                b.ToTable("ChatFiles", (string?)null);
            });

            // Maps chat messages to the ChatMessages table, keyed by a 64-character MessageId.
            // Role is limited to 16 characters, and the indexes on SessionId and Timestamp serve
            // per-session and time-ordered reads.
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

                // All six usage columns are nullable, so a message can carry no usage data at all.
                // Token counts are stored as INTEGER, the cost as a floating-point REAL, and the
                // pricing flag as an INTEGER-backed nullable bool.
                b.Property<long?>("UsageCacheReadTokens")
                    .HasColumnType("INTEGER");

                b.Property<long?>("UsageCacheWriteTokens")
                    .HasColumnType("INTEGER");

                b.Property<double?>("UsageCostUsd")
                    .HasColumnType("REAL");

                b.Property<bool?>("UsageHasPricing")
                    .HasColumnType("INTEGER");

                b.Property<long?>("UsageInputTokens")
                    .HasColumnType("INTEGER");

                b.Property<long?>("UsageOutputTokens")
                    .HasColumnType("INTEGER");

                b.HasKey("MessageId");

                b.HasIndex("SessionId");

                b.HasIndex("Timestamp");

                b.ToTable("ChatMessages", (string?)null);
            });

            // Maps chat sessions to the ChatSessions table, keyed by a 64-character SessionId.
            // Only Title and CreatedAt must be present; the override, external session and
            // last-message columns may all be NULL.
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

                // Unlike the other override fields, this flag is a non-nullable bool stored as
                // INTEGER, so every session row holds a definite true or false.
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

                b.ToTable("ChatSessions", (string?)null);
            });

            // Maps failover events to the FailoverEvents table with a 64-bit surrogate key.
            // ValueGeneratedOnAdd means the database assigns Id on insert, so callers leave it
            // unset.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.FailoverEventEntity", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("AgentId")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                // DedupKey is required, capped at 200 characters, and backed by the unique index
                // below, so inserting an event whose key already exists fails rather than adding a
                // duplicate row.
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

                // Time is stored as milliseconds since the Unix epoch in an INTEGER column, not as
                // the DateTimeOffset TEXT used elsewhere, so comparisons on this column are plain
                // numeric ones.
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

                b.HasIndex("DedupKey")
                    .IsUnique();

                // The composite index puts AgentId first, which suits queries that filter by agent
                // and then by a time range or order.
                b.HasIndex("AgentId", "ObservedAtUnixMs");

                b.ToTable("FailoverEvents", (string?)null);
            });

            // Maps proposed actions to the ProposedActions table, keyed by ActionId and indexed by
            // the required MessageId. ApprovalId and CanonicalActionHash are optional strings. No
            // relationship is configured anywhere in this model, so the database enforces no link
            // between these values and rows in other tables.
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

                b.ToTable("ProposedActions", (string?)null);
            });

            // Maps usage records to the UsageRecords table with a database-generated 64-bit Id.
            // Token counts are non-nullable longs, and the three indexes all end in
            // ObservedAtUnixMs to support time-ordered reads, whether over everything or per model
            // or per session.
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

                // The nullable decimal cost is stored as TEXT, in contrast to the REAL used for
                // the per-message cost on chat messages.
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

                b.HasIndex("ObservedAtUnixMs");

                b.HasIndex("Model", "ObservedAtUnixMs");

                b.HasIndex("SessionId", "ObservedAtUnixMs");

                b.ToTable("UsageRecords", (string?)null);
            });

            // Maps usage watermarks to the UsageWatermarks table. Each row holds cumulative token
            // counts and cost together with an update time in epoch milliseconds.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.UsageWatermarkEntity", b =>
            {
                b.Property<string>("SessionId")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("Model")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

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

                b.Property<long>("UpdatedAtUnixMs")
                    .HasColumnType("INTEGER");

                // The composite key allows exactly one row per (SessionId, Model) pair. Both key
                // columns are capped at 128 characters, and inserting a second row for an existing
                // pair fails.
                b.HasKey("SessionId", "Model");

                b.ToTable("UsageWatermarks", (string?)null);
            });
#pragma warning restore 612, 618
        }
    }
}
