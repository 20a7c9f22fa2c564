/*
 * Down undoes the purchase reconciliation schema in dependency order. It first releases the
 * foreign key from CuentasPorPagar, then drops the dependent reconciliation and invoice tables,
 * with FacturasProveedor dropped last. Finally it removes the indexes and columns that were added
 * to CuentasPorPagar and Ordenes. Any data in these tables and columns is permanently lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchaseReconciliationCore : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint tying CuentasPorPagar.FacturaProveedorId to FacturasProveedor must go
            // first, or dropping FacturasProveedor below would fail while rows still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_CuentasPorPagar_FacturasProveedor_FacturaProveedorId",
                table: "CuentasPorPagar");

            migrationBuilder.DropTable(
                name: "AuditoriasCompra");

            migrationBuilder.DropTable(
                name: "ConfiguracionesConciliacionCompra");

            migrationBuilder.DropTable(
                name: "DevolucionesProveedorMetadata");

            migrationBuilder.DropTable(
                name: "DiferenciasConciliacionCompra");

            migrationBuilder.DropTable(
                name: "FacturasProveedorLineas");

            migrationBuilder.DropTable(
                name: "FacturasProveedorOrdenes");

            migrationBuilder.DropTable(
                name: "FacturasProveedorRecepciones");

            migrationBuilder.DropTable(
                name: "PagosProveedor");

            // ConciliacionesCompra and FacturasProveedor come after the tables dropped above, so
            // any table referencing them is already gone when they are dropped.
            migrationBuilder.DropTable(
                name: "ConciliacionesCompra");

            migrationBuilder.DropTable(
                name: "FacturasProveedor");

            // Indexes are removed before the columns they cover, because some providers refuse to
            // drop a column that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_CuentasPorPagar_FacturaProveedorId",
                table: "CuentasPorPagar");

            migrationBuilder.DropIndex(
                name: "IX_CuentasPorPagar_InquilinoId_FacturaProveedorId",
                table: "CuentasPorPagar");

            migrationBuilder.DropIndex(
                name: "IX_CuentasPorPagar_InquilinoId_IdempotencyKey",
                table: "CuentasPorPagar");

            // Dropping a column discards its stored values, and restoring the column later will
            // not bring them back.
            migrationBuilder.DropColumn(
                name: "EstadoFinancieroCompra",
                table: "Ordenes");

            migrationBuilder.DropColumn(
                name: "Estado",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "FacturaProveedorId",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "FechaLiquidacion",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "FechaVencimiento",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "InquilinoId",
                table: "CuentasPorPagar");

            migrationBuilder.DropColumn(
                name: "ProveedorClienteId",
                table: "CuentasPorPagar");

            // With RowVersion gone, CuentasPorPagar rows lose the column that carried a per-row
            // version value.
            migrationBuilder.DropColumn(
                name: "RowVersion",
                table: "CuentasPorPagar");
        }
    }
}
