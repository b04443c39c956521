/*
 * Creates the gateway's SQLite schema from an empty database: ten tables for agents, approvals,
 * audit events, chat sessions, messages and files, failover events, proposed actions, usage
 * records and per-session usage watermarks, followed by their indexes. Up creates every table
 * before any index, because each CreateIndex names a table that must already exist. No foreign
 * keys are declared, so columns such as ChatMessages.SessionId or ProposedActions.MessageId link
 * rows by value only, and nothing in the schema stops a row from pointing at a missing parent.
 * Down drops the same ten tables in the reverse order of creation, and their indexes go with them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaNo.GatewayServer.Persistence;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    /// <summary>
    /// The base tables that 20260711140900_AddChatMessageUsage builds on: its model without the
    /// usage columns it adds.
    /// </summary>
    [DbContext(typeof(GatewayDbContext))]
    [Migration("20260701000000_InitialCreate")]
    public class _20260701000000_InitialCreate : Migration
    {
        /// <summary>
        /// The types given here are SQLite storage types: DateTimeOffset and decimal values are
        /// stored as TEXT, and bool and long values as INTEGER. SQLite does not enforce the
        /// maxLength values, so a longer string is still stored unless something above the database
        /// rejects it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per agent, keyed by an AgentId of up to 128 characters. IsEnabled is stored
            // as INTEGER 0 or 1. Every column is NOT NULL, so an insert must supply a name and a
            // secret hash along with the id.
            migrationBuilder.CreateTable(
                name: "Agents",
                columns: table => new
                {
                    AgentId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    SecretHash = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Agents", x => x.AgentId);
                });

            // One row per approval, keyed by ApprovalId. Status is free text of up to 32
            // characters, and the filtered index at the end of Up compares it against the exact
            // string 'Pending'. The *Json columns hold serialised JSON as plain TEXT, so the
            // database never checks their structure. CanonicalActionHash is NOT NULL here, which
            // means every row takes part in the pending-uniqueness rule.
            migrationBuilder.CreateTable(
                name: "Approvals",
                columns: table => new
                {
                    ApprovalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AccessGrantJson = table.Column<string>(type: "TEXT", nullable: true),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    AgentId = table.Column<string>(type: "TEXT", nullable: true),
                    CanonicalActionHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    CanonicalisedArgumentsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    HostTrustScore = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginChannel = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    OriginSender = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    OriginTriggerSource = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PolicyReasonCodesJson = table.Column<string>(type: "TEXT", nullable: true),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ResolutionReason = table.Column<string>(type: "TEXT", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Tool = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Approvals", x => x.ApprovalId);
                });

            // One row per audit event, keyed by EventId. SequenceNumber is made unique by an index
            // below, which gives every event a distinct position in order. PrevHash and EventHash
            // are both nullable, so a row may carry neither value.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    EventId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: true),
                    AgentId = table.Column<string>(type: "TEXT", nullable: true),
                    CanonicalActionHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    EventHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    OriginChannel = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    OriginSender = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    OriginTriggerSource = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PrevHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    SequenceNumber = table.Column<long>(type: "INTEGER", nullable: false),
                    Timestamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Tool = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEvents", x => x.EventId);
                });

            // MessageId is nullable while SessionId is required, so a file row always names a
            // session but need not name a message. FileId has no maxLength, unlike most other key
            // columns.
            migrationBuilder.CreateTable(
                name: "ChatFiles",
                columns: table => new
                {
                    FileId = table.Column<string>(type: "TEXT", nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    MessageId = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    StoragePath = table.Column<string>(type: "TEXT", nullable: false),
                    UploadedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatFiles", x => x.FileId);
                });

            // Role is limited to 16 characters and CorrelationId is optional. SessionId and
            // Timestamp are indexed separately below, not as a pair.
            migrationBuilder.CreateTable(
                name: "ChatMessages",
                columns: table => new
                {
                    MessageId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Role = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Timestamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatMessages", x => x.MessageId);
                });

            // All override columns are nullable, except OpenClawModelOverridePendingApply, which
            // is a NOT NULL flag stored as INTEGER. An insert therefore has to give it a value,
            // while the override strings may stay NULL.
            migrationBuilder.CreateTable(
                name: "ChatSessions",
                columns: table => new
                {
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AgentId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    FastModeOverride = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    HermesSessionId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    LastMessageAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    OpenClawModelOverride = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    OpenClawModelOverridePendingApply = table.Column<bool>(type: "INTEGER", nullable: false),
                    OpenClawSessionKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ThinkingLevelOverride = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    Title = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatSessions", x => x.SessionId);
                });

            // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY AUTOINCREMENT
            // column, so SQLite does not reuse ids even after rows are deleted. Times are stored
            // as Unix milliseconds in INTEGER, so range filters on ObservedAtUnixMs compare
            // numbers, not text.
            migrationBuilder.CreateTable(
                name: "FailoverEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgentId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DedupKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FailureReason = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    FromModel = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    ObservedAtUnixMs = table.Column<long>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    ToModel = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FailoverEvents", x => x.Id);
                });

            // Each proposed action must name a MessageId, and ApprovalId stays NULL until one is
            // set. Tool and Action are capped at 64 characters, unlike the same columns in
            // Approvals, which have no cap.
            migrationBuilder.CreateTable(
                name: "ProposedActions",
                columns: table => new
                {
                    ActionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Action = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ApprovalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ArgumentsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CanonicalActionHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    MessageId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Tool = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProposedActions", x => x.ActionId);
                });

            // Holds one row per observed usage sample, with an autoincrement id. The four token
            // counts are NOT NULL longs. ReportedCostUsd is a nullable decimal stored as TEXT, so
            // NULL and 0 remain different values.
            migrationBuilder.CreateTable(
                name: "UsageRecords",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgentId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CacheReadTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CacheWriteTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    InputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    Model = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    ObservedAtUnixMs = table.Column<long>(type: "INTEGER", nullable: false),
                    OutputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    Provider = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    ReportedCostUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageRecords", x => x.Id);
                });

            // Holds one running total per session and model. The composite key below allows, for
            // example, rows ("s1", "m1") and ("s1", "m2") to sit side by side. A second insert of
            // ("s1", "m1") fails with a primary key violation, so updates to that pair must go to
            // the existing row.
            migrationBuilder.CreateTable(
                name: "UsageWatermarks",
                columns: table => new
                {
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Model = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    CumulativeCacheReadTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CumulativeCacheWriteTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CumulativeInputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CumulativeOutputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CumulativeReportedCostUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                    UpdatedAtUnixMs = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageWatermarks", x => new { x.SessionId, x.Model });
                });

            // Non-unique lookup indexes: many approvals may share a CorrelationId or a Status.
            migrationBuilder.CreateIndex(
                name: "IX_Approvals_CorrelationId",
                table: "Approvals",
                column: "CorrelationId");

            migrationBuilder.CreateIndex(
                name: "IX_Approvals_Status",
                table: "Approvals",
                column: "Status");

            // This is a partial unique index: uniqueness holds only among rows whose Status is
            // exactly 'Pending'. For example, a second Pending row with hash H fails to insert
            // while the first is still Pending. Once the first row's Status changes to any other
            // text, a new Pending row with H is accepted. Rows with other statuses may repeat a
            // hash freely.
            migrationBuilder.CreateIndex(
                name: "IX_Approvals_Pending_Hash",
                table: "Approvals",
                column: "CanonicalActionHash",
                unique: true,
                filter: "Status = 'Pending'");

            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_CorrelationId",
                table: "AuditEvents",
                column: "CorrelationId");

            // Unique, so inserting two audit events with the same SequenceNumber fails at the
            // database.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_SequenceNumber",
                table: "AuditEvents",
                column: "SequenceNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_Timestamp",
                table: "AuditEvents",
                column: "Timestamp");

            // A file row with a NULL MessageId is still stored in this index.
            migrationBuilder.CreateIndex(
                name: "IX_ChatFiles_MessageId",
                table: "ChatFiles",
                column: "MessageId");

            migrationBuilder.CreateIndex(
                name: "IX_ChatFiles_SessionId",
                table: "ChatFiles",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_SessionId",
                table: "ChatMessages",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_ChatMessages_Timestamp",
                table: "ChatMessages",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_ChatSessions_CreatedAt",
                table: "ChatSessions",
                column: "CreatedAt");

            // Unique: a second failover event with an existing DedupKey fails to insert, so the
            // same observation cannot be recorded twice.
            migrationBuilder.CreateIndex(
                name: "IX_FailoverEvents_DedupKey",
                table: "FailoverEvents",
                column: "DedupKey",
                unique: true);

            // The index leads with AgentId, so it serves queries for one agent over a time range.
            // A query that filters on ObservedAtUnixMs alone cannot seek through it.
            migrationBuilder.CreateIndex(
                name: "IX_FailoverEvents_AgentId_ObservedAtUnixMs",
                table: "FailoverEvents",
                columns: new[] { "AgentId", "ObservedAtUnixMs" });

            migrationBuilder.CreateIndex(
                name: "IX_ProposedActions_MessageId",
                table: "ProposedActions",
                column: "MessageId");

            // Serves time-range scans across all usage rows. The two composite indexes below add a
            // leading model or session filter in front of the same time column.
            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_ObservedAtUnixMs",
                table: "UsageRecords",
                column: "ObservedAtUnixMs");

            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_Model_ObservedAtUnixMs",
                table: "UsageRecords",
                columns: new[] { "Model", "ObservedAtUnixMs" });

            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_SessionId_ObservedAtUnixMs",
                table: "UsageRecords",
                columns: new[] { "SessionId", "ObservedAtUnixMs" });
        }

        /// <summary>
        /// Rolling back removes every table and all data in them. The order is the exact reverse of
        /// Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UsageWatermarks");

            migrationBuilder.DropTable(
                name: "UsageRecords");

            migrationBuilder.DropTable(
                name: "ProposedActions");

            migrationBuilder.DropTable(
                name: "FailoverEvents");

            migrationBuilder.DropTable(
                name: "ChatSessions");

            migrationBuilder.DropTable(
                name: "ChatMessages");

            migrationBuilder.DropTable(
                name: "ChatFiles");

            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "Approvals");

            migrationBuilder.DropTable(
                name: "Agents");
        }
    }
}
