/*
 * Links bank transactions to journal entries and makes a journal entry line's order optional. Up
 * adds a nullable PolizaContableId column to MovimientosBancarios, with an index and a foreign key
 * to PolizaContable. It then makes MovimientoPoliza.OrdenId nullable and rebuilds that column's
 * foreign key so that deleting an order sets it to null. Down undoes each step in reverse order.
 * In both directions, constraints are removed before the columns they cover are changed or
 * dropped.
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
    [Migration("20260708064303_PolizasConciliacionBancaria")]
    public partial class PolizasConciliacionBancaria : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existing constraint is dropped first because its column is changed below and the
            // constraint comes back with a different delete rule.
            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_Ordenes_OrdenId",
                table: "MovimientoPoliza");

            // Nullable, so existing bank transactions stay valid with no linked journal entry.
            migrationBuilder.AddColumn<Guid>(
                name: "PolizaContableId",
                table: "MovimientosBancarios",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AlterColumn<Guid>(
                name: "OrdenId",
                table: "MovimientoPoliza",
                type: "uniqueidentifier",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.CreateIndex(
                name: "IX_MovimientosBancarios_PolizaContableId",
                table: "MovimientosBancarios",
                column: "PolizaContableId");

            // SetNull needs a nullable column, so this must run after the AlterColumn above.
            migrationBuilder.AddForeignKey(
                name: "FK_MovimientoPoliza_Ordenes_OrdenId",
                table: "MovimientoPoliza",
                column: "OrdenId",
                principalTable: "Ordenes",
                principalColumn: "OrdenId",
                onDelete: ReferentialAction.SetNull);

            // The link is optional, because PolizaContableId is nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_MovimientosBancarios_PolizaContable_PolizaContableId",
                table: "MovimientosBancarios",
                column: "PolizaContableId",
                principalTable: "PolizaContable",
                principalColumn: "PolizaContableId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped before their columns are altered or removed.
            migrationBuilder.DropForeignKey(
                name: "FK_MovimientoPoliza_Ordenes_OrdenId",
                table: "MovimientoPoliza");

            migrationBuilder.DropForeignKey(
                name: "FK_MovimientosBancarios_PolizaContable_PolizaContableId",
                table: "MovimientosBancarios");

            // SQL Server will not drop a column that an index still references, so the index goes
            // first.
            migrationBuilder.DropIndex(
                name: "IX_MovimientosBancarios_PolizaContableId",
                table: "MovimientosBancarios");

            migrationBuilder.DropColumn(
                name: "PolizaContableId",
                table: "MovimientosBancarios");

            migrationBuilder.AlterColumn<Guid>(
                name: "OrdenId",
                table: "MovimientoPoliza",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Restores cascade delete, so deleting an order again removes its journal entry lines.
            migrationBuilder.AddForeignKey(
                name: "FK_MovimientoPoliza_Ordenes_OrdenId",
                table: "MovimientoPoliza",
                column: "OrdenId",
                principalTable: "Ordenes",
                principalColumn: "OrdenId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
