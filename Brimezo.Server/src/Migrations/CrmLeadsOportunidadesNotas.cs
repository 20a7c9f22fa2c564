/*
 * Undoes a schema change by first dropping three whole tables, then removing the link columns that
 * existing tables gained, each after the index built on it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class CrmLeadsOportunidadesNotas : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "Leads");

            migrationBuilder.DropTable(name: "NotasCliente");

            migrationBuilder.DropTable(name: "Oportunidades");

            // Each index is dropped before its column because SQL Server refuses to drop a column
            // that an index still depends on.
            migrationBuilder.DropIndex(name: "IX_Pendientes_OrdenId", table: "Pendientes");

            migrationBuilder.DropIndex(name: "IX_Ordenes_OportunidadId", table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "OrdenId",
                table: "Pendientes");

            migrationBuilder.DropColumn(
                name: "OportunidadId",
                table: "Ordenes");

            // This column has no index dropped beforehand, so it is removed directly.
            migrationBuilder.DropColumn(
                name: "PropietarioUserId",
                table: "Clientes");
        }
    }
}
