/*
 * Undoes the migration by dropping Pendientes, then ServicioPagos, then ServiciosRecurrentes, one
 * table per call.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations;

/// <inheritdoc />
public partial class PendientesServiciosRecurrentes : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "Pendientes");

        migrationBuilder.DropTable(
            name: "ServicioPagos");

        // Dropped last, so any foreign keys from the two earlier tables to it are already gone.
        migrationBuilder.DropTable(
            name: "ServiciosRecurrentes");
    }
}
