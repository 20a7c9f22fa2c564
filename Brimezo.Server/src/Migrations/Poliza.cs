/*
 * Undoes this migration by dropping the one link table its Up creates; the two tables it links
 * were there before Up and stay.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    public partial class Poliza : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PolizaconMovimiento");
        }
    }
}
