/*
 * Assembles one tenant's expense picture for a single month. It loads the tenant's recurring
 * services and that month's service payments, and builds one entry per service with its
 * applicability, estimated due date and matching payments. It then selects the supplier expense
 * invoices that touch the month, passes their ids to Detalles for full detail, and orders the
 * result. All reads use AsNoTracking, so nothing loaded here is tracked for saving.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Services.Gastos
{
    public partial class GastosService
    {
        public async Task<GastosMesDTO> ObtenerMesAsync(Guid tenant, int anio, int mes)
        {
            CalculoGastos.ValidarMes(anio, mes);
            // The month is the half-open range from inicio up to but excluding fin; for December,
            // fin is the first of January of the following year.
            var inicio = new DateTime(anio, mes, 1);
            var fin = inicio.AddMonths(1);

            var servicios = await db.ServiciosRecurrentes.AsNoTracking()
                .Where(x => x.InquilinoId == tenant)
                .OrderBy(x => x.Nombre)
                .ToListAsync();

            // Payments are chosen by their stored Anio and Mes fields, not by payment date, and
            // loaded once so each service filters them in memory instead of querying again.
            var pagos = await db.ServicioPagos.AsNoTracking()
                .Where(x => x.InquilinoId == tenant && x.Anio == anio && x.Mes == mes)
                .ToListAsync();

            var resultado = new GastosMesDTO();
            foreach (var servicio in servicios)
            {
                var corresponde = CalculoGastos.Corresponde(servicio, anio, mes);
                // The due day is clamped to the month's length, so DiaLimitePago 31 in a 30-day
                // month gives day 30; when the service does not apply to the month the date is
                // null.
                resultado.Servicios.Add(new GastoServicioDTO
                {
                    ServicioRecurrenteId = servicio.ServicioRecurrenteId,
                    Nombre = servicio.Nombre,
                    Tipo = servicio.Tipo,
                    Proveedor = servicio.Proveedor,
                    Referencia = servicio.Referencia,
                    MontoEstimado = servicio.MontoEstimado,
                    Moneda = servicio.Moneda,
                    DiaLimitePago = servicio.DiaLimitePago,
                    Frecuencia = servicio.Frecuencia,
                    MesCobro = servicio.MesCobro,
                    VigenciaDesde = servicio.VigenciaDesde,
                    VigenciaHasta = servicio.VigenciaHasta,
                    Activo = servicio.Activo,
                    Notas = servicio.Notas,
                    EmpleadoId = servicio.EmpleadoId,
                    ProveedorClienteId = servicio.ProveedorClienteId,
                    SucursalId = servicio.SucursalId,
                    CentroCostosId = servicio.CentroCostosId,
                    AlmacenId = servicio.AlmacenId,
                    CuentaGastoId = servicio.CuentaGastoId,
                    CorrespondeAlMes = corresponde,
                    VencimientoEstimado = corresponde
                        ? new DateTime(anio, mes, Math.Min(servicio.DiaLimitePago, DateTime.DaysInMonth(anio, mes)))
                        : null,
                    PagosHistoricos = pagos
                        .Where(p => p.ServicioRecurrenteId == servicio.ServicioRecurrenteId)
                        .Select(p => new GastoPagoHistoricoDTO
                        {
                            Id = p.ServicioPagoId,
                            ServicioId = servicio.ServicioRecurrenteId,
                            Servicio = servicio.Nombre,
                            Monto = p.Monto,
                            Moneda = p.Moneda,
                            Fecha = p.FechaPago,
                            Comentarios = p.Comentarios
                        })
                        .ToList()
                });
            }

            // An invoice qualifies if its period overlaps the month, it was issued in the month,
            // it is not cancelled and was issued before fin with a positive supplier balance, or a
            // payment dated in the month is recorded for it.
            var idsFacturas = await db.GastosFacturas.AsNoTracking()
                .Where(x => x.InquilinoId == tenant &&
                    ((x.PeriodoDesde < fin && x.PeriodoHasta >= inicio) ||
                     (x.Factura.FechaEmision >= inicio && x.Factura.FechaEmision < fin) ||
                     (!x.Anulada &&
                      x.Factura.FechaEmision < fin &&
                      x.Factura.CuentaPorPagar.Saldo_Proveedor > 0m) ||
                     db.GastosPagos.Any(p => p.InquilinoId == tenant &&
                                             p.FacturaProveedorId == x.FacturaProveedorId &&
                                             p.Pago.Fecha >= inicio && p.Pago.Fecha < fin)))
                .Select(x => x.FacturaProveedorId)
                .ToListAsync();

            resultado.Facturas = await ObtenerGastosAsync(tenant, idsFacturas, anio, mes);
            // Non-cancelled invoices come first because false sorts before true, then those with
            // an open balance before settled ones, then by earliest due date.
            resultado.Facturas = resultado.Facturas.OrderBy(x => x.Anulada)
                .ThenBy(x => x.Saldo == 0).ThenBy(x => x.FechaVencimiento).ToList();
            return resultado;
        }
    }
}
