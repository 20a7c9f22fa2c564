/*
 * Rolls the schema back by running each MigrationBuilder drop in the order written. Dropping a
 * table or column also deletes the data stored in it, so the rollback cannot be undone without
 * that data. The drops are ordered: tables that refer to other tables come before the tables they
 * refer to, and indexes come before the columns they cover.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddWhatsAppEmbarques : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This column is in neither of the indexes dropped below, so removing it first does
            // not conflict with them.
            migrationBuilder.DropColumn(
                name: "DescargaDespachoUtc",
                table: "OrdenTrabajoInteracciones");

            // The audit and link tables are dropped before Embarques, so any foreign keys they
            // hold toward it are removed with them before their target disappears.
            migrationBuilder.DropTable(
                name: "EmbarqueAuditorias");

            migrationBuilder.DropTable(
                name: "EmbarqueVinculos");

            migrationBuilder.DropTable(
                name: "WhatsAppConversaciones");

            // Embarques goes before EmbarqueAnalisis, matching the dependent-first order used
            // above.
            migrationBuilder.DropTable(
                name: "Embarques");

            migrationBuilder.DropTable(
                name: "EmbarqueAnalisis");

            // This index covers EstadoAdjunto, DescargaSiguienteUtc and DescargaReservaUtc. It
            // must go before those columns, because some providers, such as SQL Server, refuse to
            // drop a column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_OrdenTrabajoInteracciones_EstadoAdjunto_DescargaSiguienteUtc_DescargaReservaUtc",
                table: "OrdenTrabajoInteracciones");

            // This index spans OrigenInquilinoId, WhatsAppInstancia and MensajeExternoId, which
            // are all dropped further down.
            migrationBuilder.DropIndex(
                name: "IX_OrdenTrabajoInteracciones_OrigenInquilinoId_WhatsAppInstancia_MensajeExternoId",
                table: "OrdenTrabajoInteracciones");

            // Dropping this column discards the attachment bytes stored in each row.
            migrationBuilder.DropColumn(
                name: "ArchivoBytes",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "ArchivoSha256",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "DescargaError",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "DescargaIntentos",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "DescargaReservaId",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "DescargaReservaUtc",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "DescargaSiguienteUtc",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "EstadoAdjunto",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "FechaProveedorUtc",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "MensajeExternoId",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "ModificadoUtc",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "OrigenInquilinoId",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "RecibidoUtc",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "WhatsAppChatId",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "WhatsAppCuentaKey",
                table: "OrdenTrabajoInteracciones");

            migrationBuilder.DropColumn(
                name: "WhatsAppInstancia",
                table: "OrdenTrabajoInteracciones");
        }
    }
}
