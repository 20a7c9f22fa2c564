/*
 * Registers a return of goods to the supplier for a purchase order inside one database
 * transaction, and answers a repeated idempotency key with the transaction id that key already
 * produced. Before any write, the method checks the order, the container, the per-product
 * quantities and any lots or serials against tenant-scoped data. The inventory service applies the
 * stock movement. The method then adds return metadata, recomputes the order's purchase status
 * from received and returned totals, and records an event and an audit entry. A single
 * SaveChangesAsync followed by the commit persists all of this together.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    /// <summary>
    /// Takes the order from the route and the return from the body, and returns the id of the
    /// applied inventory transaction.
    /// </summary>
    [HttpPost("ordenes/{ordenId:guid}/devoluciones")]
    [HttpPost("orden/{ordenId:guid}/devoluciones")]
    public async Task<ActionResult<Guid>> RegistrarDevolucion(Guid ordenId, RegistrarDevolucionProveedorDTO dto)
    {
        if (!ValidarDevolucionCompleta(dto, out var errorValidacion))
            return BadRequest(errorValidacion);

        var sesion = await ObtenerSesion();
        var recalcular = false;
        // The transaction opens before the idempotency lookup, so all reads and writes run inside
        // it; any early return disposes it uncommitted, which rolls it back.
        // The retrying execution strategy set in Startup refuses a transaction opened directly, so it runs through TransaccionResiliente.
        return await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, async tx => {
        var existente = await context.TransaccionArticulos.AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == sesion.inquilinoId && x.IdempotencyKey == dto.IdempotencyKey);
        if (existente is not null)
        {
            // A key already used for another operation type or another order gets a 409. A key
            // used for this same return gets its original id back, so a retry never posts stock
            // twice.
            if (existente.TipoDeOperacion != TipoDeOperacion.DevolucionProveedor || existente.OrdenId != ordenId)
                return Conflict("La clave de idempotencia ya fue utilizada.");
            return existente.TransaccionArticulosId;
        }

        var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId, tracking: true);
        if (orden is null) return NotFound();
        // The container must belong to one of the tenant's warehouses.
        if (!await context.Contenedores.AnyAsync(x => x.ContenedorId == dto.ContenedorId && x.Almacen.InquilinoId == sesion.inquilinoId))
            return BadRequest("El contenedor no pertenece a esta empresa.");

        // Lines for the same product are summed. For example, two lines of 3 and 2 for product A
        // give A: 5.
        var solicitadas = dto.Lineas.GroupBy(x => x.ProductoId).ToDictionary(x => x.Key, x => x.Sum(y => y.Cantidad));
        // Received and previously returned totals for this order, per product; a product with no
        // rows reads as 0 through TryGetValue.
        var recibidas = await RecibidoActivoPorProductoAsync(ordenId, sesion.inquilinoId, TipoDeOperacion.RecepcionPorFactura);
        var devueltas = await RecibidoActivoPorProductoAsync(ordenId, sesion.inquilinoId, TipoDeOperacion.DevolucionProveedor);

        var stockContenedor = await context.StockProductos
            .Where(x => x.InquilinoId == sesion.inquilinoId && x.ContenedorId == dto.ContenedorId && solicitadas.Keys.Contains(x.ProductoId))
            .ToDictionaryAsync(x => x.ProductoId, x => x.Cantidad);
        // Each product is checked against received, already returned and container stock, and the
        // first failure returns its message as a 400.
        foreach (var solicitada in solicitadas)
        {
            recibidas.TryGetValue(solicitada.Key, out var receptado);
            devueltas.TryGetValue(solicitada.Key, out var yaDevuelto);
            stockContenedor.TryGetValue(solicitada.Key, out var enContenedor);
            try
            {
                MotorConciliacionCompra.ValidarDevolucion(receptado, yaDevuelto, solicitada.Value, enContenedor);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }
        }

        var trackingProductos = await context.Productos.AsNoTracking()
            .Where(x => x.InquilinoId == sesion.inquilinoId && solicitadas.Keys.Contains(x.ProductoId))
            .ToDictionaryAsync(x => x.ProductoId, x => x.TrackingMode);
        // Every requested product must exist for the tenant, so the indexer lookup on the next
        // line cannot miss.
        if (trackingProductos.Count != solicitadas.Count) return BadRequest("Uno o más productos no pertenecen a esta empresa.");
        if (dto.Lineas.Any(x => trackingProductos[x.ProductoId] is TipoTracking.Lote or TipoTracking.Serial && x.LoteSerialId is null))
            return BadRequest("Los productos con seguimiento requieren lote o número de serie.");

        // Quantities are summed per lot or serial, and each one is paired with the product of its
        // first line.
        var lotesSolicitados = dto.Lineas.Where(x => x.LoteSerialId.HasValue)
            .GroupBy(x => x.LoteSerialId!.Value)
            .ToDictionary(x => x.Key, x => (ProductoId: x.First().ProductoId, Cantidad: x.Sum(y => y.Cantidad)));
        if (lotesSolicitados.Count > 0)
        {
            var lotes = await context.LotesSeriales.Where(x => x.InquilinoId == sesion.inquilinoId && lotesSolicitados.Keys.Contains(x.LoteSerialId)).ToListAsync();
            if (lotes.Count != lotesSolicitados.Count) return BadRequest("Uno o más lotes o series no pertenecen a esta empresa.");
            // Lot stock is read only for the chosen container; the lots themselves were already
            // confirmed to belong to the tenant.
            var stockLote = await context.StockLotes
                .Where(x => lotesSolicitados.Keys.Contains(x.LoteSerialId) && x.ContenedorId == dto.ContenedorId)
                .ToDictionaryAsync(x => x.LoteSerialId, x => x.Cantidad);
            foreach (var lote in lotes)
            {
                var solicitado = lotesSolicitados[lote.LoteSerialId];
                if (lote.ProductoId != solicitado.ProductoId) return BadRequest("El lote o serie no corresponde al producto.");
                if (lote.Tipo == TipoTracking.Serial)
                {
                    // A serial can be returned only one at a time, only while it is available, and
                    // only from the container it currently sits in.
                    if (solicitado.Cantidad > 1 || lote.EstadoSerial != EstadoSerial.Disponible || lote.ContenedorActualId != dto.ContenedorId)
                        return BadRequest("La serie no está disponible en el contenedor seleccionado.");
                }
                else if (stockLote.GetValueOrDefault(lote.LoteSerialId) < solicitado.Cantidad)
                    return BadRequest("El lote no tiene cantidad disponible suficiente.");
            }
        }

        var transaccion = new TransaccionArticulos
        {
            TransaccionArticulosId = Guid.NewGuid(),
            IdempotencyKey = dto.IdempotencyKey,
            TipoDeOperacion = TipoDeOperacion.DevolucionProveedor,
            Fecha = DateTime.Now,
            Comentarios = dto.Motivo.Trim(),
            OrdenId = ordenId,
            ContenedorId = dto.ContenedorId,
            DetalleDeTransaccionArticulos = dto.Lineas.Select(x => new DetalleDeTransaccionArticulos
            {
                DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                ProductoId = x.ProductoId,
                Cantidad = x.Cantidad,
                CostoUnitario = x.CostoUnitario,
                LoteSerialId = x.LoteSerialId
            }).ToList()
        };
        // The records below reference the id returned by the inventory service.
        var aplicado = await inventario.AplicarTransaccion(transaccion, sesion.inquilinoId, sesion.usuarioId);
        context.DevolucionesProveedorMetadata.Add(new DevolucionProveedorMetadata
        {
            DevolucionProveedorMetadataId = Guid.NewGuid(),
            InquilinoId = sesion.inquilinoId,
            TransaccionArticulosId = aplicado.TransaccionArticulosId,
            OrdenId = ordenId,
            DiferenciaConciliacionCompraId = dto.DiferenciaConciliacionCompraId,
            Motivo = dto.Motivo.Trim()
        });

        // Ordered quantities of non-service products from the cart. A missing cart gives an empty
        // map, which makes every ordered product count as settled.
        var pedidas = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
            .Where(x => x.Producto is not null && !x.Producto.Es_Servicio)
            .GroupBy(x => x.ProductoId)
            .ToDictionary(x => x.Key, x => x.Sum(y => (decimal)y.Cantidad));
        // This return is added to the earlier totals so the status check sees them after the
        // return. For example, 4 returned before plus 6 now gives 10.
        foreach (var aplicada in solicitadas)
            devueltas[aplicada.Key] = devueltas.GetValueOrDefault(aplicada.Key) + aplicada.Value;
        // The same validation runs again with zero requested and zero container stock, so only
        // each product's received and returned totals feed the margin test; what was received must
        // also cover the ordered quantity. For example, ordered 10, received 6 and returned 1 fails.
        var todasEnOrden = pedidas.Count == 0 || pedidas.All(x => MotorConciliacionCompra.ValidarDevolucion(
            recibidas.GetValueOrDefault(x.Key), devueltas.GetValueOrDefault(x.Key), 0m, 0m).DevolucionDentroDelMargen()
            && recibidas.GetValueOrDefault(x.Key) >= x.Value);
        var anterior = orden.EstadoCompra;
        // The status becomes Recibida when every ordered product passes; otherwise it becomes
        // ParcialmenteRecibida and the full-receipt date is cleared.
        var estadoNuevo = todasEnOrden ? EstadoCompraOrden.Recibida : EstadoCompraOrden.ParcialmenteRecibida;
        orden.EstadoCompra = estadoNuevo;
        if (!todasEnOrden) orden.FechaRecepcionCompleta = null;
        // The financial status is set to DevolucionSinAjuste on every return, whichever purchase
        // status was chosen.
        orden.EstadoFinancieroCompra = EstadoFinancieroCompra.Devuelto;
        context.EventosCompraOrden.Add(new EventoCompraOrden
        {
            EventoCompraOrdenId = Guid.NewGuid(),
            InquilinoId = sesion.inquilinoId,
            OrdenId = ordenId,
            TransaccionArticulosId = aplicado.TransaccionArticulosId,
            Tipo = TipoEventoCompraOrden.DevolucionSinAjuste,
            EstadoAnterior = anterior,
            EstadoNuevo = estadoNuevo,
            Fecha = DateTime.Now,
            UsuarioId = sesion.usuarioId,
            Comentario = dto.Motivo.Trim()
        });
        // The audit entry stores the previous and new status as text, along with the trimmed
        // reason.
        AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.DevolucionProveedorRegistrada, anterior.ToString(), estadoNuevo.ToString(), dto.Motivo.Trim(), transaccionId: aplicado.TransaccionArticulosId);
        // A single save writes the metadata, the order changes, the event and the audit entry, and
        // the commit then makes them durable together with the inventory writes.
        await context.SaveChangesAsync();
        await tx.CommitAsync();
        recalcular = true;
        return aplicado.TransaccionArticulosId;
        });
    }

    /// <summary>
    /// The key, the reason and at least one line with a positive quantity are required before the
    /// transaction starts.
    /// </summary>
    private static bool ValidarDevolucionCompleta(RegistrarDevolucionProveedorDTO dto, out string? error)
    {
        error = dto == null || dto.IdempotencyKey == Guid.Empty || string.IsNullOrWhiteSpace(dto.Motivo) ||
            dto.Lineas == null || dto.Lineas.Count == 0 || dto.Lineas.Any(x => x.Cantidad <= 0)
            ? "Idempotencia, motivo y líneas positivas son requeridos."
            : null;
        return error == null;
    }
}
