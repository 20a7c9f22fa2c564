/*
 * Lists the current tenant's payments, optionally filtered by customer and date range, and returns
 * one page per request. The same filtered query feeds three steps in order: a sum of paid amounts
 * sent in a header, the pagination headers, and then the page itself. Each payment on the page is
 * marked when any of its details leads to an order whose payment-method key is "PUE".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class PagosController : ControllerBase
{
    [HttpGet("rango-fechas")]
    public async Task<ActionResult<List<Pago>>> GetPorRangoFechas(
        [FromQuery] DateTime? fechaInicio,
        [FromQuery] DateTime? fechaFin,
        [FromQuery] Guid? clienteId,
        [FromQuery] PaginacionDTO paginacion)
    {
        // Overrides any page size the client sends, so every page holds at most 50 payments.
        paginacion.CantidadRegistros = 50;
        var (inquilinoId, esAdmin, mensajeContexto) = await ObtenerInquilinoActualAsync();
        // A non-blank message from the tenant lookup ends the request before any query runs; the
        // admin flag only decides between 401 and 400.
        if (!string.IsNullOrWhiteSpace(mensajeContexto))
            return esAdmin ? Unauthorized(mensajeContexto) : BadRequest(mensajeContexto);
            IQueryable<Pago> queryable = context.Pagos
            .Include(x => x.DetalledePagos)
            .Include(x => x.Cliente);

        queryable = queryable.AsQueryable();
        // Tenant scoping goes through the payment's customer, so every later step, the total
        // included, sees only this tenant's rows.
        queryable = queryable.Where(x => x.Cliente.InquilinoId == inquilinoId);
        if (clienteId.HasValue)
        {
            queryable = queryable.Where(x => x.ClienteId == clienteId.Value);
        }

        if (fechaInicio.HasValue)
        {
            var desde = fechaInicio.Value.Date;
            // The start is cut to midnight so the whole start day counts, and payments with no
            // date drop out under either bound.
            queryable = queryable.Where(x => x.FechaPago.HasValue && x.FechaPago.Value >= desde);
        }

        if (fechaFin.HasValue)
        {
            DateTime fin = fechaFin.Value.Date;
            // The end becomes exclusive at the next midnight: an end of the 10th at 15:30 turns
            // into "before the 11th at 00:00", which keeps all of the 10th.
            var hastaExclusivo = fin.AddDays(1);
            queryable = queryable.Where(x => x.FechaPago.HasValue && x.FechaPago.Value < hastaExclusivo);
        }

        // Sums the detail amounts over the whole filtered set rather than the current page, and
        // falls back to 0 when nothing matches.
        decimal sumaTotalImporte = await queryable
            .SelectMany(x => x.DetalledePagos)
            .SumAsync(d => d.ImportePagado);

        // Invariant culture keeps '.' as the decimal separator whatever the server's locale.
        HttpContext.Response.Headers["totalImporte"] = sumaTotalImporte.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);

        // Ordering by folio happens before paging so page boundaries stay stable, and the flag is
        // computed within the same database query.
        var paginados = await queryable
            .OrderByDescending(x => x.FolioPago)
            .Paginar(paginacion)
            .Select(pago => new
            {
                Pago = pago,
                ContieneOrdenPue = pago.DetalledePagos.Any(d =>
                (d.Orden != null
                && d.Orden.MetododePago != null
                && d.Orden.MetododePago.ClaveMetodoPago != null
                && d.Orden.MetododePago.ClaveMetodoPago.Trim().ToUpper() == "PUE") ||
                    (d.OrdenId == null
                    && d.FacturaOrden != null
                && context.Ordenes.Any(orden =>
                    orden.OrdenId == d.FacturaOrden.OrdenId
                    && orden.InquilinoId == inquilinoId
                    && orden.MetododePago != null
                    && orden.MetododePago.ClaveMetodoPago != null
                    && orden.MetododePago.ClaveMetodoPago.Trim().ToUpper() == "PUE")))
            })
            .ToListAsync();
        foreach (var fila in paginados)
        {
            // The flag comes back beside the entity in the projection, so it is copied onto each
            // payment before the payments alone are returned.
            fila.Pago.ContieneOrdenPue = fila.ContieneOrdenPue;
        }

        return paginados
            .Select(fila => fila.Pago)
            .ToList();
    }

}
