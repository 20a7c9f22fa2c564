/*
 * Rolling back this migration drops the RecibosNominaTimbrados table through its Down step.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class ReciboNominaTimbrado : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it.
            migrationBuilder.DropTable(
                name: "RecibosNominaTimbrados");
        }
    }
}
