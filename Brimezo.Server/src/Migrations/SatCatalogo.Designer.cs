using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;
using Brimezo.Shared;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class SatCatalogo : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Aduana");

            migrationBuilder.DropTable(
                name: "Caducidadfolios");

            migrationBuilder.DropTable(
                name: "Codigopostal");

            migrationBuilder.DropTable(
                name: "Numpedimentoaduana");

            migrationBuilder.DropTable(
                name: "Pais");

            migrationBuilder.DropTable(
                name: "Patenteaduanal");

            migrationBuilder.DropTable(
                name: "Tasaocuota");

            migrationBuilder.DropTable(
                name: "Tipodecomprobante");

            migrationBuilder.DropTable(
                name: "Tipofactor");

            migrationBuilder.DropTable(
                name: "Tiporelacion");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "e7c71289-bcde-4e60-80bc-b1d95bb3eab4");
        }
    }
}
