/*
 * Builds the expense-invoice listing for one tenant and one accounting month. It first validates
 * the month, then loads the chosen expense rows with their invoice, payable and allocations.
 * Services, supplier names, payments, posting entries and document metadata come from separate
 * untracked queries, each filtered by the tenant and, where it applies, by the requested invoice
 * ids. The per-invoice DTOs are then assembled in memory by matching each side list on
 * FacturaProveedorId, so the loop itself runs no queries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Gastos;

public partial class GastosService
{
    // Listado con estado de contabilizacion real (join Polizas) y saldo/pagado recalculados
    public async Task<List<GastoFacturaDTO>> ObtenerGastosAsync(Guid tenant, List<Guid> ids, int anio, int mes)
    {
        // Month validation runs before the empty-ids shortcut, so an invalid anio/mes fails even
        // when no ids are passed.
        CalculoGastos.ValidarMes(anio, mes);
        if (ids.Count == 0) return new List<GastoFacturaDTO>();
        // Factura and its CuentaPorPagar are included because the DTO reads invoice fields and the
        // payable balance through them.
        var gastos = await db.GastosFacturas.AsNoTracking()
            .Include(x => x.Factura).ThenInclude(x => x.CuentaPorPagar)
            .Include(x => x.Distribuciones)
            .Where(x => x.InquilinoId == tenant && ids.Contains(x.FacturaProveedorId)).ToListAsync();
        // All recurring services of the tenant are loaded, not only the referenced ones, and
        // matched per row by ServicioRecurrenteId; a row with no match gets a null ServicioNombre.
        var servicios = await db.ServiciosRecurrentes.AsNoTracking().Where(x => x.InquilinoId == tenant).ToListAsync();
        var proveedorIds = gastos.Select(x => x.Factura.ProveedorClienteId).Distinct().ToList();
        var proveedores = await db.Clientes.AsNoTracking().Where(x => x.InquilinoId == tenant && proveedorIds.Contains(x.ClienteId))
            .Select(x => new { Id = x.ClienteId, x.Nombre }).ToListAsync();
        // Ordering by Secuencia here is what orders each invoice's Pagos list, since the loop
        // filters this list without sorting it again.
        var pagos = await db.GastosPagos.AsNoTracking()
            .Include(x => x.Pago).Where(x => x.InquilinoId == tenant && ids.Contains(x.FacturaProveedorId)).OrderBy(x => x.Secuencia).ToListAsync();
        // Inner join: events whose PolizaContableId has no entry in this tenant are dropped.
        // Reversada is true when the entry has a ReversadaPorPolizaId.
        var polizas = await (from e in db.GastosEventosContables.AsNoTracking().Where(x => x.InquilinoId == tenant && ids.Contains(x.FacturaProveedorId))
                             join p in db.PolizaContable.AsNoTracking().Where(x => x.InquilinoId == tenant) on e.PolizaContableId equals p.PolizaContableId
                             select new { e.FacturaProveedorId, e.Clave, Id = p.PolizaContableId, p.Concepto, p.Fecha, Reversada = p.ReversadaPorPolizaId.HasValue }).ToListAsync();
        // Only the content length is projected, as Bytes, so document bodies are not loaded for
        // the listing.
        var documentos = await (from x in db.GastosDocumentos.AsNoTracking().Where(x => x.InquilinoId == tenant && ids.Contains(x.FacturaProveedorId))
                                select new { x.FacturaProveedorId, x.GastoDocumentoId, x.PagoProveedorId, x.Nombre, x.ContentType, Bytes = x.Contenido.Length }).ToListAsync();
        var resultado = new List<GastoFacturaDTO>();
        // Ids with no expense row produce no DTO, so the result can be shorter than ids.
        foreach (var g in gastos)
        {
            var id = g.FacturaProveedorId; var f = g.Factura;
            var servicio = servicios.FirstOrDefault(x => x.ServicioRecurrenteId == g.ServicioRecurrenteId);
            var pagosGasto = pagos.Where(x => x.FacturaProveedorId == id).ToList();
            var polGasto = polizas.Where(x => x.FacturaProveedorId == id).ToList();
            // Saldo and DevengadoMes are forced to 0 for annulled expenses. Pagado sums only
            // non-annulled payments, while Pagos lists all of them. Without period distribution,
            // the whole Total accrues in the issue month: a Total of 1160 issued in month 3 gives
            // DevengadoMes 1160 for mes 3 and 0 for mes 4. Contabilizada is true when any linked
            // event key does not start with "reversa:". Polizas assumes every joined entry has a
            // Fecha.
            resultado.Add(new GastoFacturaDTO
            {
                FacturaProveedorId = id,
                IdempotencyKey = f.IdempotencyKey,
                ServicioRecurrenteId = g.ServicioRecurrenteId,
                ServicioNombre = servicio?.Nombre,
                Tipo = g.Tipo,
                ProveedorClienteId = f.ProveedorClienteId,
                ProveedorNombre = proveedores.FirstOrDefault(x => x.Id == f.ProveedorClienteId)?.Nombre,
                Contrato = g.Contrato,
                Folio = f.Folio,
                FechaEmision = f.FechaEmision,
                FechaVencimiento = f.FechaVencimiento,
                PeriodoDesde = g.PeriodoDesde,
                PeriodoHasta = g.PeriodoHasta,
                DistribuirPorPeriodo = g.DistribuirPorPeriodo,
                Moneda = g.Moneda,
                TipoCambioMxn = g.TipoCambioMxn,
                FuenteTipoCambio = g.FuenteTipoCambio,
                FechaTipoCambio = g.FechaTipoCambio,
                Subtotal = f.Subtotal,
                Impuestos = f.Impuestos,
                Total = f.Total,
                Saldo = g.Anulada ? 0m : f.CuentaPorPagar.Saldo_Proveedor,
                Pagado = pagosGasto.Where(x => !x.Anulado).Sum(x => x.Pago.Importe),
                Anulada = g.Anulada,
                MotivoAnulacion = g.MotivoAnulacion,
                Notas = g.Notas,
                DevengadoMes = g.Anulada ? 0m : (g.DistribuirPorPeriodo ? g.Distribuciones.Sum(d => CalculoGastos.Devengo(d.Importe, g.PeriodoDesde, g.PeriodoHasta, anio, mes)) : (f.FechaEmision.Year == anio && f.FechaEmision.Month == mes ? f.Total : 0m)),
                Contabilizada = polGasto.Any(x => !x.Clave.StartsWith("reversa:")),
                Distribuciones = g.Distribuciones.OrderBy(x => x.GastoDistribucionId).Select(x => new GastoDistribucionDTO { Concepto = x.Concepto, Importe = x.Importe, CuentaContableId = x.CuentaContableId, SucursalId = x.SucursalId, CentroCostosId = x.CentroCostosId, AlmacenId = x.AlmacenId }).ToList(),
                Pagos = pagosGasto.Select(x => new GastoPagoDTO { PagoProveedorId = x.PagoProveedorId, IdempotencyKey = x.Pago.IdempotencyKey, Monto = x.Pago.Importe, Fecha = x.Pago.Fecha, Referencia = x.Pago.Referencia, Medio = x.Medio, CuentaSalidaId = x.CuentaSalidaId, TipoCambioMxn = x.TipoCambioMxn, FuenteTipoCambio = x.FuenteTipoCambio, Anulado = x.Anulado, MotivoAnulacion = x.MotivoAnulacion }).ToList(),
                Documentos = documentos.Where(x => x.FacturaProveedorId == id).Select(x => new GastoDocumentoDTO { Id = x.GastoDocumentoId, PagoProveedorId = x.PagoProveedorId, Nombre = x.Nombre, ContentType = x.ContentType, Bytes = x.Bytes }).ToList(),
                Polizas = polGasto.Select(x => new GastoPolizaDTO { Id = x.Id, Clave = x.Clave, Concepto = x.Concepto, Fecha = x.Fecha!.Value, Reversada = x.Reversada }).ToList()
            });
        }
        return resultado;
    }
}
