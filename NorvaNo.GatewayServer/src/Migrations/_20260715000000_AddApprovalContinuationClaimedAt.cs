/*
 * Adds a nullable DateTimeOffset column, ContinuationClaimedAt, to Approvals, stored as TEXT like
 * the other timestamps there. Existing rows receive NULL because no default is given. Down drops
 * the column, discarding any values written to it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorvaNo.GatewayServer.Persistence;

#nullable disable

namespace NorvaNo.GatewayServer.Migrations
{
    /// <summary>
    /// Adds the nullable <c>ContinuationClaimedAt</c> column to <c>Approvals</c>; the model of
    /// 20260718095530_ExecutorAuditClosure already holds it.
    /// </summary>
    [DbContext(typeof(GatewayDbContext))]
    [Migration("20260715000000_AddApprovalContinuationClaimedAt")]
    public class _20260715000000_AddApprovalContinuationClaimedAt : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ContinuationClaimedAt",
                table: "Approvals",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ContinuationClaimedAt",
                table: "Approvals");
        }
    }
}
