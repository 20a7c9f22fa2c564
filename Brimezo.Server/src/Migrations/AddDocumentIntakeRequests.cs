/*
 * Reverting this migration through Entity Framework Core calls Down, which drops the
 * DocumentIntakeRequests table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddDocumentIntakeRequests : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all its stored rows.
            migrationBuilder.DropTable(
                name: "DocumentIntakeRequests");
        }
    }
}
