/*
 * Reverts an accepted order to a quotation inside one database transaction that the endpoint opens
 * itself. The handler runs a fixed chain of guards (tenant lookup, cancelled, not accepted,
 * fulfilment state for sales, warehouse receipts for purchases, invoice, payments, contracts), and
 * each refusal returns before anything is saved. It then resets the order's acceptance, folio,
 * dates and states and saves them. For sales only, it releases reservations and reverses
 * non-cancelled outbound movements. Last, it writes a sales or purchase event, saves again,
 * commits, and only then sets ordenASincronizar for sales.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Models;
using Brimezo.Server.Services;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{

    public partial class OrdenController : Controller
    {
        /// <summary>
        /// Regresa una cotizacion a estado previo cuando todavia no hay operacion de almacen, recepcion o factura.
        /// </summary>
        /// <response code="204">Cotizacion regresada correctamente.</response>
        /// <response code="400">La cotizacion ya avanzo mas alla de la etapa comercial.</response>
        /// <response code="404">No se encontro la cotizacion en la empresa activa.</response>
        [HttpPost("cotizacion/regresar")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public async Task<ActionResult> RegresarCotizacion(RegresarACotizacionDTO dto)
        {
            var user = await _userManager.GetUserAsync(User);
            var usercontodo = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            Guid? ordenASincronizar = null;
            // Transaccion unica del backend para no dejar eventos o inventario a medias
            // si falla alguna parte del cambio.
            using var txRegreso = await context.Database.BeginTransactionAsync();
            // The transaction is handed to a local function, so every exit path shares the one
            // using scope; an exception before CommitAsync disposes it uncommitted.
            return await RegresarEnTransaccion(txRegreso);

            async Task<ActionResult> RegresarEnTransaccion(IDbContextTransaction txRegreso)
            {
                // Cleared before any check, so a refused or failed request leaves
                // ordenASincronizar null; it gets a value only after a successful commit.
                ordenASincronizar = null;
                // The tenant filter makes an order that belongs to another company look missing,
                // which gives 404 and never 400.
                var orden = await context.Ordenes
                    .Include(x => x.Cliente)
                    .FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
                if (orden == null)
                {
                    return NotFound("No se encontró la orden en la empresa activa. Recarga la página e inténtalo de nuevo.");
                }

                // An order with no client, or a client that is not a supplier, takes the sales
                // path.
                bool esCotizacionCompra = orden.Cliente?.ClienteProveedor == ClienteProveedor.Proveedor;

                // Si la orden ya fue cancelada no debe reactivarse en silencio; primero el usuario aclara que hacer.
                if (orden.Cancelada)
                {
                    return BadRequest("La orden está cancelada; no se puede regresar a cotización.");
                }

                if (!orden.Aceptada)
                {
                    return BadRequest("Esta orden todavía es una cotización.");
                }

                // En ventas todavia no hay surtido; en compras, el mismo requerimiento aun puede estar por autorizar,
                // enviar o recibirse totalmente antes de que exista evidencia de almacen o factura.
                bool yaProcesoCompraSurtido = !esCotizacionCompra && orden.EstadoCumplimiento is
                    EstadoCumplimientoOrden.Autorizada or EstadoCumplimientoOrden.Enviada or EstadoCumplimientoOrden.ParcialmenteEnviada or EstadoCumplimientoOrden.Entregada or EstadoCumplimientoOrden.NoRequiereEnvio;
                if (yaProcesoCompraSurtido)
                {
                    return BadRequest("La orden ya inició el proceso de almacén y no puede regresar a cotización.");
                }

                // The && short-circuits, so the receipt query runs only for purchases, and only
                // non-cancelled entradaArticulos rows block.
                bool tieneRecepcionAlmacen = esCotizacionCompra && await context.TransaccionArticulos.AnyAsync(x =>
                    x.OrdenId == orden.OrdenId &&
                    x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura &&
                    !x.Cancelada);
                if (tieneRecepcionAlmacen)
                {
                    return BadRequest("La orden de compra ya tiene recepciones y no puede regresar a cotización.");
                }

                // La referencia primaria es FacturaId.
                bool tieneFactura = orden.FacturaId != null || await context.FacturaOrden.AnyAsync(f =>
                    f.OrdenId == orden.OrdenId &&
                    f.Comentarios == null);
                if (tieneFactura)
                {
                    return BadRequest("La orden ya tiene factura timbrada. Cancela la factura antes de regresarla a cotización.");
                }

                // Los pagos activos son modelo aparte; si existen, primero se cancelan/aclaran esos movimientos financieros.
                int pagos = await context.DetallePago.CountAsync(x => x.OrdenId == orden.OrdenId);
                if (pagos > 0)
                {
                    return BadRequest($"La orden tiene {pagos} pago(s) registrado(s). Cancélalos antes de regresarla a cotización.");
                }

                // Any ContratoOrden row at all blocks the reversal, whatever its contents.
                bool tieneContratosConciliados = await context.ContratoOrden.AnyAsync(c => c.OrdenId == orden.OrdenId);
                if (tieneContratosConciliados)
                {
                    return BadRequest("La orden tiene contratos conciliados; no se puede regresar a cotización.");
                }

                // Both states are captured before the reset, because the events written later
                // record them as EstadoAnterior.
                var estadoAnterior = orden.EstadoCumplimiento;
                var estadoCompraAnterior = orden.EstadoCompra;

                // Regresa la orden al viaje de cotizacion: se libera de ventas aceptadas y el folio definitivo queda pendiente.
                orden.Aceptada = false;
                // A folio of 0 marks the order as having no definitive folio.
                orden.FolioOrden = 0;
                orden.FechaOrden = null;
                orden.FechaAutorizacion = null;
                orden.FechaEntrega = null;
                orden.FechaEnvio = null;
                orden.FechaEntregaReal = null;
                orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoIniciada;
                orden.EstadoCompra = EstadoCompraOrden.NoIniciada;
                orden.FechaConfirmacionProveedor = null;
                orden.FechaRecepcionCompleta = null;
                orden.Conciliada = false;
                // An existing quotation date is kept; only orders that never had one get the
                // current local time.
                if (orden.FechaCotizacion == null)
                {
                    orden.FechaCotizacion = DateTime.Now;
                }

                context.Update(orden);
                // This first save stays uncommitted until CommitAsync below, so a failure in the
                // inventory steps or the event save discards it as well.
                await context.SaveChangesAsync();

                // Importante: solo despues de que la orden ya volvio a cotizacion se liberan las reservas activas.
                // La orden vuelve a ser comercial, no operativa todavia.
                if (!esCotizacionCompra)
                {
                    // Runs for sales only, after the order is already saved as a quotation.
                    await inventario.LiberarReservasOrden(orden.OrdenId);
                    // Revierte ventas entregadas manualmente para devolver stock e inventario por lote.
                    bool tieneVentaEntregada = await context.TransaccionArticulos.AnyAsync(x =>
                        x.OrdenId == orden.OrdenId &&
                        x.TipoDeOperacion == TipoDeOperacion.Venta &&
                        !x.Cancelada);
                    // The reversal is called only when at least one non-cancelled salidaArticulos
                    // row exists, so orders with no manual delivery skip it.
                    if (tieneVentaEntregada)
                    {
                        await inventario.ReversarVentaOrden(orden.OrdenId, user.Id);
                    }
                }

                if (!esCotizacionCompra)
                {
                    // The sales event records the fulfilment state from before the reset and
                    // Pendiente as the new state.
                    context.EventosOrden.Add(new EventoOrden
                    {
                        EventoOrdenId = Guid.NewGuid(),
                        InquilinoId = orden.InquilinoId,
                        OrdenId = orden.OrdenId,
                        Tipo = TipoEventoOrden.RegresadaACotizacion,
                        EstadoAnterior = estadoAnterior,
                        EstadoNuevo = EstadoCumplimientoOrden.NoIniciada,
                        Fecha = DateTime.Now,
                        UsuarioId = user.Id,
                        Comentario = "Orden regresada a cotización."
                    });
                }
                else
                {
                    // The purchase event records EstadoCompra instead of the fulfilment state,
                    // with the type CompraRegresadaCotizacion.
                    context.EventosCompraOrden.Add(new EventoCompraOrden
                    {
                        EventoCompraOrdenId = Guid.NewGuid(),
                        InquilinoId = orden.InquilinoId,
                        OrdenId = orden.OrdenId,
                        Tipo = TipoEventoCompraOrden.RegresadaACotizacion,
                        EstadoAnterior = estadoCompraAnterior,
                        EstadoNuevo = EstadoCompraOrden.NoIniciada,
                        Fecha = DateTime.Now,
                        UsuarioId = user.Id,
                        Comentario = "Orden de compra regresada a cotización."
                    });
                }
                // This second save writes the event row in the same transaction as the order
                // changes.
                await context.SaveChangesAsync();
                // Nothing is durable until this commit; the order reset, inventory steps and event
                // are kept or lost together.
                await txRegreso.CommitAsync();
                // Solo las ventas quedan pendientes de sincronizar.
                if (!esCotizacionCompra)
                {
                    // Set only after the commit, so a pending sync never points at a rollback.
                    ordenASincronizar = orden.OrdenId;
                }
                // Both branches end in 204 with no body.
                return NoContent();
            }
        }
    }
}
