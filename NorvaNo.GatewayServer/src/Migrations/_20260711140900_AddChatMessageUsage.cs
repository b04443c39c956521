/*
 * Extends the ChatMessages table with six nullable columns that hold per-message token usage and
 * cost, and describes the full entity model as it stands once that change is applied. Up adds the
 * columns and Down drops exactly the same six. Applying and then reverting returns the table to
 * its earlier shape but discards any values written to those columns. BuildTargetModel does not
 * touch the database. It names every entity, key and index by string so the migration tooling has
 * the model this step targets without loading the entity classes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaNo.GatewayServer.Persistence;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    /// <summary>
    /// The DbContext attribute binds the migration to GatewayDbContext, so it applies only when
    /// migrating that context. The Migration attribute supplies the identifier whose leading digits
    /// order it among the context's other migrations, and that identifier is recorded in the
    /// migrations history table once the migration has been applied.
    /// </summary>
    [DbContext(typeof(GatewayDbContext))]
    [Migration("20260711140900_AddChatMessageUsage")]
    public class _20260711140900_AddChatMessageUsage : Migration
    {
        /// <summary>
        /// Each column is nullable, so existing rows simply hold NULL afterwards and no default
        /// value or backfill step is needed. A message stored before this migration therefore reads
        /// back with all six usage values null.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Token counts map to long and are stored as INTEGER. The two cache counts sit beside
            // the input and output counts, so each part of the usage is kept separately rather
            // than folded into one total.
            migrationBuilder.AddColumn<long>(
                name: "UsageCacheReadTokens",
                table: "ChatMessages",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "UsageCacheWriteTokens",
                table: "ChatMessages",
                type: "INTEGER",
                nullable: true);

            // Cost is a double stored as REAL, a binary floating type. The decimal ReportedCostUsd
            // of UsageRecords further down is stored as TEXT instead. Arithmetic on this column
            // therefore follows double rounding rather than decimal rounding.
            migrationBuilder.AddColumn<double>(
                name: "UsageCostUsd",
                table: "ChatMessages",
                type: "REAL",
                nullable: true);

            // A bool stored as INTEGER. Because it is nullable it has three states: NULL, which
            // every row predating this migration holds, is distinct from an explicit false.
            migrationBuilder.AddColumn<bool>(
                name: "UsageHasPricing",
                table: "ChatMessages",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "UsageInputTokens",
                table: "ChatMessages",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "UsageOutputTokens",
                table: "ChatMessages",
                type: "INTEGER",
                nullable: true);
        }

        /// <summary>
        /// Reverting drops the six columns named in Up and nothing else, so usage values stored
        /// since then are lost. This list must stay in step with Up, or a revert would leave a
        /// column behind or fail on one that was never added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "UsageCacheReadTokens",
                table: "ChatMessages");

            migrationBuilder.DropColumn(
                name: "UsageCacheWriteTokens",
                table: "ChatMessages");

            migrationBuilder.DropColumn(
                name: "UsageCostUsd",
                table: "ChatMessages");

            migrationBuilder.DropColumn(
                name: "UsageHasPricing",
                table: "ChatMessages");

            migrationBuilder.DropColumn(
                name: "UsageInputTokens",
                table: "ChatMessages");

            migrationBuilder.DropColumn(
                name: "UsageOutputTokens",
                table: "ChatMessages");
        }

        /// <summary>
        /// Describes the complete model after this migration, including entities the migration does
        /// not change, so the tooling has the target model for this step. Entities are named by
        /// string rather than by CLR type, which keeps this description valid even if those classes
        /// are renamed or removed.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "11.0.0-preview.5.26302.115");

            // Agents are keyed by the AgentId string with no value generation declared, so the
            // application supplies the id and a duplicate fails at insert. No plain secret column
            // exists; only the required SecretHash is kept.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.AgentRegistration", b =>
                {
                    b.Property<string>("AgentId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // DateTimeOffset values are stored with TEXT column type here and throughout
                    // the model, unlike the long millisecond timestamps used by the failover and
                    // usage tables.
                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("SecretHash")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.HasKey("AgentId");

                    b.ToTable("Agents");
                });

            // Approvals hold the requested tool call in canonical form, its hash, its origin and
            // its status. The nullable ResolvedAt, ResolutionReason and ExpiresAt columns let a
            // row exist before any decision or expiry is set.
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

                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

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

                    b.HasIndex("CorrelationId");

                    b.HasIndex("Status");

                    // The filter makes the unique index cover only rows whose Status is exactly
                    // 'Pending', so at most one pending approval can exist per CanonicalActionHash
                    // while any number of non-pending rows may share it. For example, with one
                    // Pending row for hash H, inserting a second Pending row for H fails. Once the
                    // first row's status changes, a new Pending row for H is accepted. The filter
                    // compares stored text, so a status saved with other spelling or case falls
                    // outside the index.
                    b.HasIndex("CanonicalActionHash")
                        .IsUnique()
                        .HasDatabaseName("IX_Approvals_Pending_Hash")
                        .HasFilter("Status = 'Pending'");

                    b.ToTable("Approvals");
                });

            // Audit events are keyed by EventId but also carry a SequenceNumber and the hash
            // fields PrevHash and EventHash. Among the text columns only CorrelationId, Details
            // and EventType are required, so events without a tool, action, agent or hash are
            // allowed.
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

                    // A unique index means two events can never share a SequenceNumber, so
                    // concurrent inserts that pick the same number cannot both succeed.
                    b.HasIndex("SequenceNumber")
                        .IsUnique();

                    b.HasIndex("Timestamp");

                    b.ToTable("AuditEvents");
                });

            // FileId has no maximum length and no value generation. No relationship to messages or
            // sessions is declared, so MessageId and SessionId are plain indexed strings whose
            // targets the database does not check.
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

                    // MessageId is nullable, so a file row can exist with a session but no
                    // message.
                    b.Property<string>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.ToTable("ChatFiles");
                });

            // Messages are indexed by SessionId and Timestamp separately rather than by one
            // composite index. The six Usage properties below are the ones Up adds and must match
            // its types and nullability.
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

                    // These mappings mirror Up exactly: long? to INTEGER, double? to REAL and
                    // bool? to INTEGER.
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

                    b.ToTable("ChatMessages");
                });

            // Sessions keep optional override settings as strings of up to 16 characters and
            // external session keys of up to 256. Title is the only required text column besides
            // the key.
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

                    // Unlike the override strings beside it, this flag is a non-nullable bool
                    // stored as INTEGER, so every session row holds an explicit true or false.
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

                    b.ToTable("ChatSessions");
                });

            // Failover events are keyed by a database-generated long Id, while repeated events are
            // blocked by the separate unique DedupKey index.
            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.FailoverEventEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Because DedupKey is unique, recording a failover a second time with the same
                    // key fails at insert instead of adding a row. The key is required and capped
                    // at 200 characters.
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

                    // The composite index lists AgentId first. It serves lookups by agent and by
                    // agent within a time range, such as agent A between two ObservedAtUnixMs
                    // values, but it does not serve a time range across all agents.
                    b.HasIndex("AgentId", "ObservedAtUnixMs");

                    b.ToTable("FailoverEvents");
                });

            // Proposed actions belong to a message through the required, indexed MessageId and may
            // point at an approval through the nullable ApprovalId. Neither link is declared as a
            // relationship here.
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

                    b.ToTable("ProposedActions");
                });

            // Usage records are keyed by a generated long id and hold each observation's four
            // token counts as non-nullable longs, unlike the nullable per-message columns, so
            // every record has all four counts.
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

                    // ReportedCostUsd is a decimal stored as TEXT, so it keeps exact decimal
                    // digits. Being nullable, it separates an unreported cost from a cost of zero.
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

                    // Three indexes cover time-ordered reads overall, per model and per session.
                    // In the two composite indexes the first column must be matched before the
                    // time column can narrow the scan.
                    b.HasIndex("ObservedAtUnixMs");

                    b.HasIndex("Model", "ObservedAtUnixMs");

                    b.HasIndex("SessionId", "ObservedAtUnixMs");

                    b.ToTable("UsageRecords");
                });

            // Watermarks hold running totals per session and model. The composite key on SessionId
            // and Model allows one row per pair, so a second insert for the same pair fails and
            // later totals must update the existing row.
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

                    // The cumulative cost is a nullable decimal stored as TEXT, matching
                    // ReportedCostUsd, while the token totals are non-nullable longs.
                    // UpdatedAtUnixMs uses the same millisecond long form as the usage record
                    // timestamps.
                    b.Property<decimal?>("CumulativeReportedCostUsd")
                        .HasColumnType("TEXT");

                    b.Property<long>("UpdatedAtUnixMs")
                        .HasColumnType("INTEGER");

                    b.HasKey("SessionId", "Model");

                    b.ToTable("UsageWatermarks");
                });
#pragma warning restore 612, 618
        }
    }
}
