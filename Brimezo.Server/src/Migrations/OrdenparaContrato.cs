/*
 * Reverts a migration: drops the DetallePago foreign key and three tables, then the index and
 * column, and resets one role's concurrency stamp.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    public partial class OrdenparaContrato : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, since DetallePago still references OrdenParaContrato and the table
            // drop would otherwise fail.
            migrationBuilder.DropForeignKey(
                name: "FK_DetallePago_OrdenParaContrato_OrdenParaContratoId",
                table: "DetallePago");

            migrationBuilder.DropTable(
                name: "OrdenParaContrato");

            migrationBuilder.DropTable(
                name: "ParcialidadesCarrito");

            migrationBuilder.DropTable(
                name: "CarritoContrato");

            // The index covers OrdenParaContratoId, so it goes before the column.
            migrationBuilder.DropIndex(
                name: "IX_DetallePago_OrdenParaContratoId",
                table: "DetallePago");

            migrationBuilder.DropColumn(
                name: "OrdenParaContratoId",
                table: "DetallePago");

            // Finds the role row by Id and writes back its earlier stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "dfd87480-37de-444b-a6c4-21d5239e5b3b");
        }
    }
}
