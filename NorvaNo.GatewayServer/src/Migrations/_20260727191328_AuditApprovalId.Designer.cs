using System;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    [DbContext(typeof(GatewayDbContext))]
    [Migration("20260727191328_AuditApprovalId")]
    public class _20260727191328_AuditApprovalId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ApprovalId",
                table: "AuditEvents",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ApprovalId",
                table: "AuditEvents");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "11.0.0-preview.6.26359.118");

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

                    b.Property<string>("SecretHash")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.HasKey("AgentId");

                    b.ToTable("Agents");
                });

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

                    b.HasIndex("CanonicalActionHash")
                        .IsUnique()
                        .HasDatabaseName("IX_Approvals_Pending_Hash")
                        .HasFilter("Status = 'Pending'");

                    b.HasIndex("CorrelationId");

                    b.HasIndex("Status");

                    b.ToTable("Approvals");
                });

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

                    b.Property<string>("PrevHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCode")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptDigest")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("SequenceNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TerminalOutcome")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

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

                    b.HasIndex("BootEpoch", "CapabilityId");

                    b.ToTable("AuditEvents");
                });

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

                    b.HasIndex("AcceptedReceiptId")
                        .IsUnique()
                        .HasFilter("AcceptedReceiptId IS NOT NULL");

                    b.HasIndex("State");

                    b.HasIndex("TerminalDeadlineUnixMilliseconds");

                    b.HasIndex("TerminalReceiptId")
                        .IsUnique()
                        .HasFilter("TerminalReceiptId IS NOT NULL");

                    b.HasIndex("BootEpoch", "CapabilityId")
                        .IsUnique();

                    b.ToTable("ExecutionLifecycles");
                });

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

                    b.ToTable("ExecutionSecurityEvidence");
                });

            modelBuilder.Entity("NorvaNo.GatewayServer.Persistence.FailoverEventEntity", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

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

                    b.HasIndex("AgentId", "ObservedAtUnixMs");

                    b.ToTable("FailoverEvents");
                });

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

                    b.ToTable("UsageRecords");
                });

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

                    b.HasKey("SessionId", "Model");

                    b.ToTable("UsageWatermarks");
                });
#pragma warning restore 612, 618
        }
    }
}
