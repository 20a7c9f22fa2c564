/*
 * Rolls back the print-agent schema change by dropping TrabajosImpresion, the one table its Up
 * creates; AgentesImpresion and SolicitudesVinculacionAgente are not its own and stay.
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
                name: "TrabajosImpresion");
        }
    }
}
