/*
 * Records a goods receipt inside a transaction the caller supplies, and can tie it to a purchase
 * order and an import-receipt package. Validation runs first. A package must belong to the tenant
 * and be either unused or already owned by this same idempotent retry. The order comes from the
 * DTO, the package or an earlier transaction with the same key, and the quantities must fit what
 * the order still allows. It then builds one Entrada movement and hands it to
 * inventario.AplicarTransaccion, and the transaction that call returns drives the package link,
 * the receipt closing, the order states and one order event.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using System;

namespace Brimezo.Server.Controllers.Inventario
{
    public partial class InventarioController : ControllerBase
    {

        /// <summary>
        /// Precondition: productosValidos holds the tracking type of every product in dto.Lineas,
        /// and contenedor supplies only the warehouse id for the header. ctxt.Item1 is used as the
        /// tenant id and ctxt.Item2 as the user id. The returned Guid is the transaction
        /// AplicarTransaccion reports, which can differ from the one built here.
        /// </summary>
        private async Task<ActionResult<Guid>> CrearRecepcionEnTransaccion(
            IDbContextTransaction tx,
            CrearRecepcionDTO dto,
            (Guid, string, bool, string) ctxt,
            Contenedor contenedor,
            Dictionary<Guid, TipoTracking> productosValidos)
        {
            // Local copy, so the order can be filled in from the package or from an earlier
            // transaction without touching dto.OrdenCompraId.
            Guid? ordenCompraId = dto.OrdenCompraId;

            ReciboImportacionPaquete? paqueteValidar = null;
            if (dto.ReciboImportacionPaqueteId.HasValue)
            {
                // The package is accepted only if its parent import receipt belongs to the tenant,
                // so another tenant's package is treated as missing.
                paqueteValidar = await context.RecibosImportacionPaquetes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.ReciboImportacionPaqueteId == dto.ReciboImportacionPaqueteId.Value
                        && context.RecibosImportacion.Any(r => r.ReciboImportacionId == p.ReciboImportacionId
                            && r.InquilinoId == ctxt.Item1));

                if (paqueteValidar == null)
                    return BadRequest("El paquete del recibo de importación no existe");
                if (paqueteValidar.Estado == EstadoPaqueteRecibo.Rechazado)
                    return BadRequest("El paquete fue rechazado, restáuralo antes de crear la recepción");
                // A package already linked to a transaction passes only when this request's
                // idempotency key belongs to that very transaction; a null key always counts as a
                // second receipt.
                if (paqueteValidar.TransaccionArticulosId != null)
                {
                    var esReintento = dto.IdempotencyKey != null
                        && await context.TransaccionArticulos
                            .AnyAsync(t => t.InquilinoId == ctxt.Item1
                                && t.IdempotencyKey == dto.IdempotencyKey
                                && t.TransaccionArticulosId == paqueteValidar.TransaccionArticulosId);

                    if (!esReintento)
                        return BadRequest("El paquete ya fue procesado en otra recepción");
                }

                // La orden del paquete manda: si el usuario no la indicó, se asume; si la indicó
                // y no coincide, se rechaza para no recibir contra el paquete equivocado.
                if (ordenCompraId != null && paqueteValidar.OrdenId != null && ordenCompraId != paqueteValidar.OrdenId)
                    return BadRequest("La orden seleccionada no coincide con la orden del paquete.");

                // Example: a DTO without an order and a package with order X gives ordenCompraId =
                // X; a package without an order keeps the DTO's value, which may be null.
                ordenCompraId ??= paqueteValidar.OrdenId;
            }
            // True when a transaction with this key already exists for the tenant; it turns off
            // the order validity, state and quantity checks below, so a retry still passes after
            // the order has reached recibida.
            var ordenYaRecibida = false;
            if (dto.IdempotencyKey != null)
            {
                var mov = context.TransaccionArticulos
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == ctxt.Item1 && x.IdempotencyKey == dto.IdempotencyKey);

                var existente = await mov
                    .Select(x => new { x.TransaccionArticulosId, x.OrdenId })
                    .FirstOrDefaultAsync();

                ordenYaRecibida = existente != null;

                // A key already used for another order is rejected; this includes an earlier
                // transaction with no order when an order is now given, since null differs from
                // any id.
                if (existente != null && ordenCompraId != null && existente.OrdenId != ordenCompraId)
                    return BadRequest("La clave de idempotencia ya fue usada para otra orden.");

                // A retry without order information inherits the order of the earlier transaction,
                // which may itself be null.
                if (existente != null && ordenCompraId == null)
                    ordenCompraId = existente.OrdenId;
            }

            if (ordenCompraId != null)
            {
                // This no-tracking load is for validation only; the order is loaded again,
                // tracked, when its state is updated.
                var ordenCompra = await context.Ordenes
                    .AsNoTracking()
                    .Include(x => x.Carrito)
                        .ThenInclude(x => x.Articulos)
                            .ThenInclude(x => x.Producto)
                    .Include(x => x.Cliente)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenCompraId
                        && x.InquilinoId == ctxt.Item1);

                // The order must belong to the tenant and its client must be flagged as a
                // supplier; both failures return the same message.
                if (ordenCompra == null || ordenCompra.Cliente?.ClienteProveedor != ClienteProveedor.Proveedor)
                    return BadRequest("La orden de compra no existe en esta empresa.");

                if (!ordenYaRecibida && (!ordenCompra.Aceptada || ordenCompra.Cancelada))
                    return BadRequest("La orden de compra no está vigente.");

                if (!ordenYaRecibida && (ordenCompra.EstadoCompra == EstadoCompraOrden.Recibida
                    || ordenCompra.EstadoCompra == EstadoCompraOrden.Cerrada
                    || ordenCompra.EstadoCompra == EstadoCompraOrden.Cancelada))
                    return BadRequest("La orden de compra ya no admite recepciones.");

                // A supplier given in the DTO must be the order's client; when absent it is filled
                // from the order and later stored in RecepcionMetadata.
                if (dto.ProveedorClienteId != null && dto.ProveedorClienteId != ordenCompra.ClienteId)
                    return BadRequest("El proveedor de la recepción no coincide con la orden de compra.");

                dto.ProveedorClienteId ??= ordenCompra.ClienteId;
                // Ordered quantity per product, leaving out services and cart lines whose product
                // did not load; several cart lines for one product are summed, for example 4 + 6
                // gives 10.
                var cantidadesOrdenadas = (ordenCompra.Carrito?.Articulos ?? new List<Brimezo.Shared.Models.ConfigProducto.ArticuloCarrito>())
                    .Where(x => x.Producto != null && !x.Producto.Es_Servicio)
                    .GroupBy(x => x.ProductoId)
                    .ToDictionary(x => x.Key, x => x.Sum(a => (decimal)a.Cantidad));

                // An order made only of services has nothing to receive.
                if (cantidadesOrdenadas.Count == 0)
                    return BadRequest("La orden de compra no contiene productos por recibir.");

                // Si ya existe una recepción con esta IdempotencyKey, el reintento
                // devuelve el estado actual de la orden sin duplicar líneas.
                if (!ordenYaRecibida)
                {
                    // Prior received quantity per product, summed over the detail rows of every
                    // non-cancelled Entrada transaction of this order.
                    var cantidadesRecibidas = await context.TransaccionArticulos
                        .AsNoTracking()
                        .Where(x => x.OrdenId == ordenCompraId
                            && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura
                            && !x.Cancelada)
                        .SelectMany(x => x.DetalleDeTransaccionArticulos)
                        .GroupBy(x => x.ProductoId)
                        .Select(x => new { ProductoId = x.Key, Cantidad = x.Sum(d => d.Cantidad) })
                        .ToDictionaryAsync(x => x.ProductoId, x => x.Cantidad);

                    // La validación usa agregados en memoria: comparar x.Producto
                    // en LINQ traduce la navegación a una columna fantasma ProductoId1.
                    foreach (var recepcionLinea in dto.Lineas.GroupBy(x => x.ProductoId).ToDictionary(x => x.Key, x => x.Sum(d => d.Cantidad)))
                    {
                        // Any product outside the non-service ordered set is rejected, including a
                        // service that is on the order.
                        if (!cantidadesOrdenadas.TryGetValue(recepcionLinea.Key, out var ordenado))
                            return BadRequest("La recepción contiene un producto que no pertenece a la orden de compra.");

                        cantidadesRecibidas.TryGetValue(recepcionLinea.Key, out var recibidoAntes);
                        // Example: ordered 10, received before 6, and two request lines of the
                        // same product with 3 and 2; their sum 5 makes 11 > 10, so the request is
                        // rejected. A product never received gets recibidoAntes 0 from
                        // TryGetValue.
                        if (recibidoAntes + recepcionLinea.Value > ordenado)
                            return BadRequest($"La cantidad recibida excede la orden de compra. Ordenada: {ordenado:0.####}; recibida previamente: {recibidoAntes:0.####}.");
                    }
                }
            }
            // The movement id is generated here so that lot entries and detail rows can point to
            // it before anything is saved. Fecha falls back to server local time and is reused for
            // every detail row and lot.
            var mov1 = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                IdempotencyKey = dto.IdempotencyKey,
                TipoDeOperacion = TipoDeOperacion.RecepcionPorFactura,
                Fecha = dto.Fecha ?? DateTime.Now,
                Comentarios = dto.Comentarios,
                // Mantiene la cabecera compatible con reportes que aún leen TransaccionArticulos.AlmacenId.
                AlmacenId = contenedor.AlmacenId,
                ContenedorId = dto.ContenedorId,
                OrdenId = ordenCompraId,
                DetalleDeTransaccionArticulos = new List<DetalleDeTransaccionArticulos>(),
                RecepcionMetadata = new RecepcionMetadata
                {
                    RecepcionMetadataId = Guid.NewGuid(),
                    ProveedorClienteId = dto.ProveedorClienteId,
                    FacturaFolio = dto.FacturaFolio,
                    FacturaFecha = dto.FacturaFecha,
                    FacturaTotal = dto.FacturaTotal,
                    FacturaIdXml = dto.FacturaIdXml
                }
            };

            foreach (var linea in dto.Lineas)
            {
                if (linea.Cantidad <= 0)
                    return BadRequest("Cada cantidad debe ser mayor a cero");

                Guid? loteSerialId = null;
                // The indexer throws if a line's product is missing from productosValidos, so the
                // caller must already have checked every product.
                var tracking = productosValidos[linea.ProductoId];

                // A tracked product needs a non-blank code, and each such line creates its own
                // LoteSerial in the container, marked available and pointing back to this
                // movement.
                if (tracking != TipoTracking.None)
                {
                    if (string.IsNullOrWhiteSpace(linea.Codigo))
                        return BadRequest("El producto requiere lote o número de serie");

                    // Tipo takes the line's explicit tracking type when given; otherwise a product
                    // tracked as Ambos defaults to Lote, and any other product uses its own
                    // tracking type.
                    var loteSerial = new LoteSerial
                    {
                        LoteSerialId = Guid.NewGuid(),
                        InquilinoId = ctxt.Item1,
                        ProductoId = linea.ProductoId,
                        Tipo = linea.TipoTracking ?? (tracking == TipoTracking.LoteYSerial ? TipoTracking.Lote : tracking),
                        Codigo = linea.Codigo.Trim(),
                        FechaCaducidad = linea.FechaCaducidad,
                        FechaIngreso = mov1.Fecha,
                        CostoUnitario = linea.CostoUnitario,
                        ContenedorActualId = dto.ContenedorId,
                        EstadoSerial = EstadoSerial.Disponible,
                        TransaccionOrigenId = mov1.TransaccionArticulosId
                    };

                    // Added directly to the context rather than through mov1, so it waits in the
                    // change tracker alongside the movement.
                    context.LotesSeriales.Add(loteSerial);
                    loteSerialId = loteSerial.LoteSerialId;
                }

                // Each request line becomes its own detail row, even when several lines share a
                // product.
                mov1.DetalleDeTransaccionArticulos.Add(new DetalleDeTransaccionArticulos
                {
                    DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                    Fecha = mov1.Fecha,
                    Cantidad = linea.Cantidad,
                    CostoUnitario = linea.CostoUnitario,
                    ProductoId = linea.ProductoId,
                    LoteSerialId = loteSerialId,
                    TransaccionArticulosId = mov1.TransaccionArticulosId
                });
            }

            // Every later write uses the transaction returned here rather than mov1.
            var result = await inventario.AplicarTransaccion(mov1, ctxt.Item1, ctxt.Item2);
            // When the service returns a different transaction than mov1, all tracked entities are
            // detached, so the SaveChangesAsync calls below do not write the unused mov1 graph or
            // its pending LoteSerial rows.
            if (result.TransaccionArticulosId != mov1.TransaccionArticulosId)
            {
                context.ChangeTracker.Clear();
            }

            if (dto.ReciboImportacionPaqueteId.HasValue)
            {
                // Loaded with tracking and with all its packages, because the package state, and
                // possibly the receipt state, are changed and saved here.
                var reciboPadre = await context.RecibosImportacion
                    .Include(r => r.Paquetes)
                    .FirstOrDefaultAsync(r => r.InquilinoId == ctxt.Item1
                        && r.Paquetes.Any(p => p.ReciboImportacionPaqueteId == dto.ReciboImportacionPaqueteId.Value));
                var paqueteActualizar = reciboPadre?.Paquetes
                    .FirstOrDefault(p => p.ReciboImportacionPaqueteId == dto.ReciboImportacionPaqueteId.Value);

                // The link is written only if the package is still free or already points to the
                // same transaction; a package taken meanwhile by another receipt is left as is,
                // and no error is raised.
                if (paqueteActualizar != null
                    && (paqueteActualizar.TransaccionArticulosId is null || paqueteActualizar.TransaccionArticulosId == result.TransaccionArticulosId))
                {
                    paqueteActualizar.TransaccionArticulosId = result.TransaccionArticulosId;
                    paqueteActualizar.Estado = EstadoPaqueteRecibo.Procesado;

                    // The current package was just set to Procesado in memory, so it counts here;
                    // the receipt closes once every package is Procesado or Rechazado.
                    if (reciboPadre!.Paquetes.All(p => p.Estado == EstadoPaqueteRecibo.Procesado
                        || p.Estado == EstadoPaqueteRecibo.Rechazado))
                    {
                        reciboPadre.Estado = EstadoReciboImportacion.Procesado;
                    }

                    await context.SaveChangesAsync();
                }
            }

            if (ordenCompraId != null)
            {
                // Only one event is kept per transaction, so a retry that returns an
                // already-logged transaction skips the state update and the event.
                var eventoYaRegistrado = await context.EventosCompraOrden
                    .AnyAsync(x => x.TransaccionArticulosId == result.TransaccionArticulosId);

                if (!eventoYaRegistrado)
                {
                // Reloaded with tracking so the state changes below get saved; FirstAsync relies
                // on the order having been found during validation.
                var ordenCompra = await context.Ordenes
                    .Include(x => x.Carrito)
                        .ThenInclude(x => x.Articulos)
                            .ThenInclude(x => x.Producto)
                    .FirstAsync(x => x.OrdenId == ordenCompraId
                        && x.InquilinoId == ctxt.Item1);

                var cantidadesOrdenadas = (ordenCompra.Carrito?.Articulos ?? new List<Brimezo.Shared.Models.ConfigProducto.ArticuloCarrito>())
                    .Where(x => x.Producto != null && !x.Producto.Es_Servicio)
                    .GroupBy(x => x.ProductoId)
                    .ToDictionary(x => x.Key, x => x.Sum(a => (decimal)a.Cantidad));

                // This reads the database, so the receipt just applied counts only if it has
                // already been written when this query runs.
                var cantidadesRecibidas = await context.TransaccionArticulos
                    .AsNoTracking()
                    .Where(x => x.OrdenId == ordenCompraId
                        && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura
                        && !x.Cancelada)
                    .SelectMany(x => x.DetalleDeTransaccionArticulos)
                    .GroupBy(x => x.ProductoId)
                    .Select(x => new { ProductoId = x.Key, Cantidad = x.Sum(d => d.Cantidad) })
                    .ToDictionaryAsync(x => x.ProductoId, x => x.Cantidad);

                // Complete only when every ordered product has a received total at least equal to
                // the ordered one. Example: ordered A 10 and B 5, received A 10 and B 4, gives
                // recibidaParcial.
                var recepcionCompleta = cantidadesOrdenadas.All(x =>
                    cantidadesRecibidas.TryGetValue(x.Key, out var recibida) && recibida >= x.Value);

                var estadoAnterior = ordenCompra.EstadoCompra;
                var estadoNuevo = recepcionCompleta
                    ? EstadoCompraOrden.Recibida
                    : EstadoCompraOrden.ParcialmenteRecibida;

                // The computed move is checked against the purchase flow before it is assigned.
                FlujoCompraOrden.ValidarTransicion(estadoAnterior, estadoNuevo);

                ordenCompra.EstadoCompra = estadoNuevo;
                // Any supplier invoice linked to the order makes the financial state facturada;
                // otherwise a complete receipt sets pendiente and a partial one sets noAplica.
                var tieneFactura = await context.FacturasProveedorOrdenes
                    .AnyAsync(x => x.OrdenId == ordenCompra.OrdenId);

                // La recepción no concilia ni paga; esos indicadores conservan sus bloqueos
                // independientes y solo se alinean con el estado maestro de abastecimiento.
                ordenCompra.EstadoFinancieroCompra = tieneFactura
                    ? EstadoFinancieroCompra.ListaParaPagar
                    : recepcionCompleta ? EstadoFinancieroCompra.PendienteFactura : EstadoFinancieroCompra.NoAplica;

                // A partial receipt leaves any earlier completion date unchanged.
                if (recepcionCompleta)
                    ordenCompra.FechaRecepcionCompleta = DateTime.Now;

                // The event records both states and the user, and its TransaccionArticulosId is
                // what the check above looks for on later retries.
                context.EventosCompraOrden.Add(new EventoCompraOrden
                {
                    EventoCompraOrdenId = Guid.NewGuid(),
                    InquilinoId = ctxt.Item1,
                    OrdenId = ordenCompra.OrdenId,
                    TransaccionArticulosId = result.TransaccionArticulosId,
                    Tipo = recepcionCompleta
                        ? TipoEventoCompraOrden.RecepcionCompleta
                        : TipoEventoCompraOrden.RecepcionParcial,
                    EstadoAnterior = estadoAnterior,
                    EstadoNuevo = estadoNuevo,
                    Fecha = DateTime.Now,
                    UsuarioId = ctxt.Item2,
                    Comentario = recepcionCompleta
                        ? "Recepción completa de la orden de compra."
                        : "Recepción parcial de la orden de compra."
                });

                await context.SaveChangesAsync();
                }
            }

            // The commit happens only here; every earlier return leaves tx uncommitted for the
            // caller to handle.
            await tx.CommitAsync();
            return result.TransaccionArticulosId;
        }
    }
}
