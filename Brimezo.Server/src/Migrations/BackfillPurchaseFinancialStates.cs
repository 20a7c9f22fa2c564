using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260725150909_BackfillPurchaseFinancialStates")]
    public partial class BackfillPurchaseFinancialStates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Orders received before the financial state was wired as active only had
            // EstadoCompra = Recibido or DevolucionParcial. Backfill them to
            // ProntoParaReconciliar so the new finance pipeline (invoice -> reconcile)
            // sees them and doesn't leave historical orders stuck.
            // EstadoCompra.Recibido = 5, EstadoCompra.DevolucionParcial = 8,
            // EstadoFinancieroCompra.ProntoParaReconciliar = 1.
            migrationBuilder.Sql(
                @"UPDATE o
   SET EstadoFinancieroCompra = 1
  FROM Ordenes o
  INNER JOIN Clientes c ON c.ClienteId = o.ClienteId
 WHERE c.ClienteProveedor = 1
   AND o.Aceptada = 1
   AND o.Cancelada = 0
   AND o.EstadoCompra IN (5, 8)
   AND o.EstadoFinancieroCompra = 0;",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverts only rows that never received an actual invoice link or
            // reconciliation record — those could only have been created by this
            // backfill. Anything still in flight is left untouched.
            migrationBuilder.Sql(
                @"UPDATE o
   SET EstadoFinancieroCompra = 0
  FROM Ordenes o
  INNER JOIN Clientes c ON c.ClienteId = o.ClienteId
 WHERE c.ClienteProveedor = 1
   AND o.EstadoCompra IN (5, 8)
   AND o.EstadoFinancieroCompra = 1
   AND NOT EXISTS (
       SELECT 1 FROM ConciliacionesCompra cc WHERE cc.OrdenId = o.OrdenId
   )
   AND NOT EXISTS (
       SELECT 1 FROM FacturasProveedorOrdenes fpo WHERE fpo.OrdenId = o.OrdenId
   );",
                suppressTransaction: false);
        }
    }
}
