/*
 * Adds a nullable IdempotencyKey GUID to stock-item transactions, enforces that each tenant uses a
 * key only once, and overwrites one role's concurrency stamp. Down undoes each step in reverse
 * order.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260517201558_TransaccionIdempotencyKey")]
    public partial class TransaccionIdempotencyKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows and writers that send no key need no value.
            migrationBuilder.AddColumn<Guid>(
                name: "IdempotencyKey",
                table: "TransaccionArticulos",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "d36d10f9-24f3-40ad-b81b-c7e799c5243e");

            // The filter leaves NULL keys out of the index. Without it, SQL Server would treat
            // NULLs as equal and allow only one keyless transaction per tenant.
            migrationBuilder.CreateIndex(
                name: "IX_TransaccionArticulos_InquilinoId_IdempotencyKey",
                table: "TransaccionArticulos",
                columns: new[] { "InquilinoId", "IdempotencyKey" },
                unique: true,
                filter: "[IdempotencyKey] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it covers the column removed next, and SQL Server
            // refuses to drop an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_TransaccionArticulos_InquilinoId_IdempotencyKey",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                table: "TransaccionArticulos");

            // Writes the stamp value that Down restores for the same role row Up changed.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "15a057db-5c83-4043-a8b6-2453b5c92c92");
        }
    }
}
