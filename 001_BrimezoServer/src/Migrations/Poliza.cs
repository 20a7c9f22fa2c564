/*
 * Undoes this migration by dropping its three tables, the link table first, and then writing a
 * fixed ConcurrencyStamp back onto one AspNetRoles row.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    public partial class Poliza : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the two tables it links, so neither is removed while this table still
            // refers to it.
            migrationBuilder.DropTable(
                name: "PolizaconMovimiento");

            migrationBuilder.DropTable(
                name: "MovimientoPoliza");

            migrationBuilder.DropTable(
                name: "PolizaContable");

            // Only the role row with this Id is touched; its stamp is set back to the literal
            // value given.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "0703ec8b-f95c-4c1a-873e-1293be093a4f");
        }
    }
}
