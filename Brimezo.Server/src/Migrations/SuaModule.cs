/*
 * Undoes the SuaModule schema change: Down drops nine tables one after another, then removes the
 * RegistroPatronalId column from Personas.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class SuaModule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row stored in it, so this rollback discards that
            // data rather than keeping it.
            migrationBuilder.DropTable(
                name: "CuotasImssEmpleado");

            migrationBuilder.DropTable(
                name: "MovimientosAfiliatorios");

            migrationBuilder.DropTable(
                name: "PrimasRiesgoTrabajo");

            migrationBuilder.DropTable(
                name: "SalariosMinimos");

            migrationBuilder.DropTable(
                name: "TarifasCesantiaVejez");

            migrationBuilder.DropTable(
                name: "ValoresInfonavit");

            migrationBuilder.DropTable(
                name: "ValoresUma");

            migrationBuilder.DropTable(
                name: "PeriodosSua");

            migrationBuilder.DropTable(
                name: "RegistrosPatronales");

            // Only this column is removed; the Personas table and its other columns stay, so
            // existing people remain after the rollback.
            migrationBuilder.DropColumn(
                name: "RegistroPatronalId",
                table: "Personas");
        }
    }
}
