using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Contabilidad;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Contabilidad
{
    public partial class PolizaOrdenService
    {
        /// <summary>Orígenes de las pólizas que <see cref="CalculadoraPolizasOrden.ObjetivosDeOrden"/> genera para una orden.</summary>
        static PolizaOrdenService()
        {
            OrigenesOrden = new[]
            {
                OrigenPoliza.MemorandumOrden,
                OrigenPoliza.DevengoFactura,
                OrigenPoliza.AplicacionAnticipo,
                OrigenPoliza.ReclasificacionIVA,
            };
        }

        /// <summary>
        /// Reconcilia las pólizas de una orden (memorándum, devengo de sus facturas, aplicación de
        /// anticipos y reclasificación de IVA) contra su estado actual y guarda si hubo cambios.
        /// Una orden inexistente o de otra empresa deja los objetivos vacíos, así que sus pólizas
        /// vigentes se reversan.
        /// </summary>
        public async Task SincronizarOrdenAsync(Guid inquilinoId, Guid ordenId, string? userId)
        {
            if (!await ActivaAsync(inquilinoId))
            {
                return;
            }

            var (motor, _, error) = await CargarCuentasAsync(inquilinoId);
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }

            var snapshot = await CargarOrdenSnapshotAsync(inquilinoId, ordenId);
            var objetivos = snapshot == null
                ? new List<PolizaObjetivo>()
                : CalculadoraPolizasOrden.ObjetivosDeOrden(snapshot, motor);

            // Las pólizas de factura llevan como OrigenId la FacturaOrden, por eso también se
            // buscan por las líneas que apuntan a la orden.
            var vigentes = await context.PolizaContable
                .Include(x => x.Movimientos).ThenInclude(pm => pm.MovimientoPoliza)
                .Where(x => x.InquilinoId == inquilinoId && x.ReversadaPorPolizaId == null
                    && OrigenesOrden.Contains(x.Origen)
                    && (x.OrigenId == ordenId
                        || x.Movimientos.Any(pm => pm.MovimientoPoliza.OrdenId == ordenId)))
                .ToListAsync();

            if (await ConvergerAsync(inquilinoId, userId, objetivos, vigentes))
            {
                await context.SaveChangesAsync();
            }
        }
    }
}
