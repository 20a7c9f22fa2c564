/*
 * Merges duplicate FacturaOrden rows that share a FacturaId and OrdenId, moving their DetallePago
 * references to the kept row. It then fills in missing DetallePago links and replaces the
 * FacturaId index with a unique index on the pair. The order of steps matters. Payments are
 * repointed before the duplicates are deleted, and the unique index is created only once no
 * duplicate pair remains.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260507064103_AddFacturaOrdenUniqueAndPaymentBackfill")]
    public partial class AddFacturaOrdenUniqueAndPaymentBackfill : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_FacturaOrden_FacturaId",
                table: "FacturaOrden");

            // The lowest FacturaOrdenId in each pair is kept. For example, rows 7, 12 and 15 get
            // kept id 7 and row numbers 1, 2, 3, so payments on 12 and 15 move to 7.
            migrationBuilder.Sql(@"
;WITH FacturaOrdenOrdenada AS (
    SELECT
        FacturaOrdenId,
        FacturaId,
        OrdenId,
        FIRST_VALUE(FacturaOrdenId) OVER (
            PARTITION BY FacturaId, OrdenId
            ORDER BY FacturaOrdenId
        ) AS FacturaOrdenIdConservado,
        ROW_NUMBER() OVER (
            PARTITION BY FacturaId, OrdenId
            ORDER BY FacturaOrdenId
        ) AS NumeroFila
    FROM FacturaOrden
)
UPDATE dp
SET FacturaOrdenId = fo.FacturaOrdenIdConservado
FROM DetallePago dp
INNER JOIN FacturaOrdenOrdenada fo ON fo.FacturaOrdenId = dp.FacturaOrdenId
WHERE fo.NumeroFila > 1;
");

            // This uses the same partition and ordering, so row number 1 is exactly the row kept
            // above. In the example, 12 and 15 are deleted.
            migrationBuilder.Sql(@"
;WITH FacturaOrdenDuplicada AS (
    SELECT
        FacturaOrdenId,
        ROW_NUMBER() OVER (
            PARTITION BY FacturaId, OrdenId
            ORDER BY FacturaOrdenId
        ) AS NumeroFila
    FROM FacturaOrden
)
DELETE fo
FROM FacturaOrden fo
INNER JOIN FacturaOrdenDuplicada duplicada ON duplicada.FacturaOrdenId = fo.FacturaOrdenId
WHERE duplicada.NumeroFila > 1;
");

            // After deduplication, one row per OrdenId means the order has a single invoice. Only
            // unlinked payments with a known OrdenId are filled, and orders with several invoices
            // are left alone.
            migrationBuilder.Sql(@"
;WITH OrdenesConUnaFactura AS (
    SELECT fo.OrdenId, fo.FacturaOrdenId
    FROM FacturaOrden fo
    INNER JOIN (
        SELECT OrdenId
        FROM FacturaOrden
        GROUP BY OrdenId
        HAVING COUNT(*) = 1
    ) unica ON unica.OrdenId = fo.OrdenId
)
UPDATE dp
SET FacturaOrdenId = unica.FacturaOrdenId
FROM DetallePago dp
INNER JOIN OrdenesConUnaFactura unica ON unica.OrdenId = dp.OrdenId
WHERE dp.FacturaOrdenId IS NULL
  AND dp.OrdenId IS NOT NULL;
");

            // Down writes back the previous stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "565bea54-9493-4c58-92e9-4078ef304b4a");

            // This would fail if any duplicate pair remained.
            migrationBuilder.CreateIndex(
                name: "IX_FacturaOrden_FacturaId_OrdenId",
                table: "FacturaOrden",
                columns: new[] { "FacturaId", "OrdenId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_FacturaOrden_FacturaId_OrdenId",
                table: "FacturaOrden");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "79ff6f94-bc59-4066-bb6c-19de4de47f80");

            // Down restores the index only, not the merged, deleted or backfilled data.
            migrationBuilder.CreateIndex(
                name: "IX_FacturaOrden_FacturaId",
                table: "FacturaOrden",
                column: "FacturaId");
        }
    }
}
