/*
 * Exposes administrator-only, tenant-scoped endpoints that turn requests into stock transactions
 * and read them back. Every action first resolves the current tenant and user through
 * ObtenerInquilinoActualAsync. Adjustments and receipts are built inside
 * TransaccionResiliente.EjecutarAsync. There the container and every product are checked against
 * the tenant, and tracked incoming lines get new LoteSerial records. The finished
 * TransaccionArticulos then goes to IInventarioService.AplicarTransaccion before the transaction
 * commits. Sale application, sale reversal and stock recalculation only verify ownership and
 * delegate to the same service, while the GET actions project capped, newest-first queries into
 * summary DTOs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using AutoMapper;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.Inventario;

public partial class InventarioController : ControllerBase
{
    // Copia repetida: se compila el campo context de InventarioController.cs
#if false
    /// <summary>
    /// Database context read for ownership checks and handed to TransaccionResiliente; new
    /// LoteSerial rows are added to it before AplicarTransaccion is called.
    /// </summary>
    private readonly ApplicationDbContext context;
#endif
    // Copia repetida: se compila el campo inventario de InventarioController.cs
#if false
    /// <summary>
    /// Stock service that applies transactions, sale movements and recalculation; this controller
    /// only validates and assembles input for it.
    /// </summary>
    private readonly IInventarioService inventario;
#endif

    /// <summary>
    /// Records a manual adjustment in one container and returns the new transaction id. Checks that
    /// need no database (lines present, container chosen, operation type is an adjustment) run
    /// before the tenant lookup. The rest runs inside the resilient transaction, and any BadRequest
    /// returned there leaves the lambda before CommitAsync is reached.
    /// </summary>
    [HttpPost("ajustes")]
    public async Task<ActionResult<Guid>> CrearAjuste(CrearAjusteDTO dto)
    {
        if (dto is null || dto.Lineas is null || dto.Lineas.Count == 0)
        {
            return BadRequest("El ajuste no tiene líneas");
        }
        if (dto.ContenedorId == Guid.Empty)
        {
            return BadRequest("Selecciona el contenedor");
        }
        if (!EsAjusteValido(dto.TipoDeOperacion))
        {
            return BadRequest("Tipo de operación inválido para ajuste");
        }

        var (inquilinoId, usuarioId, error, mensaje) = await ObtenerInquilinoActualAsync();
        // A non-empty message means the tenant could not be resolved: error true yields 401,
        // otherwise 400. The ids are only used when the message is blank.
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return error ? Unauthorized(mensaje) : BadRequest(mensaje);
        }

        return await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, async tx =>
        {
            // The container is loaded with its warehouse because tenant ownership is read from
            // Almacen, not from the container; a missing container and a foreign one get the same
            // 400.
            var contenedor = await context.Contenedores.AsNoTracking()
                .Include(c => c.Almacen)
                .FirstOrDefaultAsync(c => c.ContenedorId == dto.ContenedorId);
            if (contenedor is null || contenedor.Almacen.InquilinoId != inquilinoId)
            {
                return BadRequest("El contenedor no pertenece a la empresa actual");
            }

            // Null when any distinct product id is unknown or belongs to another tenant, so past
            // this check every line's ProductoId is a key in tracking and the indexer below cannot
            // throw.
            var tracking = await ProductosTrackingAsync(inquilinoId, dto.Lineas);
            if (tracking is null)
            {
                return BadRequest("Algún producto seleccionado no pertenece a la empresa actual");
            }

            // Decided once for the whole document: lines either create new lots (AJUSTE_POSITIVO,
            // ENTRADA_POR_AJUSTE) or must name an existing one (AJUSTE_NEGATIVO,
            // SALIDA_POR_AJUSTE, MERMA).
            var esEntrada = EsEntradaPorAjuste(dto.TipoDeOperacion);
            // The id is generated before the loop so lots and detail lines can point at it before
            // anything is saved. Fecha defaults to server local time and is copied to every detail
            // line and to the FechaIngreso of each lot created below.
            var transaccion = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                IdempotencyKey = dto.IdempotencyKey,
                TipoDeOperacion = dto.TipoDeOperacion,
                Fecha = dto.Fecha ?? DateTime.Now,
                Comentarios = dto.Comentarios,
                AlmacenId = contenedor.AlmacenId,
                ContenedorId = dto.ContenedorId,
                DetalleDeTransaccionArticulos = []
            };

            foreach (var linea in dto.Lineas)
            {
                // Checked per line inside the loop, so a zero or negative quantity on any line
                // rejects the whole adjustment before AplicarTransaccion runs.
                if (linea.Cantidad <= decimal.Zero)
                {
                    return BadRequest("Cada cantidad debe ser mayor a cero");
                }

                // Starts from the lot the client chose; an incoming tracked line replaces it with
                // the new lot's id, and other lines pass the sent value through.
                var loteSerialId = linea.LoteSerialId;
                var productoTracking = tracking[linea.ProductoId];
                if (productoTracking != TipoTracking.None)
                {
                    if (esEntrada)
                    {
                        if (string.IsNullOrWhiteSpace(linea.NuevoCodigo))
                        {
                            return BadRequest("El producto requiere lote o número de serie nuevo");
                        }
                        // An explicit NuevoTipoTracking wins; otherwise the product's tracking type
                        // is copied. The lot starts Disponible in the target container and links
                        // back through TransaccionOrigenId.
                        var loteSerial = new LoteSerial
                        {
                            LoteSerialId = Guid.NewGuid(),
                            InquilinoId = inquilinoId,
                            ProductoId = linea.ProductoId,
                            Tipo = linea.NuevoTipoTracking ?? productoTracking,
                            Codigo = linea.NuevoCodigo.Trim(),
                            FechaCaducidad = linea.NuevaFechaCaducidad,
                            FechaIngreso = transaccion.Fecha,
                            CostoUnitario = linea.CostoUnitario,
                            ContenedorActualId = dto.ContenedorId,
                            EstadoSerial = EstadoSerial.Disponible,
                            TransaccionOrigenId = transaccion.TransaccionArticulosId
                        };
                        context.LotesSeriales.Add(loteSerial);
                        // The lot id is assigned with Guid.NewGuid so the detail line can
                        // reference it while still unsaved.
                        loteSerialId = loteSerial.LoteSerialId;
                    }
                    else if (!linea.LoteSerialId.HasValue)
                    {
                        // Outgoing tracked lines must name the lot or serial to consume; untracked
                        // products may omit it.
                        return BadRequest("El producto tiene seguimiento; selecciona el lote o serie a descontar");
                    }
                }

                transaccion.DetalleDeTransaccionArticulos.Add(new DetalleDeTransaccionArticulos
                {
                    DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                    Fecha = transaccion.Fecha,
                    Cantidad = linea.Cantidad,
                    CostoUnitario = linea.CostoUnitario,
                    ProductoId = linea.ProductoId,
                    LoteSerialId = loteSerialId,
                    TransaccionArticulosId = transaccion.TransaccionArticulosId
                });
            }

            // Commit happens only after the service returns, so an exception from it leaves the
            // lambda without CommitAsync.
            await inventario.AplicarTransaccion(transaccion, inquilinoId, usuarioId);
            await tx.CommitAsync();
            // The Guid converts implicitly to ActionResult<Guid>, giving a 200 with the id.
            return transaccion.TransaccionArticulosId;
        }, true);
    }

    /// <summary>
    /// Lists the tenant's latest movements by Fecha, always excluding VENTA transactions. The tipo
    /// filter narrows to one operation type, so tipo=VENTA always returns an empty list.
    /// </summary>
    [HttpGet("movimientos")]
    public async Task<ActionResult<List<MovimientoResumenDTO>>> GetMovimientos(
        [FromQuery] int top = 100,
        [FromQuery] TipoDeOperacion? tipo = null)
    {
        var (inquilinoId, _, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return error ? Unauthorized(mensaje) : BadRequest(mensaje);
        }

        var query = context.TransaccionArticulos.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.TipoDeOperacion != TipoDeOperacion.Venta);
        if (tipo.HasValue)
        {
            query = query.Where(x => x.TipoDeOperacion == tipo.Value);
        }

        // top is clamped to 1..500, e.g. top=0 returns one row and top=1000 at most 500. Detail
        // lines are included so counts and totals are computed in memory after the query.
        var movimientos = await query
            .Include(x => x.Contenedor)
            .Include(x => x.ContenedorDestino)
            .Include(x => x.DetalleDeTransaccionArticulos)
            .OrderByDescending(x => x.Fecha)
            .Take(Math.Clamp(top, 1, 500))
            .ToListAsync();

        // CantidadTotal adds raw quantities across all lines regardless of product, e.g. 3 units
        // of one product and 2 of another give 5.
        return movimientos.Select(x => new MovimientoResumenDTO
        {
            TransaccionArticulosId = x.TransaccionArticulosId,
            Folio = x.Folio,
            Fecha = x.Fecha,
            TipoDeOperacion = x.TipoDeOperacion,
            ContenedorOrigenNombre = x.Contenedor?.Nombre,
            ContenedorDestinoNombre = x.ContenedorDestino?.Nombre,
            CantidadLineas = x.DetalleDeTransaccionArticulos?.Count ?? 0,
            CantidadTotal = x.DetalleDeTransaccionArticulos?.Sum(d => d.Cantidad) ?? 0,
            Comentarios = x.Comentarios,
            Cancelada = x.Cancelada
        }).ToList();
    }

    // Devuelve el tipo de seguimiento de cada producto del ajuste; null si alguno
    // no pertenece a la empresa (el control multiempresa también se valida aquí).
    private async Task<Dictionary<Guid, TipoTracking>?> ProductosTrackingAsync(
        Guid inquilinoId, List<CrearMovimientoLineaDTO> lineas)
    {
        // Distinct counts repeated lines for a product once, e.g. lines for A, A and B give 2 ids;
        // if the tenant-filtered query finds only A, the counts differ and null is returned.
        var ids = lineas.Select(l => l.ProductoId).Distinct().ToList();
        var tracking = await context.Productos.AsNoTracking()
            .Where(p => p.InquilinoId == inquilinoId && ids.Contains(p.ProductoId))
            .Select(p => new { p.ProductoId, p.TrackingMode })
            .ToListAsync();
        return tracking.Count != ids.Count
            ? null
            : tracking.ToDictionary(p => p.ProductoId, p => p.TrackingMode);
    }

    private static string? ValidarLineaSalida(
        CrearMovimientoLineaDTO linea, Dictionary<Guid, TipoTracking> tracking)
    {
        if (linea.Cantidad <= decimal.Zero)
        {
            return "Cada cantidad debe ser mayor a cero";
        }
        if (tracking[linea.ProductoId] != TipoTracking.None && !linea.LoteSerialId.HasValue)
        {
            return "El producto tiene seguimiento; selecciona el lote o serie";
        }
        return null;
    }

    /// <summary>
    /// Accepted adjustment types; anything else, such as RecepcionPorFactura or Venta, is rejected by
    /// CrearAjuste before the database is touched.
    /// </summary>
    private static bool EsAjusteValido(TipoDeOperacion t) =>
        t is TipoDeOperacion.AjusteSobrante or TipoDeOperacion.AjusteFaltante
          or TipoDeOperacion.AjusteMerma;

    /// <summary>
    /// Only AjusteSobrante creates new lots; the other adjustment types are treated as outgoing and
    /// need an existing LoteSerialId for tracked products.
    /// </summary>
    private static bool EsEntradaPorAjuste(TipoDeOperacion t) =>
        t is TipoDeOperacion.AjusteSobrante;

    /// <summary>
    /// Applies a sale order's stock movements through the service. The order must belong to the
    /// tenant and its Cliente must be a customer, so a purchase order or another tenant's order
    /// returns 400 before the service runs.
    /// </summary>
    [HttpPost("aplicar-venta")]
    public async Task<ActionResult<AplicarTransaccionResult>> AplicarVenta([FromQuery] Guid ordenId)
    {
        if (ordenId == Guid.Empty) return BadRequest("ordenId requerido");

        var (inquilinoId, usuarioId, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje)) return error ? Unauthorized(mensaje) : BadRequest(mensaje);

        // No crear "stock-out" fantasma para órdenes de compra
        var esVenta = await context.Ordenes.AnyAsync(o =>
            o.OrdenId == ordenId && o.InquilinoId == inquilinoId &&
            o.Cliente.ClienteProveedor == ClienteProveedor.Cliente);
        if (!esVenta) return BadRequest("Orden no encontrada en esta empresa");

        // A null result from the service becomes 204, otherwise it is returned with 200; any
        // exception it throws becomes a 400 carrying the exception message.
        try
        {
            var res = await inventario.RegistrarVentaDesdeOrden(ordenId, usuarioId);
            return res is null ? NoContent() : res;
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Mirror of AplicarVenta: same tenant and customer check, then the service reverses the
    /// order's stock movements; null maps to 204 and exceptions to 400.
    /// </summary>
    [HttpPost("reversar-venta")]
    public async Task<ActionResult<AplicarTransaccionResult>> ReversarVenta([FromQuery] Guid ordenId)
    {
        if (ordenId == Guid.Empty) return BadRequest("ordenId requerido");

        var (inquilinoId, usuarioId, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje)) return error ? Unauthorized(mensaje) : BadRequest(mensaje);

        var esVenta = await context.Ordenes.AnyAsync(o =>
            o.OrdenId == ordenId && o.InquilinoId == inquilinoId &&
            o.Cliente.ClienteProveedor == ClienteProveedor.Cliente);
        if (!esVenta) return BadRequest("Orden no encontrada en esta empresa");

        try
        {
            var res = await inventario.ReversarVentaOrden(ordenId, usuarioId);
            return res is null ? NoContent() : res;
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Asks the service to recompute one product's stock in one container. Both ids are required,
    /// the product must belong to the current tenant, and success answers 204 with no body.
    /// </summary>
    [HttpPost("recalcular")]
    public async Task<ActionResult> Recalcular([FromQuery] Guid productoId, [FromQuery] Guid contenedorId)
    {
        if (productoId == Guid.Empty || contenedorId == Guid.Empty)
            return BadRequest("productoId y contenedorId son requeridos");

        var (inquilinoId, usuarioId, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje)) return error ? Unauthorized(mensaje) : BadRequest(mensaje);

        var productoDeEmpresa = await context.Productos.AnyAsync(p => p.ProductoId == productoId && p.InquilinoId == inquilinoId);
        if (!productoDeEmpresa) return BadRequest("Producto no encontrado en esta empresa");

        await inventario.RecalcularStock(productoId, contenedorId);
        return NoContent();
    }

    /// <summary>
    /// Records a goods receipt as a RECEPCION transaction. Every line is incoming, so each tracked
    /// product must bring a CodigoLoteSerie and always gets a new lot; existing lots cannot be
    /// chosen here.
    /// </summary>
    [HttpPost("recepciones")]
    public async Task<ActionResult<Guid>> CrearRecepcion(CrearRecepcionDTO dto)
    {
        if (dto is null || dto.Lineas is null || dto.Lineas.Count == 0)
        {
            return BadRequest("La recepción no tiene líneas");
        }
        if (dto.ContenedorId == Guid.Empty)
        {
            return BadRequest("Selecciona el contenedor de la recepción");
        }

        var (inquilinoId, usuarioId, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return error ? Unauthorized(mensaje) : BadRequest(mensaje);
        }

        return await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, async tx =>
        {
            var contenedor = await context.Contenedores.AsNoTracking()
                .Include(c => c.Almacen)
                .FirstOrDefaultAsync(c => c.ContenedorId == dto.ContenedorId);
            if (contenedor is null || contenedor.Almacen.InquilinoId != inquilinoId)
            {
                return BadRequest("El contenedor no pertenece a la empresa actual");
            }

            // Same ownership rule as ProductosTrackingAsync, done inline: duplicates collapse with
            // Distinct, and any missing or foreign product makes the counts differ.
            var productoIds = dto.Lineas.Select(l => l.ProductoId).Distinct().ToList();
            var tracking = await context.Productos.AsNoTracking()
                .Where(p => p.InquilinoId == inquilinoId && productoIds.Contains(p.ProductoId))
                .Select(p => new { p.ProductoId, p.TrackingMode })
                .ToListAsync();
            if (tracking.Count != productoIds.Count)
            {
                return BadRequest("Algún producto seleccionado no pertenece a la empresa actual");
            }
            var trackingPorProducto = tracking.ToDictionary(p => p.ProductoId, p => p.TrackingMode);

            // El movimiento, su metadata, la orden de compra y el paquete de importación los
            // registra CrearRecepcionEnTransaccion (InventarioController.CrearRecepcionEnTransaccion.cs); lo siguiente lo repite.
            return await CrearRecepcionEnTransaccion(tx, dto, (inquilinoId, usuarioId, error, mensaje), contenedor, trackingPorProducto);
#if false

            // ParametrosConfig no está en el modelo y modoServicio no se usa más abajo.
#if false
            var modoServicio = await context.ParametrosConfig.AsNoTracking()
                .Where(p => p.InquilinoId == inquilinoId)
                .Select(p => (bool?)p.ModoServicio)
                .FirstOrDefaultAsync() == true;
#endif

            var transaccion = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                IdempotencyKey = dto.IdempotencyKey,
                TipoDeOperacion = TipoDeOperacion.RECEPCION,
                Fecha = dto.Fecha ?? DateTime.Now,
                Comentarios = dto.Comentarios,
                AlmacenId = contenedor.AlmacenId,
                ContenedorId = dto.ContenedorId,
                DetalleDeTransaccionArticulos = []
            };

            foreach (var linea in dto.Lineas)
            {
                if (linea.Cantidad <= decimal.Zero)
                {
                    return BadRequest("Cada cantidad recibida debe ser mayor a cero");
                }

                // Untracked lines always get a null LoteSerialId.
                Guid? loteSerialId = null;
                if (trackingPorProducto[linea.ProductoId] != TipoTracking.SIN_SEGUIMIENTO)
                {
                    if (string.IsNullOrWhiteSpace(linea.CodigoLoteSerie))
                    {
                        return BadRequest("El producto requiere lote o número de serie");
                    }
                    // Lot type follows the product, with SERIE_COMPLETO stored as SERIE and other
                    // types copied. The code is trimmed, so " L-01 " is stored as "L-01".
                    var loteSerial = new LoteSerial
                    {
                        LoteSerialId = Guid.NewGuid(),
                        InquilinoId = inquilinoId,
                        ProductoId = linea.ProductoId,
                        Tipo = trackingPorProducto[linea.ProductoId] == TipoTracking.SERIE_COMPLETO ? TipoTracking.SERIE : trackingPorProducto[linea.ProductoId],
                        Codigo = linea.CodigoLoteSerie.Trim(),
                        FechaCaducidad = linea.FechaCaducidad,
                        FechaIngreso = transaccion.Fecha,
                        CostoUnitario = linea.CostoUnitario,
                        ContenedorActualId = dto.ContenedorId,
                        EstadoSerial = EstadoSerial.EN_STOCK,
                        TransaccionOrigenId = transaccion.TransaccionArticulosId
                    };
                    context.LotesSeriales.Add(loteSerial);
                    loteSerialId = loteSerial.LoteSerialId;
                }

                transaccion.DetalleDeTransaccionArticulos.Add(new DetalleDeTransaccionArticulos
                {
                    DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                    Fecha = transaccion.Fecha,
                    Cantidad = linea.Cantidad,
                    CostoUnitario = linea.CostoUnitario,
                    ProductoId = linea.ProductoId,
                    LoteSerialId = loteSerialId,
                    TransaccionArticulosId = transaccion.TransaccionArticulosId
                });
            }

            // Commit only after the service applies the receipt; early returns and exceptions
            // never reach CommitAsync.
            await inventario.AplicarTransaccion(transaccion, inquilinoId, usuarioId);
            await tx.CommitAsync();
            return transaccion.TransaccionArticulosId;
#endif
        });
    }

    /// <summary>
    /// Lists the tenant's receipts newest first, with top clamped to 1..200, e.g. top=300 returns
    /// at most 200. Cancelled receipts are included and flagged through Cancelada.
    /// </summary>
    [HttpGet("recepciones")]
    public async Task<ActionResult<List<RecepcionResumenDTO>>> GetRecepciones([FromQuery] int top = 50)
    {
        var (inquilinoId, _, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return error ? Unauthorized(mensaje) : BadRequest(mensaje);
        }

        var lista = await context.TransaccionArticulos.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura)
            .Include(x => x.Contenedor)
            .Include(x => x.DetalleDeTransaccionArticulos)
            .Include(x => x.RecepcionMetadata)
            .OrderByDescending(x => x.Fecha)
            .Take(Math.Clamp(top, 1, 200))
            .ToListAsync();
        var proveedorIds = lista.Select(x => x.RecepcionMetadata?.ProveedorClienteId).OfType<Guid>().Distinct().ToList();
        var proveedores = await context.Clientes.AsNoTracking().Where(c => proveedorIds.Contains(c.ClienteId))
            .ToDictionaryAsync(c => c.ClienteId, c => c.Nombre);

        return lista.Select(x => new RecepcionResumenDTO
        {
            TransaccionArticulosId = x.TransaccionArticulosId,
            Folio = x.Folio,
            Fecha = x.Fecha,
            ProveedorNombre = x.RecepcionMetadata?.ProveedorClienteId is Guid p ? proveedores.GetValueOrDefault(p) : null,
            FacturaFolio = x.RecepcionMetadata?.FacturaFolio,
            FacturaTotal = x.RecepcionMetadata?.FacturaTotal ?? 0,
            ContenedorNombre = x.Contenedor?.Nombre,
            CantidadLineas = x.DetalleDeTransaccionArticulos?.Count ?? 0,
            CantidadTotal = x.DetalleDeTransaccionArticulos?.Sum(d => d.Cantidad) ?? 0,
            Comentarios = x.Comentarios,
            Cancelada = x.Cancelada
        }).ToList();
    }

    /// <summary>
    /// Filtering on both id and tenant means another tenant's transaction answers 404 exactly like
    /// a missing one.
    /// </summary>
    // Copia repetida: se compila ObtenerRecepcion de InventarioController.ObtenerRecepcion.cs
#if false
    [HttpGet("recepciones/{id:guid}")]
    public async Task<ActionResult<RecepcionDetalleDTO>> GetRecepcion(Guid id)
    {
        var (inquilinoId, _, error, mensaje) = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(mensaje))
        {
            return error ? Unauthorized(mensaje) : BadRequest(mensaje);
        }

        var entity = await context.TransaccionArticulos.AsNoTracking()
            .Include(x => x.Contenedor)
            .Include(x => x.DetalleDeTransaccionArticulos).ThenInclude(d => d.Producto)
            .FirstOrDefaultAsync(x => x.TransaccionArticulosId == id && x.InquilinoId == inquilinoId);
        if (entity is null)
        {
            return NotFound();
        }

        // Count and total come from the loaded lines. A line without a loaded Producto shows "—"
        // as its name and a null code, and a null detail collection yields an empty Lineas list.
        return new RecepcionDetalleDTO
        {
            TransaccionArticulosId = entity.TransaccionArticulosId,
            Folio = entity.Folio,
            Fecha = entity.Fecha,
            ContenedorNombre = entity.Contenedor?.Nombre,
            CantidadLineas = entity.DetalleDeTransaccionArticulos?.Count ?? 0,
            CantidadTotal = entity.DetalleDeTransaccionArticulos?.Sum(d => d.Cantidad) ?? 0,
            Comentarios = entity.Comentarios,
            Cancelada = entity.Cancelada,
            Lineas = entity.DetalleDeTransaccionArticulos?.Select(d => new RecepcionLineaDTO
            {
                ProductoCodigo = d.Producto?.Codigo,
                ProductoNombre = d.Producto?.Nombre ?? "—",
                Cantidad = d.Cantidad,
                CostoUnitario = d.CostoUnitario
            }).ToList() ?? []
        };
    }
#endif
}
