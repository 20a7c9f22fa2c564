/*
 * Rolls back the petty cash schema by dropping its three tables one after another, with no data
 * kept.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class CajaChicaModule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DropTable deletes the table along with all its rows, so rolling back loses any
            // stored freight guides.
            migrationBuilder.DropTable(
                name: "GuiasFlete");

            migrationBuilder.DropTable(
                name: "CajaChicaMovimientos");

            // Dropped last, after the other two tables are gone.
            migrationBuilder.DropTable(
                name: "CentrosCostos");
        }
    }
}
