using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class NominaTimbradoWorkflow : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ConfiguracionesNominaEmpleado");

            migrationBuilder.DropIndex(
                name: "IX_RecibosNominaTimbrados_InquilinoId_EmpleadoId_FechaInicialPago_FechaFinalPago_TipoNomina",
                table: "RecibosNominaTimbrados");

            migrationBuilder.DropColumn(
                name: "EsPrueba",
                table: "RecibosNominaTimbrados");

            migrationBuilder.DropColumn(
                name: "XmlTimbrado",
                table: "RecibosNominaTimbrados");

            migrationBuilder.AlterColumn<string>(
                name: "TipoNomina",
                table: "RecibosNominaTimbrados",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(450)",
                oldNullable: true);
        }
    }
}
