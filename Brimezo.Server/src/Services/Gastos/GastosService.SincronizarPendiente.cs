/*
 * Marks a recurring service's to-do for a month as paid once no non-voided supplier invoice of
 * that service due in that month still has a positive supplier balance, and back to pending
 * otherwise. The changes stay on the tracked entity until a later save.
 */
using Brimezo.Server.Contexts;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Pendientes;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Gastos
{
    public partial class GastosService
    {
        public async Task SincronizarPendiente(Guid tenant, GastoFactura gasto)
        {
            if (gasto.ServicioRecurrenteId == null)
                return;

            // Flushes first so the query below sees this invoice's current balance.
            await db.SaveChangesAsync();

            var fecha = gasto.Factura.FechaVencimiento;
            // A due date on day 15 of month 3 gives the range from day 1 of month 3 up to, but not
            // including, day 1 of month 4.
            var inicio = new DateTime(fecha.Year, fecha.Month, 1);
            var fin = inicio.AddMonths(1);

            var pendiente = await db.Pendientes.FirstOrDefaultAsync(p =>
                p.InquilinoId == tenant &&
                p.ServicioRecurrenteId == gasto.ServicioRecurrenteId &&
                p.PeriodoAnio == fecha.Year &&
                p.PeriodoMes == fecha.Month);

            if (pendiente == null)
                return;

            var tieneGastosPendientes = await db.GastosFacturas.AnyAsync(g =>
                g.InquilinoId == tenant &&
                g.ServicioRecurrenteId == gasto.ServicioRecurrenteId &&
                !g.Anulada &&
                g.Factura.FechaVencimiento >= inicio &&
                g.Factura.FechaVencimiento < fin &&
                g.Factura.CuentaPorPagar.Saldo_Proveedor > 0);

            pendiente.Estado = tieneGastosPendientes ? EstadoPendiente.Pendiente : EstadoPendiente.Hecha;
            pendiente.FechaCompletado = tieneGastosPendientes ? null : DateTime.Now;
        }
    }
}
