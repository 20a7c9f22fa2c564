/*
 * Rolls the inventory schema back in dependency order. Foreign keys go first, then the stock, lot
 * and receipt tables, then indexes, then the added columns, then the earlier column types, and
 * last the required cascade link from transaction lines to cart items. Each step clears what would
 * block the next, because SQL Server will not drop a table that a foreign key still references, or
 * alter or drop a column that a constraint or index still covers.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class InventoryFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This link is removed even though one with the same name is added back at the end.
            // ArticuloId cannot be altered to non-nullable while a foreign key constraint sits on
            // it.
            migrationBuilder.DropForeignKey(
                name: "FK_DetalleDeTransaccionArticulos_ArticuloCarritos_ArticuloId",
                table: "DetalleDeTransaccionArticulos");

            // Removing this constraint first lets LotesSeriales be dropped below. The LoteSerialId
            // column it uses is dropped later, once its index is gone too.
            migrationBuilder.DropForeignKey(
                name: "FK_DetalleDeTransaccionArticulos_LotesSeriales_LoteSerialId",
                table: "DetalleDeTransaccionArticulos");

            migrationBuilder.DropForeignKey(
                name: "FK_DetalleDeTransaccionArticulos_Productos_ProductoId",
                table: "DetalleDeTransaccionArticulos");

            migrationBuilder.DropForeignKey(
                name: "FK_Productos_Contenedores_ContenedorDefaultId",
                table: "Productos");

            migrationBuilder.DropTable(
                name: "RecepcionMetadatas");

            migrationBuilder.DropTable(
                name: "StockLotes");

            migrationBuilder.DropTable(
                name: "StockProductos");

            // This table is dropped only after the foreign key from transaction lines to it has
            // been removed.
            migrationBuilder.DropTable(
                name: "LotesSeriales");

            // Indexes come off before their columns, since SQL Server will not drop a column an
            // index still uses. The InquilinoId, Fecha and Folio columns covered here are all
            // dropped below.
            migrationBuilder.DropIndex(
                name: "IX_TransaccionArticulos_InquilinoId_Fecha",
                table: "TransaccionArticulos");

            migrationBuilder.DropIndex(
                name: "IX_TransaccionArticulos_InquilinoId_Folio",
                table: "TransaccionArticulos");

            migrationBuilder.DropIndex(
                name: "IX_Productos_ContenedorDefaultId",
                table: "Productos");

            migrationBuilder.DropIndex(
                name: "IX_DetalleDeTransaccionArticulos_LoteSerialId",
                table: "DetalleDeTransaccionArticulos");

            migrationBuilder.DropIndex(
                name: "IX_DetalleDeTransaccionArticulos_ProductoId",
                table: "DetalleDeTransaccionArticulos");

            // Dropping columns discards their stored values, and reapplying the migration does not
            // bring those values back.
            migrationBuilder.DropColumn(
                name: "Cancelada",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "Comentarios",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "Fecha",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "Folio",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "InquilinoId",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "UsuarioId",
                table: "TransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "ContenedorDefaultId",
                table: "Productos");

            migrationBuilder.DropColumn(
                name: "TrackingMode",
                table: "Productos");

            // LoteSerialId and ProductoId can only be dropped because their foreign keys and
            // indexes were removed above.
            migrationBuilder.DropColumn(
                name: "CostoUnitario",
                table: "DetalleDeTransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "LoteSerialId",
                table: "DetalleDeTransaccionArticulos");

            migrationBuilder.DropColumn(
                name: "ProductoId",
                table: "DetalleDeTransaccionArticulos");

            // Quantities go back to whole numbers, so a stored 2.50 loses its fractional part in
            // the conversion.
            migrationBuilder.AlterColumn<int>(
                name: "Cantidad",
                table: "DetalleDeTransaccionArticulos",
                type: "int",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(18,2)");

            // ArticuloId becomes a required column again, with a default value supplied. This must
            // happen before the cascade foreign key at the end is recreated.
            migrationBuilder.AlterColumn<Guid>(
                name: "ArticuloId",
                table: "DetalleDeTransaccionArticulos",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Sets one seeded role's ConcurrencyStamp back to its earlier seed value, so the seed
            // data matches the reverted model.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "565bea54-9493-4c58-92e9-4078ef304b4a");

            // Recreated last, once ArticuloId is required again. With cascade delete, deleting a
            // cart item also deletes the transaction lines that point to it.
            migrationBuilder.AddForeignKey(
                name: "FK_DetalleDeTransaccionArticulos_ArticuloCarritos_ArticuloId",
                table: "DetalleDeTransaccionArticulos",
                column: "ArticuloId",
                principalTable: "ArticuloCarritos",
                principalColumn: "ArticuloCarritoId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
