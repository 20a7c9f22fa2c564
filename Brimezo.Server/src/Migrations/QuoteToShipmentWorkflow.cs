/*
 * Tears down the fulfilment schema in dependency order: the foreign key from TransaccionArticulos
 * goes first, then the four tables, then the indexes, then the columns those indexes covered.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class QuoteToShipmentWorkflow : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before any table so that EnviosOrden, which this key references, can be
            // removed, because SQL Server rejects dropping a table that a foreign key still
            // references.
            migrationBuilder.DropForeignKey(
                name: "FK_TransaccionArticulos_EnviosOrden_EnvioOrdenId",
                table: "TransaccionArticulos");

            migrationBuilder.DropTable(
                name: "EnviosOrdenLineas");

            migrationBuilder.DropTable(
                name: "EventosOrden");

            migrationBuilder.DropTable(
                name: "ReservasInventarioOrden");

            migrationBuilder.DropTable(
                name: "EnviosOrden");

            // SQL Server refuses to drop a column that an index still covers, so this index must
            // go before EnvioOrdenId is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_TransaccionArticulos_EnvioOrdenId",
                table: "TransaccionArticulos");

            // Removed for the same reason, ahead of the EstadoCumplimiento column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Ordenes_InquilinoId_EstadoCumplimiento",
                table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "EnvioOrdenId",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "EstadoCumplimiento",
                table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "FechaEntregaReal",
                table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "FechaEnvio",
                table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "RowVersion",
                table: "Ordenes");
        }
    }
}
