/*
 * Handles the admin-only POST that approves a purchase order's reconciliation against its supplier
 * invoices. The action checks the comment, then loads the tenant's order, its reconciliation with
 * differences, and the order's non-annulled linked invoices. It then sets the reconciliation, the
 * order and those invoices to approved and queues an audit entry. When payables are requested, an
 * invoice gets one only if every other order it covers already has an approved, fully decided
 * reconciliation. Every change is written by one save inside the transaction opened at the start.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    [HttpPost("{ordenId}/aprobar-compra")]
    [HttpPost("orden/{ordenId:guid}/aprobar")]
    public async Task<ActionResult<List<Guid>>> Aprobar(Guid ordenId, AprobarConciliacionCompraDTO dto)
    {
        // Checked before the transaction opens, so a blank or whitespace-only comment costs no
        // database work.
        if (string.IsNullOrWhiteSpace(dto.Comentario)) return BadRequest("El comentario de aprobación es obligatorio.");
        var sesion = await ObtenerSesion();
        // Each early return disposes this transaction uncommitted, which rolls it back, and
        // nothing has been saved before the final save anyway.
        // The retrying execution strategy set in Startup refuses a transaction opened directly, so it runs through TransaccionResiliente.
        return await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<List<Guid>>>(context, async tx => {
        var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId, true);
        if (orden == null) return NotFound();
        // Filtering by tenant as well as order id keeps a caller from approving another tenant's
        // reconciliation.
        var concil = await context.ConciliacionesCompra.Include(x => x.Diferencias).FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);
        if (concil == null) return BadRequest("Primero recalcule la conciliación.");
        if (!MotorConciliacionCompra.PuedeAprobar(concil.Diferencias.Select(x => x.Estado)))
            return BadRequest("Todas las diferencias deben tener una aceptación explícita; las rechazadas deben corregirse.");
        var facturas = await context.FacturasProveedor
            .Include(x => x.Ordenes)
            .Where(x => x.InquilinoId == sesion.inquilinoId && x.Ordenes.Any(o => o.OrdenId == ordenId) && x.Estado != EstadoFacturaProveedor.Anulada)
            .ToListAsync();
        if (facturas.Count == 0) return BadRequest("No hay factura de proveedor vinculada.");
        // Captured before any state changes so the audit entry records the real transition into
        // Aprobada.
        var anterior = orden.EstadoFinancieroCompra;
        concil.Estado = EstadoFinancieroCompra.ListaParaPagar;
        concil.FechaAprobacion = DateTime.Now;
        concil.AprobadaPorId = sesion.usuarioId;
        concil.ComentarioAprobacion = dto.Comentario.Trim();
        orden.EstadoFinancieroCompra = EstadoFinancieroCompra.ListaParaPagar;
        foreach (var f in facturas) f.Estado = EstadoFacturaProveedor.Aprobada;
        AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.ConciliacionAprobada, anterior.ToString(), EstadoFinancieroCompra.ListaParaPagar.ToString(), dto.Comentario.Trim());
        var cuentas = new List<Guid>();
        if (dto.GenerarCuentaPorPagar)
            foreach (var factura in facturas)
            {
                // An invoice can cover several orders; with this order excluded, an invoice
                // covering only this order yields an empty list and goes straight to payable
                // creation.
                var otrasOrdenes = factura.Ordenes.Select(x => x.OrdenId).Where(x => x != ordenId).ToList();
                if (otrasOrdenes.Count > 0)
                {
                    var concilIds = await context.ConciliacionesCompra
                        .Include(x => x.Diferencias)
                        .Where(x => x.InquilinoId == sesion.inquilinoId && otrasOrdenes.Contains(x.OrdenId))
                        .ToListAsync();
                    // Ready only if every other order has a reconciliation (two other orders but
                    // one reconciliation found fails the count). Each must also have an approval
                    // date, be Aprobada, PagadaParcial or Pagada, and pass the same difference
                    // check as this order; otherwise the invoice gets no payable now.
                    bool listas = concilIds.Count == otrasOrdenes.Count && concilIds.All(x => x.FechaAprobacion.HasValue
                        && x.Estado is EstadoFinancieroCompra.ListaParaPagar or EstadoFinancieroCompra.ParcialmentePagada or EstadoFinancieroCompra.Pagada
                        && MotorConciliacionCompra.PuedeAprobar(x.Diferencias.Select(d => d.Estado)));
                    if (!listas) continue;
                }
                // An existing payable for the invoice is reused rather than duplicated, and its id
                // is still returned.
                var cuenta = await context.CuentasPorPagar.FirstOrDefaultAsync(x => x.InquilinoId == sesion.inquilinoId && x.FacturaProveedorId == factura.FacturaProveedorId);
                if (cuenta == null)
                {
                    cuenta = new CuentasPorPagar
                    {
                        CuentasPorPagarId = Guid.NewGuid(),
                        InquilinoId = sesion.inquilinoId,
                        FacturaProveedorId = factura.FacturaProveedorId,
                        ProveedorClienteId = factura.ProveedorClienteId,
                        Fecha_Actual = DateTime.Now,
                        FechaVencimiento = factura.FechaVencimiento,
                        Folio_Factura = int.TryParse(factura.Folio, out var folio) ? folio : 0,
                        Importe = factura.Total,
                        Saldo_Proveedor = factura.Total,
                        Descripcion = $"Factura proveedor {factura.Serie}{factura.Folio}",
                        Estado = EstadoFinancieroCompra.ListaParaPagar,
                        IdempotencyKey = DerivarIdempotencia(dto.IdempotencyKey, factura.FacturaProveedorId)
                    };
                    context.CuentasPorPagar.Add(cuenta);
                    AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.CuentaPorPagarGenerada, null, EstadoFinancieroCompra.ListaParaPagar.ToString(), $"Cuenta por pagar generada por {factura.Total:0.00}.", factura.FacturaProveedorId, cuenta.CuentasPorPagarId);
                }
                // The result holds ids of new and existing payables alike; invoices skipped for
                // unready orders add none.
                cuentas.Add(cuenta.CuentasPorPagarId);
            }
        // This single save writes the reconciliation, order, invoice, audit and payable changes
        // together, just before the commit.
        await context.SaveChangesAsync();
        await tx.CommitAsync();
        return Ok(cuentas);
        });
    }
}
