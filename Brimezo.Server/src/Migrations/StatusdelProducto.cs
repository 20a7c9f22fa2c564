/*
 * Up and Down mirror each other: Up adds a nullable date column to Productos and overwrites one
 * AspNetRoles row's ConcurrencyStamp, and Down drops that column and writes back the stamp Up
 * replaced.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211201185821_StatusdelProducto")]
    public partial class StatusdelProducto : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable lets existing product rows take NULL, so no default value is needed
            // when the column is added.
            migrationBuilder.AddColumn<DateTime>(
                name: "Fecha_de_Caudocidad",
                table: "Productos",
                type: "datetime2",
                nullable: true);

            // Only the ConcurrencyStamp column of the row whose Id equals the given key is
            // changed.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "45049948-878c-41b8-bc47-e65a06082f20");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored expiry date, and a later Up brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "Fecha_de_Caudocidad",
                table: "Productos");

            // This writes back the stamp value that Up overwrote, so this row returns to its state
            // before Up.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "40908543-fe6f-441f-9a45-63ad9cc2e64e");
        }
    }
}
