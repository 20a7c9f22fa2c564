/*
 * Lists the payments generated from one bank-statement import, with one entry per completed
 * movement. A single Entity Framework query projects each movement's payment, client and detail
 * lines, filtered to the caller's tenant. Totals, the first linked order and the stamped flag are
 * then computed in memory, and the results are sorted before being returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Microsoft.AspNetCore.DataProtection;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.DTOs;
using MongoDB.Driver;

namespace Brimezo.Server.Controllers.Conciliacion;

public partial class ConciliacionBancariaController : ControllerBase
{
    [HttpGet("{importacionId}/pagos-pendientes")]
    public async Task<ActionResult<List<ComplementoPendienteDTO>>> ObtenerPagosPendientes(Guid importacionId)
    {
        // If the caller or tenant cannot be resolved, the request returns 400 before any query
        // runs, so inquilinoId is only used once it is valid.
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // 1. Movimientos listos (Conciliado) vinculados a un Pago generado de esta importación
        var movimientosCompletados = await context.MovimientosBancarios.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId &&
                        x.ImportacionEstadoCuentaId == importacionId &&
                        x.Estado == EstadoMovimientoBancario.Conciliado &&
                        x.PagoId != null)
            .Select(x => new {
                PagoId = x.Pago.PagoId,
                FolioPago = x.Pago.FolioPago,
                FechaPago = x.Pago.FechaPago,
                FolioFiscal = x.Pago.FolioFiscal,
                ClienteNombre = x.Pago.Cliente != null ? x.Pago.Cliente.Nombre : null,
                Detalles = x.Pago.DetalledePagos.Select(d => new {
                    OrdenId = d.OrdenId,
                    ImportePagado = d.ImportePagado,
                    FolioOrden = d.Orden != null ? (int?)d.Orden.FolioOrden : null
                }).ToList()
            })
            .ToListAsync();

        // Monto sums the detail amounts, so 100 and 250 give 350, and no details give 0. OrdenId
        // and FolioOrden each take the first non-null value on their own, so they can come from
        // different details. Sorting on the bool puts false (unstamped) before true.
        return movimientosCompletados
            .Select(x => new ComplementoPendienteDTO {
                PagoId = x.PagoId,
                FolioPago = x.FolioPago,
                FechaPago = x.FechaPago,
                Monto = x.Detalles.Sum(d => d.ImportePagado),
                ClienteNombre = x.ClienteNombre,
                OrdenId = x.Detalles.Where(d => d.OrdenId != null).Select(d => d.OrdenId).FirstOrDefault(),
                FolioOrden = x.Detalles.Where(d => d.FolioOrden != null).Select(d => d.FolioOrden).FirstOrDefault(),
                Timbrado = x.FolioFiscal != null
            })
            .OrderBy(x => x.Timbrado)
            .ThenBy(x => x.FechaPago)
            .ToList();
    }
}
