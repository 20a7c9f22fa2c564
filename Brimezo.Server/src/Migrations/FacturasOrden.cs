/*
 * Undoes this schema migration on rollback: it drops two tables and writes an earlier concurrency
 * stamp back onto one stored role row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class FacturasOrden : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FacturaOrden");

            migrationBuilder.DropTable(
                name: "Ingresos");

            // Only the ConcurrencyStamp column of the AspNetRoles row whose Id matches is
            // rewritten; the role's other columns keep their current values.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "6bbbeaad-8b8d-4b62-84e8-e5fd513b44ee");
        }
    }
}
