using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class Reportes : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Columna");

            migrationBuilder.DropTable(
                name: "ElementoR");

            migrationBuilder.DropTable(
                name: "TicketVenta");

            migrationBuilder.DropTable(
                name: "Renglon");

            migrationBuilder.DropTable(
                name: "ReporteGenericoDB");

            migrationBuilder.DropTable(
                name: "Elemento");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "81a82162-62d0-44c6-8edf-4ff487fe0eae");
        }
    }
}
