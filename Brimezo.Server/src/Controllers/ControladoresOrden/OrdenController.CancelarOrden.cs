/*
 * Cancels an order, or sends a confirmed sale back to quotation, for the caller's tenant. Each
 * action runs inside one database transaction under EF Core's execution strategy. Cancellation
 * first checks whether a sale has started its warehouse process or a purchase already has
 * receipts. It then marks the order cancelled, releases reservations, reverses stock for accepted
 * sales and records an order event. The return to quotation detaches or deletes fulfillment rows,
 * keys, dispatches and units, reverses each dispatch, resets both states to Cotizada and marks the
 * order's stock movements cancelled. Any early return or exception ends the transaction without a
 * commit.
 */
using System.Security.Claims;
using Brimezo.Server.Contexts;
using Hangfire;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Impresion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Inventario;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
   
    public partial class OrdenController : Controller
    {
        #region CancelarOrden

        // The copy built for PUT api/Orden/CancelarOrden (the route the client calls); PutCancelarOrden in
        // OrdenController.CotizacionesYResumenes.cs repeats it without releasing reservations or returning stock.

        // Cancela una orden y registra el estado previo para poder revertir el inventario.
        [HttpPut("CancelarOrden")]
        public async Task<ActionResult> CancelarOrden([FromBody] CancelarOrdenDTO dto)
        {
            // The signed-in user only supplies the Id; usercontodo loads the user with its
            // Inquilino, and that InquilinoId scopes every order lookup below.
            var user = await _userManager.GetUserAsync(User);
            var usercontodo = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            Guid? ordenASincronizar = null;

            // EF Core requires a user-opened transaction under a retrying strategy to live inside
            // ExecuteAsync, so a retry re-runs the whole delegate with a fresh transaction.
            return await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
            // la cancelación revierte el inventario y actualiza varias filas: van todas en una transacción atómica
            await using var tx = await context.Database.BeginTransactionAsync();
            return await CancelarEnTransaccion(tx);
            });

            // Declared after the return, which C# allows for local functions; it captures dto,
            // user, usercontodo and ordenASincronizar.
            async Task<ActionResult> CancelarEnTransaccion(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx)
            {
            // Reset at the start of each attempt, so a retried run does not keep a value from a
            // failed one.
            ordenASincronizar = null;

            // Cliente is included because the sale/purchase decision below reads it; an order from
            // another tenant gives 404 just like a missing one.
            var orden = await context.Ordenes
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (orden == null)
                return NotFound();

            // When Cliente is null the comparison is false, so the order is handled as a sale.
            var esCompra = orden.Cliente?.ClienteProveedor == ClienteProveedor.Proveedor;

            // Guarda de proceso: una venta que ya inició su proceso de almacén ya movió inventario;
            // cancelarla desde aquí dejaría ese movimiento colgado y el stock descuadrado.
            if (!esCompra && (
                orden.EstadoCumplimiento == EstadoCumplimientoOrden.EnSurtido
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.EnSurtido
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.Incidencia
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.Surtida
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.Empacada
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.Empacada
             || orden.EstadoCumplimiento == EstadoCumplimientoOrden.Incidencia))
            {
                // Nothing has been written yet, so this early return leaves the database untouched
                // and the transaction is disposed uncommitted.
                return BadRequest("La orden ya inició su proceso de almacén. Registra una incidencia o devolución en lugar de cancelarla.");
            }

            // Type-0 movements count as receipts here; for example, a purchase with one
            // non-cancelled type-0 movement is refused, while one whose only receipt was cancelled
            // can still be cancelled.
            if (esCompra && await context.TransaccionArticulos.AnyAsync(x => x.OrdenId == orden.OrdenId && x.TipoDeOperacion == 0 && !x.Cancelada))
            {
                return BadRequest("La orden de compra ya tiene recepciones. Registra una devolución al proveedor en lugar de cancelarla.");
            }

            // guarda el estado previo para decidir qué regresar al reversar
            var aceptadaAntes = orden.Aceptada;
            // The previous states are read before they are overwritten so the event can record the
            // transition.
            var estadoAntes = orden.EstadoCumplimiento;
            var estadoCompraAntes = orden.EstadoCompra;

            orden.Cancelada = true;
            orden.MotivoCancelacion = dto.MotivoCancelacion;

            // venta cancelada → CUMPLIMIENTO = Cancelada; compra cancelada → estado de la compra = Cancelada
            if (esCompra)
                orden.EstadoCompra = EstadoCompraOrden.Cancelada;
            else
                orden.EstadoCumplimiento = EstadoCumplimientoOrden.Cancelada;

            // This first save runs inside the transaction, so the cancelled flag is visible to the
            // inventory calls that follow but is rolled back if they fail.
            context.Update(orden);
            await context.SaveChangesAsync();

            // en una venta libera las reservas y, si ya estaba aceptada con salidas, devuelve el stock
            if (!esCompra)
                await inventario.LiberarReservasOrden(orden.OrdenId);

            // Only sales that were already accepted can have stock to return; an unaccepted sale
            // stops after releasing reservations.
            if (!esCompra && aceptadaAntes)
            {
                // The reversal runs only when a non-cancelled type-1 movement exists for the
                // order; with none, ReversarVentaOrden is skipped.
                var yaReversada = await context.TransaccionArticulos
                    .AnyAsync(x => x.OrdenId == orden.OrdenId && (int)x.TipoDeOperacion == 1 && !x.Cancelada);
                if (yaReversada)
                    await inventario.ReversarVentaOrden(orden.OrdenId, user.Id);
            }

            if (esCompra)
            {
                // Purchases log to EventosCompraOrden with the EstadoCompra transition, e.g.
                // previous state to Cancelada.
                context.EventosCompraOrden.Add(new EventoCompraOrden
                {
                    EventoCompraOrdenId = Guid.NewGuid(),
                    InquilinoId = orden.InquilinoId,
                    OrdenId = orden.OrdenId,
                    Tipo = TipoEventoCompraOrden.Cancelada,
                    EstadoAnterior = estadoCompraAntes,
                    EstadoNuevo = EstadoCompraOrden.Cancelada,
                    Fecha = DateTime.Now,
                    UsuarioId = user.Id,
                    Comentario = dto.MotivoCancelacion
                });
            }
            else
            {
                // Sales log to EventosOrden with the fulfillment transition captured before the
                // change.
                context.EventosOrden.Add(new EventoOrden
                {
                    EventoOrdenId = Guid.NewGuid(),
                    InquilinoId = orden.InquilinoId,
                    OrdenId = orden.OrdenId,
                    Tipo = TipoEventoOrden.Cancelada,
                    EstadoAnterior = estadoAntes,
                    EstadoNuevo = EstadoCumplimientoOrden.Cancelada,
                    Fecha = DateTime.Now,
                    UsuarioId = user.Id,
                    Comentario = dto.MotivoCancelacion
                });
            }
            // Persists the event row; the order changes were already saved above.
            await context.SaveChangesAsync();

            // Only here do the order update, the inventory work and the event become permanent
            // together.
            await tx.CommitAsync();

            // Set only for sales, and only after a successful commit.
            if (!esCompra)
                ordenASincronizar = orden.OrdenId;

            // Success returns 204 with no body.
            return NoContent();
            }
        }
        #endregion

        #region RegresarACotizacion

        // Copia repetida: se compila PutRegresarACotizacion de OrdenController.CotizacionesYResumenes.cs (la ruta que llama el cliente)
