/*
 * Reverses a schema change by removing, in order, two foreign keys, the tool and tool-movement
 * tables, three indexes, and then the columns those keys and indexes covered on
 * TransaccionArticulos, Entregas and Direcciones, plus the coordinate columns on Direcciones.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class ProyectoVisitasHerramientasGPS : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped first because their ProyectoId and EntregaId columns
            // are removed further down, and a column still bound by a constraint cannot be
            // dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Entregas_Proyectos_ProyectoId",
                table: "Entregas");

            migrationBuilder.DropForeignKey(
                name: "FK_TransaccionArticulos_Entregas_EntregaId",
                table: "TransaccionArticulos");

            // HerramientaMovimientos is dropped before Herramientas.
            migrationBuilder.DropTable(
                name: "HerramientaMovimientos");

            migrationBuilder.DropTable(
                name: "Herramientas");

            // These indexes sit on EntregaId and ProyectoId, so they go before those columns. The
            // composite index also spans InquilinoId, which is kept, so it needs its own drop.
            migrationBuilder.DropIndex(
                name: "IX_TransaccionArticulos_EntregaId",
                table: "TransaccionArticulos");

            migrationBuilder.DropIndex(
                name: "IX_Entregas_InquilinoId_ProyectoId",
                table: "Entregas");

            migrationBuilder.DropIndex(
                name: "IX_Entregas_ProyectoId",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "EntregaId",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "FirmaAlmacenArchivoId",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "FirmaInstaladorArchivoId",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "MaterialAplicado",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "NombreRecibe",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "ProyectoId",
                table: "Entregas");

            // Latitud and Longitud carry no key or index here, so they drop without any earlier
            // step.
            migrationBuilder.DropColumn(
                name: "Latitud",
                table: "Direcciones");

            migrationBuilder.DropColumn(
                name: "Longitud",
                table: "Direcciones");
        }
    }
}
