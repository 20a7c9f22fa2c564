/*
 * Undoes the import-receipt schema change by dropping three tables, each drop running after the
 * one above it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class ReciboImportacion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "RecibosImportacionFotos");

            migrationBuilder.DropTable(
                name: "RecibosImportacionPaquetes");

            // Keep this drop last of the three, after the two tables named after it.
            migrationBuilder.DropTable(
                name: "RecibosImportacion");
        }
    }
}