#if false
        // Regresa una venta Confirmada o Pickeando a Cotización: libera lo reservado y revierte
        // el despacho que ya se aplicó sobre transaccionarticulos. Solo ventas.
        [HttpPost("RegresarACotizacion")]
        public async Task<ActionResult> RegresarACotizacion([FromBody] RegresarACotizacionDTO dto)
        {
            // Same user and tenant resolution as the cancellation; the tenant Id filters every
            // query in this action.
            var user = await userManager.GetUserAsync(User);
            var usercontodo = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            Guid? ordenASincronizar = null;

            // As above, the transaction is opened inside the strategy delegate so a retry starts
            // from scratch.
            return await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
            // una sola transacción para liberar, borrar y revertir
            await using var txRegreso = await context.Database.BeginTransactionAsync();
            return await RegresarEnTransaccion(txRegreso);
            });

        // Steps run in a fixed order: guards, invoice detachment, reservation release, fulfillment
        // cleanup, dispatch reversal, progress cleanup, state reset, then dock and movement
        // cleanup, with saves between stages.
        async Task<ActionResult> RegresarEnTransaccion(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction txRegreso)
        {
            // Tenant-scoped lookup; a missing or foreign order returns 404.
            var orden = await context.Ordenes.Include(x => x.OrdenItems).FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (orden == null)
                return NotFound();

            // Purchases are refused here; this action only applies to sales.
            if (orden.Cliente?.ClienteProveedor == ClienteProveedor.Proveedor)
                return BadRequest("Esta función solo aplica a ventas.");

            // Only Confirmada or Pickeando pass; for example, an order already in Cotizada or in
            // Pick gets 400.
            if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.Confirmada
             && orden.EstadoCumplimiento != EstadoCumplimientoOrden.Pickeando)
                return BadRequest("Solo se puede regresar a cotización una venta Confirmada o Pickeando.");

            // Bloquea cuando ya se cotizó oficialmente o se emitió la cotización.
            if (orden.Cotizada || orden.CotizacionEmitidaAt != null)
                return BadRequest("La venta ya se cotizó oficialmente. Usa compartir cotización o cancela la orden para regresarla.");

            // This state decides below whether reservations are released directly or returned
            // through dispatch reversal.
            var estadoCumplimientoAntesDevolver = orden.EstadoCumplimiento;
            var estadoCompraAntesDevolver = orden.EstadoCompra;

            // si el CFDI idempotente aún no se emitió (sin envelope), se desengancha el pedido
            // pendiente de facturar para que no genere una factura sobrante.
            if (await context.DocumentoRegistroCFDI.AnyAsync(d =>
                    d.InquilinoId == usercontodo.Inquilino.InquilinoId && d.Idempotente
                    && d.OrdenId == orden.OrdenId
                    && d.EstadoEnvelope == EstadoEnvelopeCFDI.SinEnvelope))
            {
                // Only the first matching pending-billing document is cleared; when none exists
                // the CFDI rows are still invalidated.
                var pedidoFacturable = await context.DocumentoPedido
                    .FirstOrDefaultAsync(d => d.InquilinoId == usercontodo.Inquilino.InquilinoId
                                           && d.OrdenId == orden.OrdenId
                                           && d.FacturacionPendiente);
                if (pedidoFacturable != null)
                    pedidoFacturable.FacturacionPendiente = false;
                // el CFDI idempotente sin envelope queda inválido
                foreach (var cfdi in await context.DocumentoRegistroCFDI
                        .Where(d => d.InquilinoId == usercontodo.Inquilino.InquilinoId
                                 && d.Idempotente && d.OrdenId == orden.OrdenId
                                 && d.EstadoEnvelope == EstadoEnvelopeCFDI.SinEnvelope)
                        .ToListAsync())
                    cfdi.EsValido = false;
            }

            // Si la venta solo pasó a Confirmada (sin haber pickeado), libera las reservas
            // antes de regresarla a Cotización. Si ya es Pickeando, el reverso de despachos
            // de abajo se encarga de devolver lo despachado.
            if (estadoCumplimientoAntesDevolver == EstadoCumplimientoOrden.Confirmada)
                await inventario.LiberarReservasOrden(orden.OrdenId);

            // borra los cumplimientos dejados por la orden y se guardan antes de los reversos
            // de despacho, para que al volver a confirmar no choquen con reservaciones viejas.
            var cumplimientosOrden = await context.CumplimientosUnidad
                .Where(c => c.InquilinoId == usercontodo.Inquilino.InquilinoId
                         && (c.OrdenId == orden.OrdenId
                             // códigos sueltos de traslados que ya llegaron despachados al muelle
                             || (c.CodigoReservacion == null && c.CodigoGenerico == null && c.CodigoPadreSerie != null
                                 && c.CodigoAlmacenOrigen == orden.CodigoAlmacen
                                 && c.EstadoTraslado == EstadoTrasladoUnidad.DespachadaAlMuelle)))
                .ToListAsync();
            // incidencias de esta orden: se desvinculan antes de borrar los cumplimientos
            var incidenciasOrden = await context.IncidenciasPorCodigo.IgnoreQueryFilters()
                .Where(i => i.InquilinoId == usercontodo.Inquilino.InquilinoId
                            && (i.OrdenId == orden.OrdenId
                                || cumplimientosOrden.Select(c => c.CumplimientoId).Contains(i.CumplimientoId)))
                .ToListAsync();
            // Incidents are unlinked and saved before their cumplimientos are removed, so no
            // incident still points at a deleted row; the save is skipped when there are none.
            foreach (var inc in incidenciasOrden) inc.CumplimientoId = null;
            if (incidenciasOrden.Count > 0) await context.SaveChangesAsync();

            // los códigos para vender posteriormente que aún cuelgan de un cumplimiento
            // se desvinculan primero, para no dejarlos huérfanos.
            foreach (var cum in cumplimientosOrden)
            {
                // One query per cumplimiento; IgnoreQueryFilters brings in rows hidden by global
                // filters, while the explicit tenant check keeps the scope.
                var invisibles = await context.CodigosPorArticulo.IgnoreQueryFilters()
                    .Where(c => c.InquilinoId == usercontodo.Inquilino.InquilinoId
                                && c.CumplimientoId == cum.CumplimientoId
                                && c.VenderPosteriormente == true)
                    .ToListAsync();
                // These codes lose their link but stay in the table, so they outlive the
                // cumplimiento they hung from.
                foreach (var inv in invisibles) inv.CumplimientoId = null;
            }

            // The removals of cumplimientos and need keys are saved before any dispatch is
            // reversed, as the comment above requires.
            context.CumplimientosUnidad.RemoveRange(cumplimientosOrden);
            // un regreso a cotización libera las llaves de necesidad de la orden.
            foreach (var nl in await context.NecesidadesLlaves
                        .Where(n => n.InquilinoId == usercontodo.Inquilino.InquilinoId
                                    && n.OrdenId == orden.OrdenId).ToListAsync())
                context.NecesidadesLlaves.Remove(nl);
            // After this save no stale reservation rows remain for the order.
            await context.SaveChangesAsync();

            // revierte el despacho por partida en orden de llegada; si un reverso falla,
            // la transacción completa se revierte.
            var despachos = await context.DespachosPartidaVenta
                .Where(f => f.InquilinoId == usercontodo.Inquilino.InquilinoId && f.OrdenId == orden.OrdenId)
                .OrderBy(f => f.FechaAlta)
                .ToListAsync();
            // Reversed oldest first by FechaAlta; any failure throws, which escapes the
            // transaction without a commit, so earlier reversals in this loop are rolled back too.
            foreach (var despacho in despachos)
            {
                // A kit component reports the kit SKU; with SkuKit null the article SKU is used,
                // e.g. a failed plain item shows its SKUArticulo in the message.
                var skuParte = despacho.SkuKit ?? despacho.SKUArticulo;
                var resultadoReverso = await inventario.RevertirDespachoPartidaVentaAsync(despacho);
                if (!resultadoReverso.Success)
                    throw new InvalidOperationException($"No se pudo revertir el despacho de {skuParte}: {resultadoReverso.Error}. Se canceló para no dejar el inventario descuadrado.");
            }

            // Dispatch rows are deleted only after every reversal succeeded.
            if (despachos.Count > 0)
                context.DespachosPartidaVenta.RemoveRange(despachos);

            // limpia el progreso de surtido ya hecho por la orden
            var exs = await context.UnidadExcepcionesVenta
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.OrdenId == orden.OrdenId)
                .ToListAsync();
            // Sale exceptions recorded while fulfilling are cleared so the next fulfillment starts
            // clean.
            if (exs.Count > 0)
                context.UnidadExcepcionesVenta.RemoveRange(exs);

            var unidades = await context.OrdenItemUnidades
                .Where(u => u.InquilinoId == usercontodo.Inquilino.InquilinoId && u.OrdenId == orden.OrdenId)
                .ToListAsync();
            // Only units without a CumplimientoId are deleted; units still linked to one stay.
            foreach (var u in unidades)
                if (u.CumplimientoId == null) context.OrdenItemUnidades.Remove(u);

            // también se borran los pedidos de entrega por unidad, para que al re-despachar
            // la venta no se dupliquen.
            var peds = await context.PedidosEntregaUnidad
                .Where(p => p.InquilinoId == usercontodo.Inquilino.InquilinoId && p.OrdenId == orden.OrdenId)
                .ToListAsync();
            // Deleting these keeps a later re-dispatch from creating duplicates.
            if (peds.Count > 0)
                context.PedidosEntregaUnidad.RemoveRange(peds);

            // Persists all cleanup before the order state changes.
            await context.SaveChangesAsync();

            // ---- Vuelve a cotización ----
            await inventario.RetirarCostoCodigosBorrador(orden.OrdenId);
            // Both state fields are set to Cotizada, whatever the purchase state was before.
            orden.EstadoCumplimiento = EstadoCumplimientoOrden.Cotizada;
            orden.EstadoCompra = EstadoCompraOrden.Cotizada;
            // al volver a Cotizada se reinicia la exigencia de control de despacho por partida
            foreach (var ordenItem in orden.OrdenItems)
                ordenItem.ExigioControlDespacho = false;
            // Runs after the items' dispatch-control flag is cleared, so the recomputed flags see
            // it as false.
            await inventario.ComputarBanderasModoProductoAsync(orden);
            // Saves the new states and item flags.
            await context.SaveChangesAsync();

            // la entrada al muelle pendiente de descargar y sus unidades se liberan después del guardado.
            var trasMuelle = await context.TransaccionArticulos
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId
                         && x.OrdenId == orden.OrdenId
                         && x.Observaciones == "Entrada en muelle (pendiente de descargar)")
                .ToListAsync();
            // The Id list is sent to the database as an IN filter on the entry-muelle link.
            var idsTrasMuelle = trasMuelle.Select(x => x.TransaccionArticuloId).ToList();
            var unisTrasMuelle = await context.UnidadItems
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId
                         && x.TransaccionArticuloIdEntradaMuelle != null
                         && idsTrasMuelle.Contains(x.TransaccionArticuloIdEntradaMuelle.Value))
                .ToListAsync();
            // Transfer state, warehouses and both movement links are cleared so the units stop
            // pointing at the dock entries queued for removal.
            foreach (var uniMuelle in unisTrasMuelle)
            {
                uniMuelle.EstadoTraslado = null;
                uniMuelle.CodigoAlmacenOrigen = null;
                uniMuelle.CodigoAlmacenDestino = null;
                uniMuelle.TransaccionArticuloId = null;
                uniMuelle.TransaccionArticuloIdEntradaMuelle = null;
            }
            // Only entries whose Observaciones match this exact text are removed.
            if (trasMuelle.Count > 0)
                context.TransaccionArticulos.RemoveRange(trasMuelle);
            await context.SaveChangesAsync();

            // los movimientos de la orden ya no sirven para reverso
            await context.Database.ExecuteSqlRawAsync(
                @"UPDATE transaccionarticulos SET SirveParaReverso = 0 WHERE OrdenId = {0} AND SirveParaReverso = 1", orden.OrdenId);
            // cancela los movimientos de inventario que efectuó la orden
            await context.TransaccionArticulos
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.OrdenId == orden.OrdenId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Cancelada, true));

            // Commits every stage; an exception or early return before this point leaves nothing
            // applied.
            await txRegreso.CommitAsync();
            // Success returns 204 with no body.
            return NoContent();
        }
        }
#endif
        #endregion
    }
}
