/*
 * Summarises one imported statement for the caller's tenant. Processed movements are loaded with
 * their ledger account and grouped into expense totals per account. Pending movements linked to a
 * payment are projected to their deposit and client and grouped per client. Both queries read
 * without change tracking, and all grouping and ordering happens in memory after loading.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;

using Brimezo.Shared.Models.Conciliacion;


namespace Brimezo.Server.Controllers.Conciliacion;


[ApiController]
[Route("api/[controller]")]
[Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
public partial class ConciliacionBancariaController : ControllerBase
{
    /// <summary>
    /// An importacionId that is unknown or belongs to another tenant still returns 200, with both
    /// lists empty rather than a 404.
    /// </summary>
    [HttpGet("resumen/{importacionId}")]
    public async Task<ActionResult<ResumenDetalleDTO>> GetResumenDetalle(Guid importacionId)
    {
        var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        // Stops before any query when the user or tenant cannot be resolved, returning the lookup
        // error as a 400.
        if (error != null) return BadRequest(error);

        // Full rows are loaded with CuentaContable included so the label can be built from the
        // first row of each group; both sides of the status check are cast to int.
        var egresos = await context.MovimientosBancarios
            .Include(x => x.CuentaContable)
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                     && x.ImportacionEstadoCuentaId == importacionId
                     && (int)x.Estado == (int)EstadoMovimientoBancario.Procesado) 
            .ToListAsync();

        // Only pending rows that carry a PagoId are read; ClienteNombre becomes null when the
        // payment has no Cliente.
        var pagos = await context.MovimientosBancarios
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                     && x.ImportacionEstadoCuentaId == importacionId
                     && (int)x.Estado == (int)EstadoMovimientoBancario.PendientesdeProcesar
                     && x.PagoId != null) 
            .Select(x => new
            {
                x.Deposito,
                ClienteId = x.Pago!.ClienteId,
                ClienteNombre = (x.Pago != null && x.Pago.Cliente != null) ? x.Pago.Cliente.Nombre : null
            })
            .ToListAsync();

        // Expense groups report the absolute value of the summed Cargo, with null counted as 0, so
        // charges of -120 and -80 give a Total of 200. Rows with no account id fall into one group
        // labelled "Sin Cuenta Contable". Client groups key on id and name together and sum
        // Deposito, with null as 0. Both lists are sorted largest total first.
        return new ResumenDetalleDTO
        {
            PorCuentaContable = egresos
                .GroupBy(x => x.CuentaContableId)
                .Select(g => new ResumenClasificacionDTO
                {
                    CuentaContableId = g.Key,
                    UsoCFDIId = g.Key.HasValue ? null : null,
                    Etiqueta = g.First().CuentaContable != null
                                   ? $"{g.First().CuentaContable!.Codigo} - {g.First().CuentaContable!.Nombre}"
                                   : "Sin Cuenta Contable",
                    Movimientos = g.Count(),
                    Total = Math.Abs(g.Sum(x => x.Cargo ?? 0))
                })
                .OrderByDescending(x => Math.Abs(x.Total))
                .ToList(),
            PorCliente = pagos
                .GroupBy(x => new { x.ClienteId, x.ClienteNombre })
                .Select(g => new ResumenClientePagoDTO
                {
                    ClienteId = g.Key.ClienteId,
                    ClienteNombre = g.Key.ClienteNombre,
                    Pagos = g.Count(),
                    Total = g.Sum(x => x.Deposito ?? 0)
                })
                .OrderByDescending(x => x.Total)
                .ToList()
        };
    }
}
