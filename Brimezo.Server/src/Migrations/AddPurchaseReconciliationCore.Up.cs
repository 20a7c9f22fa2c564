/*
 * Adds purchase reconciliation by creating two link tables in the forward migration. Each table
 * pairs a supplier invoice with either a purchase order or a goods-receipt transaction. The
 * FacturasProveedor, Ordenes and TransaccionArticulos tables must already exist, because every
 * foreign key here points into them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchaseReconciliationCore : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "FacturasProveedorOrdenes",
                columns: table => new
                {
                    FacturaProveedorId = table.Column<int>(type: "integer", nullable: false),
                    OrdenId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same invoice–order pair from being stored twice.
                    // It leads with the invoice id, so it serves lookups by invoice; nothing here
                    // indexes OrdenId on its own.
                    table.PrimaryKey("PK_FacturasProveedorOrdenes", x => new { x.FacturaProveedorId, x.OrdenId });
                    // Cascade means that deleting an invoice also deletes its order links.
                    table.ForeignKey(
                        name: "FK_FacturasProveedorOrdenes_FacturasProveedor_FacturaProveedorId",
                        column: x => x.FacturaProveedorId,
                        principalTable: "FacturasProveedor",
                        principalColumn: "FacturaProveedorId",
                        onDelete: ReferentialAction.Cascade);
                    // NoAction makes SQL Server reject deleting an order while any invoice still
                    // links to it. The link rows must be removed first.
                    table.ForeignKey(
                        name: "FK_FacturasProveedorOrdenes_Ordenes_OrdenId",
                        column: x => x.OrdenId,
                        principalTable: "Ordenes",
                        principalColumn: "OrdenId",
                        onDelete: ReferentialAction.NoAction);
                });

            migrationBuilder.CreateTable(
                name: "FacturasProveedorRecepciones",
                columns: table => new
                {
                    FacturaProveedorId = table.Column<int>(type: "integer", nullable: false),
                    TransaccionArticulosId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Same rule as the order links: each invoice–receipt pair can appear only
                    // once.
                    table.PrimaryKey("PK_FacturasProveedorRecepciones", x => new { x.FacturaProveedorId, x.TransaccionArticulosId });
                    table.ForeignKey(
                        name: "FK_FacturasProveedorRecepciones_FacturasProveedor_FacturaProveedorId",
                        column: x => x.FacturaProveedorId,
                        principalTable: "FacturasProveedor",
                        principalColumn: "FacturaProveedorId",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a receipt transaction that an invoice still references fails until
                    // that link row is removed.
                    table.ForeignKey(
                        name: "FK_FacturasProveedorRecepciones_TransaccionArticulos_TransaccionArticulosId",
                        column: x => x.TransaccionArticulosId,
                        principalTable: "TransaccionArticulos",
                        principalColumn: "TransaccionArticulosId",
                        onDelete: ReferentialAction.NoAction);
                });
        }
    }
}
