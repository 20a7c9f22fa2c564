/*
 * Rolls back the restaurant pilot schema by dropping its five restaurant tables, which discards
 * any rows they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class AddRestaurantLocalPilot : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables referenced by foreign keys must be dropped after the tables that reference
            // them, so keep this order when editing.
            migrationBuilder.DropTable("RestauranteEventos");
            migrationBuilder.DropTable("RestauranteLineas");
            migrationBuilder.DropTable("RestauranteComandas");
            migrationBuilder.DropTable("RestauranteCuentas");
            migrationBuilder.DropTable("RestauranteMesas");
        }
    }
}
