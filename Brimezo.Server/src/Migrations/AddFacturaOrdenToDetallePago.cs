/*
 * Adds an optional FacturaOrdenId link from DetallePago rows to FacturaOrden, indexes that link
 * and FacturaOrden's FacturaId and OrdenId columns, and enforces the link with a foreign key. Down
 * undoes each step in reverse dependency order. It also swaps one seeded role's concurrency stamp
 * and swaps it back on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260507031537_AddFacturaOrdenToDetallePago")]
    public partial class AddFacturaOrdenToDetallePago : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing DetallePago rows stay valid and simply hold null until linked.
            migrationBuilder.AddColumn<Guid>(
                name: "FacturaOrdenId",
                table: "DetallePago",
                type: "uniqueidentifier",
                nullable: true);

            // Replaces the seeded role's stamp; Down writes the earlier value back.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "bff03b56-db48-43c4-a3ac-5e6b75f4d53b");

            // Lookups of FacturaOrden rows by FacturaId or OrdenId get their own indexes.
            migrationBuilder.CreateIndex(
                name: "IX_FacturaOrden_FacturaId",
                table: "FacturaOrden",
                column: "FacturaId");

            migrationBuilder.CreateIndex(
                name: "IX_FacturaOrden_OrdenId",
                table: "FacturaOrden",
                column: "OrdenId");

            // Built before the foreign key below that uses this column.
            migrationBuilder.CreateIndex(
                name: "IX_DetallePago_FacturaOrdenId",
                table: "DetallePago",
                column: "FacturaOrdenId");

            // Null values pass the key; any non-null value must match an existing FacturaOrden
            // row.
            migrationBuilder.AddForeignKey(
                name: "FK_DetallePago_FacturaOrden_FacturaOrdenId",
                table: "DetallePago",
                column: "FacturaOrdenId",
                principalTable: "FacturaOrden",
                principalColumn: "FacturaOrdenId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, since the key depends on the column removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_DetallePago_FacturaOrden_FacturaOrdenId",
                table: "DetallePago");

            migrationBuilder.DropIndex(
                name: "IX_FacturaOrden_FacturaId",
                table: "FacturaOrden");

            migrationBuilder.DropIndex(
                name: "IX_FacturaOrden_OrdenId",
                table: "FacturaOrden");

            migrationBuilder.DropIndex(
                name: "IX_DetallePago_FacturaOrdenId",
                table: "DetallePago");

            // Removed last among schema steps, after its key and index; any stored links are lost.
            migrationBuilder.DropColumn(
                name: "FacturaOrdenId",
                table: "DetallePago");

            // Restores the stamp Up replaced.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caaabcf0-3216-483a-8f14-cfe7fb758ce8");
        }
    }
}
