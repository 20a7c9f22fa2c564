/*
 * Rolls back the print-agent schema change by dropping its three tables in a fixed order, with
 * AgentesImpresion last.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddPrintAgents : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropTable(
                name: "SolicitudesVinculacionAgente");

            migrationBuilder.DropTable(
                name: "TrabajosImpresion");

            migrationBuilder.DropTable(
                name: "AgentesImpresion");
        }
    }
}
