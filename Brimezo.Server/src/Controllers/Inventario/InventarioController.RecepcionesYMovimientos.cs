/*
 * Validates each inventory request against the caller's company, then passes the actual stock
 * movement to a transaction service and returns its result. Every action first resolves the
 * current company and checks that each product, container, supplier, order or lot it touches
 * belongs to that company before anything is written. Supplier receipts are the longest path.
 * Their lines become one package of lots, serial codes and container entries, which is booked
 * inside a serializable transaction and followed by receipt metadata and purchase order and quote
 * status updates. The read endpoints list recent receipts and group positive stock by lot,
 * container and warehouse.
 */
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Data;
using Brimezo.Server.Helpers;
using Brimezo.Server.Middleware;
using Brimezo.Server.Services.Inventario;
using Brimezo.Server.Services.Auth;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Usuarios;

namespace Brimezo.Server.Controllers.Inventario;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class InventarioController : ControllerBase
{
    /// <summary>
    /// Moves stock from one container to another of the same company. The check below blocks moves
    /// from a production warehouse into a product warehouse unless the caller flags the request as
    /// a WIP return.
    /// </summary>
    [HttpPost("contenedores/{origenId}/transferir-a/{destinoId}")]
    public async Task<ActionResult<TransaccionResultadoDetalladoDTO>> Transferir(
        Guid origenId,
        Guid destinoId,
        bool esDevolucionWip = false)
    {
        // Every action starts with this company lookup. A non-empty ErrorMessage ends the request
        // with 401 when IsUnauthorized is set and with 400 otherwise, so nothing below runs
        // without a company id.
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        // Ownership is matched through the container's warehouse (Almacen.InquilinoId), so an id
        // from another company gets the same answer as an id that does not exist.
        var origenPertenece = await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == origenId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!origenPertenece)
            return BadRequest("Contenedor origen no encontrado o no pertenece a la empresa actual");

        var destinoPertenece = await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == destinoId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!destinoPertenece)
            return BadRequest("Contenedor destino no encontrado o no pertenece a la empresa actual");

        // Both containers are loaded again, untracked and with their warehouse, only to read the
        // warehouse type.
        var origenContenedor = await context.Contenedores
            .AsNoTracking()
            .Include(c => c.Almacen)
            .FirstOrDefaultAsync(c => c.ContenedorId == origenId);

        var destinoContenedor = await context.Contenedores
            .AsNoTracking()
            .Include(c => c.Almacen)
            .FirstOrDefaultAsync(c => c.ContenedorId == destinoId);

        // If either load returned null, this guard is skipped rather than failing the request.
        if (!esDevolucionWip &&
            origenContenedor != null &&
            destinoContenedor != null &&
            origenContenedor.Almacen.Tipo == TipoAlmacen.Produccion &&
            destinoContenedor.Almacen.Tipo == TipoAlmacen.Producto)
        {
            return BadRequest("Devoluciones/retornos de producción no son válidos para este flujo. Usa el proceso correspondiente.");
        }

        // The service receives only the two container ids, with no product or quantity, plus
        // IgnorarRestricciones and UTC now as the date. Its detailed result is returned to the
        // client unchanged.
        var resultado = await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
        {
            Tipo = TipoTransaccion.TraspasoEntreContenedoresOAlmacenes,
            Fecha = DateTime.UtcNow,
            ContenedorBajaId = origenId,
            ContenedorEntradaId = destinoId,
            IgnorarRestricciones = true,
            UsuarioActual = User,
            ContextoCreacion = "Transferencia desde consulta de existencias"
        });

        return Ok(resultado);
    }

    /// <summary>
    /// Books a supplier invoice receipt into one destination container and returns the new
    /// transaction id. Each line needs one of three things: an existing lot, a sequence plus expiry
    /// to create a lot, or, for serial-tracked products, one serial per unit.
    /// </summary>
    [HttpPost("recepciones")]
    public async Task<ActionResult<Guid>> CrearRecepcion(CrearRecepcionDTO dto)
    {
        // A null body, a null line list and an empty list are all rejected the same way, before
        // the company lookup.
        if (dto == null || dto.Lineas == null || dto.Lineas.Count == 0)
            return BadRequest("La recepción no tiene líneas");

        if (dto.ContenedorId == Guid.Empty)
            return BadRequest("Selecciona el contenedor destino");

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        // The container is loaded with its warehouse because the company is only reachable through
        // Almacen. A missing container and a foreign one get the same message.
        var contenedor = await context.Contenedores
            .AsNoTracking()
            .Include(c => c.Almacen)
            .FirstOrDefaultAsync(c => c.ContenedorId == dto.ContenedorId);

        if (contenedor == null || contenedor.Almacen.InquilinoId != ctxt.InquilinoId)
            return BadRequest("El contenedor seleccionado no pertenece a la empresa actual");

        // Product ids are de-duplicated so that two lines for the same product count once. For
        // example, three lines over two products expect exactly two dictionary entries; any
        // foreign or missing product drops the count below that.
        var productoIds = dto.Lineas.Select(l => l.ProductoId).Distinct().ToList();
        // Maps each valid product to its tracking mode, which later decides whether a line is
        // handled as serial or lot.
        var productosValidos = await context.Productos
            .AsNoTracking()
            .Where(p => productoIds.Contains(p.ProductoId) && p.InquilinoId == ctxt.InquilinoId)
            .Select(p => new { p.ProductoId, p.TrackingMode })
            .ToDictionaryAsync(p => p.ProductoId, p => p.TrackingMode);

        if (productosValidos.Count != productoIds.Count)
            return BadRequest("Algún producto seleccionado no pertenece a la empresa actual");

        // Supplier and purchase order are optional, and each is checked only when supplied.
        if (dto.ProveedorClienteId != null)
        {
            var proveedorOk = await context.ClientesProveedores.AnyAsync(c =>
                c.ClienteProveedorId == dto.ProveedorClienteId && c.InquilinoId == ctxt.InquilinoId);
            if (!proveedorOk)
                return BadRequest("El proveedor seleccionado no pertenece a la empresa actual");
        }

        if (dto.OrdenCompraId.HasValue)
        {
            var ordenOk = await context.Ordenes.AnyAsync(o =>
                o.OrdenId == dto.OrdenCompraId.Value && o.InquilinoId == ctxt.InquilinoId);
            if (!ordenOk)
                return BadRequest("La orden de compra no pertenece a la empresa actual");
        }

        // A lot counts as belonging to the company when at least one container inventory row in a
        // company warehouse carries it. A lot with no inventory row at all fails this check.
        var loteIds = dto.Lineas.Where(l => l.LoteId != null).Select(l => l.LoteId!.Value).Distinct().ToList();
        if (loteIds.Count > 0)
        {
            var lotesValidos = await context.InventarioContenedores
                .AsNoTracking()
                .Where(ic => ic.LoteId != null && loteIds.Contains(ic.LoteId.Value) && ic.Contenedor.Almacen.InquilinoId == ctxt.InquilinoId)
                .Select(ic => ic.LoteId)
                .Distinct()
                .CountAsync();
            // The distinct lot ids found must equal the distinct lot ids requested, so a lot
            // repeated on several lines does not skew the comparison.
            if (lotesValidos != loteIds.Count)
                return BadRequest("Algún lote seleccionado no pertenece a la empresa actual");
        }

        // Everything from here runs at Serializable isolation inside
        // TransaccionResiliente.EjecutarAsync. A BadRequest returned from inside the lambda
        // becomes the action's result.
        return await TransaccionResiliente.EjecutarAsync(context, IsolationLevel.Serializable, async _ =>
        {
            // One package collects the lots, serial codes and container entries of every line and
            // goes to the transaction service in a single call.
            var paquete = new ReciboImportacionPaquete
            {
                ProveedorClienteIdResuelto = dto.ProveedorClienteId
            };

            // Without an invoice folio, a fallback is built from "RC-" plus the UTC date and time
            // to the minute. That value goes to lots and serial codes, while the metadata saved
            // later keeps dto.FacturaFolio as sent.
            var facturaFolio = dto.FacturaFolio ?? $"RC-{DateTime.UtcNow:yyyyMMddHHmm}";
            // Each entry pairs a code sequence and a user that must exist before booking. All
            // entries point at the same shared package.
            var paquetesValidar = new List<(Guid CodigoSecuenciaId, Guid UsuarioId, ReciboImportacionPaquete Paquete)>();

            foreach (var linea in dto.Lineas)
            {
                if (!productosValidos.TryGetValue(linea.ProductoId, out var tracking))
                    return BadRequest($"Producto no encontrado o no pertenece a la empresa actual: {linea.ProductoId}");

                decimal cantidadBase;
                // An empty unit id means the quantity is already in the product's base unit.
                // Otherwise the conversion service maps it into the unit given by the product's
                // UnidadMedidaId.
                var unidadOrigen = linea.UnidadMedidaOrigenId == Guid.Empty ? (Guid?)null : linea.UnidadMedidaOrigenId;
                if (unidadOrigen != null)
                {
                    cantidadBase = await _unidadConversionService.ConvertirAsync(
                        linea.ProductoId,
                        linea.Cantidad,
                        unidadOrigen.Value,
                        producto => producto.UnidadMedidaId);
                }
                else
                {
                    cantidadBase = linea.Cantidad;
                }

                // Serial-tracked lines produce one unit code per serial and skip the lot branch
                // entirely through the continue at the end.
                if (tracking == TipoTracking.Serie)
                {
                    if (linea.CodigoSecuenciaId == null)
                        return BadRequest("Los productos con tracking por serie requieren secuencia de series");
                    
                    if (!dto.UsuarioId.HasValue)
                        return BadRequest("El usuario es requerido para crear códigos de serie");

                    // Serials are trimmed and blank entries are dropped before counting, so a list
                    // of four with one blank counts as three.
                    var series = linea.Series != null 
                        ? linea.Series.Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList()
                        : new List<string>();
                    
                    // The base quantity is cast to int for this comparison, which truncates
                    // fractions. For example, 3.7 base units require exactly 3 serials.
                    if (series.Count != (int)cantidadBase)
                        return BadRequest($"Cantidad de series ({series.Count}) no coincide con cantidad recibida ({cantidadBase})");

                    // Only serials already stored for the same product are reported. The same text
                    // under another product does not block the receipt.
                    var duplicadasDb = await context.CodigosUnitarios
                        .AsNoTracking()
                        .Where(c => c.ProductoId == linea.ProductoId && series.Contains(c.Codigo))
                        .Select(c => c.Codigo)
                        .ToListAsync();

                    if (duplicadasDb.Count > 0)
                        return BadRequest($"Serie(s) ya registrada(s): {string.Join(", ", duplicadasDb.Distinct().OrderBy(x => x))}");

                    // Each serial becomes a unit code carrying the line's cost, expiry and
                    // sequence plus the receipt folio. LineaIndex here is the serial's position in
                    // the trimmed list.
                    foreach (var (codigo, idx) in series.Select((c, i) => (c, i)))
                    {
                        paquete.CodigosUnitarios.Add(new ReciboImportacionCodigoUnitarioParam
                        {
                            LineaIndex = idx,
                            ProductoId = linea.ProductoId,
                            Codigo = codigo,
                            ContenedorId = dto.ContenedorId,
                            CodigoSecuenciaId = linea.CodigoSecuenciaId,
                            FacturaFolio = facturaFolio,
                            PrecioCosto = linea.PrecioCosto,
                            FechaCaducidad = linea.FechaCaducidad
                        });
                    }

                    // The container entry for a serial line is added here because the continue
                    // below skips the shared one after the lot branch.
                    paquete.InventarioContenedoresParam.Add(new ReciboImportacionInventarioContenedorParam
                    {
                        LineaIndex = linea.LineaIndex,
                        ProductoId = linea.ProductoId,
                        ContenedorId = dto.ContenedorId
                    });

                    paquetesValidar.Add((linea.CodigoSecuenciaId.Value, dto.UsuarioId.Value, paquete));
                    continue;
                }

                // An existing lot id is passed through as is. With no lot, the line must supply
                // both a code sequence and an expiry date so that a new lot can be created.
                if (linea.LoteId != null)
                {
                    paquete.LotesParam.Add(new ReciboImportacionLoteParam
                    {
                        LineaIndex = linea.LineaIndex,
                        LoteId = linea.LoteId
                    });
                }
                else
                {
                    if (linea.CodigoSecuenciaId == null || linea.FechaCaducidad == null)
                        return BadRequest("Se requiere lote o secuencia+caducidad para recibir este producto");

                    if (!dto.UsuarioId.HasValue)
                        return BadRequest("El usuario es requerido para crear el lote");

                    // New lots go into Lotes, separate from LotesParam, which references existing
                    // lots.
                    paquete.Lotes.Add(new ReciboImportacionLoteParam
                    {
                        LineaIndex = linea.LineaIndex,
                        CodigoSecuenciaId = linea.CodigoSecuenciaId.Value,
                        FacturaFolio = facturaFolio,
                        PrecioCosto = linea.PrecioCosto,
                        FechaCaducidad = linea.FechaCaducidad.Value
                    });

                    paquetesValidar.Add((linea.CodigoSecuenciaId.Value, dto.UsuarioId.Value, paquete));
                }

                // Every non-serial line, whether its lot is existing or new, gets one container
                // entry for the receipt's destination.
                paquete.InventarioContenedoresParam.Add(new ReciboImportacionInventarioContenedorParam
                {
                    LineaIndex = linea.LineaIndex,
                    ProductoId = linea.ProductoId,
                    ContenedorId = dto.ContenedorId,
                    Cantidad = cantidadBase
                });
            }

            {
                // All distinct sequence ids must belong to the company. When every line used an
                // existing lot the list is empty, and the zero-to-zero count passes.
                var codigosSecuenciaIds = paquetesValidar.Select(p => p.CodigoSecuenciaId).Distinct().ToList();
                var secuenciasCount = await context.SecuenciasCodigoPrefijo
                    .AsNoTracking()
                    .Where(s => codigosSecuenciaIds.Contains(s.CodigoSecuenciaId) && s.InquilinoId == ctxt.InquilinoId)
                    .CountAsync();

                if (secuenciasCount != codigosSecuenciaIds.Count)
                    return BadRequest("Una o más secuencias de código no pertenecen a la empresa actual");
            }

            // Each entry is checked for a row in CodigosSecuencia and for the user id taken from
            // the request body. Repeated entries are checked repeatedly.
            foreach (var paqueteValidar in paquetesValidar)
            {
                var codigoExiste = await context.CodigosSecuencia
                    .AsNoTracking()
                    .AnyAsync(cs => cs.CodigoSecuenciaId == paqueteValidar.CodigoSecuenciaId);

                if (!codigoExiste)
                    return BadRequest($"No se encontró el código de secuencia: {paqueteValidar.CodigoSecuenciaId}");

                var usuarioExiste = await context.Usuarios
                    .AsNoTracking()
                    .AnyAsync(u => u.UsuarioId == paqueteValidar.UsuarioId);

                if (!usuarioExiste)
                    return BadRequest("El usuario actual no existe en el sistema");
            }

            // The receipt is booked as RecepcionFacturaProveedor with the request date, and the
            // invoice folio, total and date travel beside the package.
            var result = await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
            {
                Tipo = TipoTransaccion.RecepcionFacturaProveedor,
                Fecha = dto.Fecha,
                UsuarioActual = User,
                IgnorarRestricciones = true,
                RecibosCreacion = new ReciboCreacionParam
                {
                    Paquete = paquete,
                    FacturaFolio = facturaFolio,
                    FacturaTotal = dto.FacturaTotal,
                    FacturaFecha = dto.FacturaFecha,
                    ContextoCreacion = "Api/Inventario/recepciones"
                }
            });

            // The metadata needs the transaction id the service just returned, so it can only be
            // saved after that call. The receipt list later reads folio, total and supplier from
            // this row.
            context.RecepcionMetadatas.Add(new RecepcionMetadata
            {
                TransaccionArticulosId = result.TransaccionArticulosId,
                ProveedorClienteId = dto.ProveedorClienteId,
                FacturaFolio = dto.FacturaFolio,
                FacturaTotal = dto.FacturaTotal,
                FacturaFecha = dto.FacturaFecha
            });
            await context.SaveChangesAsync();

            // Purchase order status is updated only when an order id came with the request.
            if (dto.OrdenCompraId.HasValue)
            {
                // Agrupar recepciones por producto
                var cantidadesRecibidas = new Dictionary<Guid, decimal>();
                // Quantities are summed per product over this request's lines only, using the
                // quantities as sent rather than the converted base quantities. For example, two
                // lines of 4 and 6 for one product give 10.
                foreach (var linea in dto.Lineas)
                {
                    if (cantidadesRecibidas.ContainsKey(linea.ProductoId))
                        cantidadesRecibidas[linea.ProductoId] += linea.Cantidad;
                    else
                        cantidadesRecibidas[linea.ProductoId] = linea.Cantidad;
                }

                // Obtener la orden de compra para determinar si es completa
                var ordenCompra = await context.Ordenes
                    .AsNoTracking()
                    .Include(o => o.Detalles)
                    .FirstOrDefaultAsync(o => o.OrdenId == dto.OrdenCompraId.Value);

                // If the order is not found, the status steps are skipped and the receipt still
                // succeeds.
                if (ordenCompra != null)
                {
                    // Verificar si todas las líneas de la OC están completamente recibidas
                    var productosEnOrden = ordenCompra.Detalles.ToDictionary(d => d.ProductoId, d => d.Cantidad);
                    // ToDictionary throws if two order details share a product. The order is
                    // complete only when every detail's product was received in at least its
                    // ordered quantity. Ordered 10 and received 6 gives partial, while received 10
                    // or 12 gives complete; an order with no details counts as complete.
                    var todoCompleto = productosEnOrden.All(x => 
                        cantidadesRecibidas.TryGetValue(x.Key, out var recibida) && recibida >= x.Value);

                    // 1. Marcar la orden de compra
                    var ordenParaMarcar = await context.Ordenes
                        .FirstOrDefaultAsync(o => o.OrdenId == dto.OrdenCompraId.Value);
                    
                    // The order is loaded again as a tracked entity because the first load was
                    // untracked, and changes made to it would not be saved.
                    if (ordenParaMarcar != null)
                    {
                        // Any receipt against the order sets at least RecibidoParcial, and this
                        // request alone decides between partial and complete.
                        ordenParaMarcar.EstatusRecepcion = todoCompleto
                            ? Brimezo.Shared.Models.Ordenes.EstatusRecepcionOrden.RecibidoCompleto
                            : Brimezo.Shared.Models.Ordenes.EstatusRecepcionOrden.RecibidoParcial;
                        await context.SaveChangesAsync();
                    }

                    // 2. Si todo está completo, actualizar estatus de cotización HIJA al siguiente paso que está en el catálogo
                    if (todoCompleto && ordenCompra.OrdenOrigenId.HasValue)
                    {
                        // Only when the order named by OrdenOrigenId is a quotation does it get
                        // the automatic reception advance.
                        var cotizacionHija = await context.Ordenes.FirstOrDefaultAsync(x => x.OrdenId == ordenCompra.OrdenOrigenId.Value);
                        if (cotizacionHija != null && cotizacionHija.Tipo == Brimezo.Shared.Models.Ordenes.TipoOrden.Cotizacion)
                        {
                            // The status service gets the company, the tracked quotation and the
                            // complete reception status. The SaveChanges after it persists what it
                            // changed on that tracked entity.
                            await _estatusService.AplicarAvanceAutomaticoRecepcionAsync(
                                ctxt.InquilinoId,
                                cotizacionHija,
                                Brimezo.Shared.Models.Ordenes.EstatusRecepcionOrden.RecibidoCompleto,
                                "Recepción completa de OC");
                            await context.SaveChangesAsync();
                        }
                    }
                }
            }

            // Returns the id of the booked transaction, the same one stored in the metadata row.
            return Ok(result.TransaccionArticulosId);
        }, true);
    }

    /// <summary>
    /// Lists the company's latest supplier receipts with line count, container, warehouse, invoice
    /// data and supplier name.
    /// </summary>
    [HttpGet("recepciones")]
    public async Task<ActionResult<IEnumerable<RecepcionResumenDTO>>> ListarRecepciones(int take = 120)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        // Keeps the page size between 20 and 500: take=5 becomes 20, take=1000 becomes 500, and
        // the default 120 stays.
        take = Math.Clamp(take, 20, 500);

        // Ties on Fecha are broken by Creado, so receipts with the same date keep a stable
        // newest-first order.
        var recepciones = await context.TransaccionesArticulos
            .AsNoTracking()
            .Include(t => t.Contenedor).ThenInclude(c => c.Almacen)
            .Include(t => t.DetalleDeTransaccionArticulos)
            .Include(t => t.RecepcionMetadata)
            .Where(t => t.InquilinoId == ctxt.InquilinoId && t.Tipo == TipoTransaccion.RecepcionFacturaProveedor)
            .OrderByDescending(t => t.Fecha)
            .ThenByDescending(t => t.Creado)
            .Take(take)
            .ToListAsync();

        // Supplier names are resolved in one query for all distinct supplier ids instead of one
        // query per receipt. Receipts without metadata or without a supplier are left out here.
        var proveedorIds = recepciones
            .Where(r => r.RecepcionMetadata?.ProveedorClienteId != null)
            .Select(r => r.RecepcionMetadata!.ProveedorClienteId!.Value)
            .Distinct()
            .ToList();

        // With no supplier ids the query is skipped. The lookup filters by company, so a supplier
        // that is not found yields a null name.
        var proveedoresPorId = proveedorIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await context.ClientesProveedores
                .AsNoTracking()
                .Where(c => proveedorIds.Contains(c.ClienteProveedorId) && c.InquilinoId == ctxt.InquilinoId)
                .Select(c => new { c.ClienteProveedorId, c.NombreORazonSocial })
                .ToDictionaryAsync(x => x.ClienteProveedorId, x => x.NombreORazonSocial);

        // Receipts without metadata show a null folio and a total of 0.
        return recepciones.Select(x => new RecepcionResumenDTO
        {
            TransaccionArticulosId = x.TransaccionArticulosId,
            Folio = x.Folio,
            Fecha = x.Fecha,
            FacturaFolio = x.RecepcionMetadata?.FacturaFolio,
            FacturaTotal = x.RecepcionMetadata?.FacturaTotal ?? 0,
            CantidadLineas = x.DetalleDeTransaccionArticulos?.Count ?? 0,
            ContenedorNombre = x.Contenedor?.Nombre,
            AlmacenNombre = x.Contenedor?.Almacen?.Nombre,
            ProveedorNombre = x.RecepcionMetadata?.ProveedorClienteId != null && proveedoresPorId.TryGetValue(x.RecepcionMetadata.ProveedorClienteId.Value, out var nombre)
                ? nombre
                : null,
            Cancelada = x.Cancelada
        }).ToList();
    }

    /// <summary>
    /// Cancels a supplier receipt of the current company through the transaction service. Asking
    /// twice returns 200 with a different message instead of an error.
    /// </summary>
    [HttpPost("recepciones/{id:guid}/cancelar")]
    public async Task<ActionResult> CancelarRecepcion(Guid id)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        // The company filter is part of the lookup, so another company's receipt id returns 404 as
        // if it did not exist.
        var recepcion = await context.TransaccionesArticulos
            .FirstOrDefaultAsync(t => t.TransaccionArticulosId == id && t.InquilinoId == ctxt.InquilinoId);

        if (recepcion == null)
            return NotFound("Recepción no encontrada");

        // Only RecepcionFacturaProveedor transactions may be cancelled here, and other types are
        // refused before the service is called.
        if (recepcion.Tipo != TipoTransaccion.RecepcionFacturaProveedor)
            return BadRequest("Solo se pueden cancelar recepciones de factura proveedor");

        if (recepcion.Cancelada)
            return Ok(new { mensaje = "La recepción ya estaba cancelada" });

        await _transaccionService.CancelarTransaccionAsync(id, User);
        return Ok(new { mensaje = "Recepción cancelada correctamente" });
    }

    /// <summary>
    /// Applies one movement of the type given in the body for one product, with optional origin and
    /// destination containers and the cost and date from the request.
    /// </summary>
    [HttpPost("inventario-contenedor")]
    public async Task<ActionResult<Guid>> AddInventarioContenedor(CrearMovimientoInventarioDTO dto)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        var productoOk = await context.Productos.AnyAsync(p =>
            p.ProductoId == dto.ProductoId && p.InquilinoId == ctxt.InquilinoId);
        if (!productoOk) return BadRequest("Producto no encontrado o no pertenece a la empresa actual");

        // A null container id skips its check because of the short-circuit ||, so only ids that
        // are given must belong to the company.
        var contenedorOrigenOk = dto.ContenedorOrigenId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorOrigenId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorOrigenOk) return BadRequest("Contenedor origen no encontrado o no pertenece a la empresa actual");

        var contenedorDestinoOk = dto.ContenedorDestinoId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorDestinoId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorDestinoOk) return BadRequest("Contenedor destino no encontrado o no pertenece a la empresa actual");

        // The origin is passed as ContenedorSalidaId and the destination as ContenedorBajaId. The
        // service's transaction id is not returned, and the response is an empty 200.
        await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
        {
            Tipo = dto.Tipo,
            Fecha = dto.Fecha,
            ProductoId = dto.ProductoId,
            ContenedorSalidaId = dto.ContenedorOrigenId,
            ContenedorBajaId = dto.ContenedorDestinoId,
            Cantidad = dto.Cantidad,
            PrecioCosto = dto.PrecioCosto,
            IgnorarRestricciones = true,
            UsuarioActual = User,
            ContextoCreacion = "Api/Inventario/inventario-contenedor"
        });

        return Ok();
    }

    /// <summary>
    /// Lists positive stock of one product for the company in three kinds of rows. There is one row
    /// per lot and container, one row per container for stock without a lot, and, when no container
    /// filter is given, one row per warehouse for stock held without a container.
    /// </summary>
    [HttpGet("lotes-disponibles/{productoId:guid}")]
    public async Task<ActionResult<IEnumerable<LoteDisponibleDTO>>> ListarLotesDisponibles(
        Guid productoId,
        Guid? contenedorId = null)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        var productoOk = await context.Productos.AnyAsync(p =>
            p.ProductoId == productoId && p.InquilinoId == ctxt.InquilinoId);
        if (!productoOk)
            return BadRequest("Producto no encontrado o no pertenece a la empresa actual");

        // Grouping by lot, container and the lot's attributes yields one row per lot per container
        // with its quantities summed. Rows with an expiry come first, earliest first, because
        // false sorts before true in OrderBy(FechaCaducidad == null). Ties go to the larger
        // quantity, then to container name.
        var inventarioPorLote = await context.InventarioContenedores
            .AsNoTracking()
            .Where(ic =>
                ic.ProductoId == productoId &&
                ic.LoteId != null &&
                ic.Cantidad > 0 &&
                ic.Contenedor.Almacen.InquilinoId == ctxt.InquilinoId &&
                (contenedorId == null || ic.ContenedorId == contenedorId))
            .GroupBy(ic => new
            {
                ic.LoteId,
                ic.Lote!.Codigo,
                ic.Lote.PrecioCosto,
                ic.Lote.FacturaFolio,
                ic.Lote.FechaCaducidad,
                ic.ContenedorId,
                ContenedorNombre = ic.Contenedor.Nombre,
                AlmacenNombre = ic.Contenedor.Almacen.Nombre
            })
            .Select(g => new LoteDisponibleDTO
            {
                ProductoId = productoId,
                LoteId = g.Key.LoteId!.Value,
                Codigo = g.Key.Codigo,
                PrecioCostoUnitario = g.Key.PrecioCosto,
                FacturaFolio = g.Key.FacturaFolio,
                FechaCaducidad = g.Key.FechaCaducidad,
                ContenedorId = g.Key.ContenedorId,
                ContenedorNombre = g.Key.ContenedorNombre,
                AlmacenNombre = g.Key.AlmacenNombre,
                CantidadDisponible = g.Sum(ic => ic.Cantidad)
            })
            .OrderBy(l => l.FechaCaducidad == null)
            .ThenBy(l => l.FechaCaducidad)
            .ThenByDescending(l => l.CantidadDisponible)
            .ThenBy(l => l.ContenedorNombre)
            .ToListAsync();

        // Stock without a lot is grouped only by container, so it appears as a single row per
        // container with a null LoteId.
        var inventarioSinLote = await context.InventarioContenedores
            .AsNoTracking()
            .Where(ic =>
                ic.ProductoId == productoId &&
                ic.LoteId == null &&
                ic.Cantidad > 0 &&
                ic.Contenedor.Almacen.InquilinoId == ctxt.InquilinoId &&
                (contenedorId == null || ic.ContenedorId == contenedorId))
            .GroupBy(ic => new
            {
                ic.ContenedorId,
                ContenedorNombre = ic.Contenedor.Nombre,
                AlmacenNombre = ic.Contenedor.Almacen.Nombre
            })
            .Select(g => new LoteDisponibleDTO
            {
                ProductoId = productoId,
                LoteId = null,
                ContenedorId = g.Key.ContenedorId,
                ContenedorNombre = g.Key.ContenedorNombre,
                AlmacenNombre = g.Key.AlmacenNombre,
                CantidadDisponible = g.Sum(ic => ic.Cantidad)
            })
            .OrderBy(l => l.ContenedorNombre)
            .ToListAsync();

        // Lot rows come before lotless rows in the combined list, and each group keeps its own
        // ordering.
        var disponibles = new List<LoteDisponibleDTO>();
        disponibles.AddRange(inventarioPorLote);
        disponibles.AddRange(inventarioSinLote);

        // A container filter ends the listing here, because warehouse-level stock has no container
        // to match.
        if (contenedorId != null)
            return Ok(disponibles);

        // Warehouse-level stock from InventarioAlmacenes is shown per warehouse under a fixed
        // container label, with null container and lot ids.
        var inventarioAlmacen = await context.InventarioAlmacenes
            .AsNoTracking()
            .Where(iga => iga.ProductoId == productoId && iga.Cantidad > 0 && iga.Almacen.InquilinoId == ctxt.InquilinoId)
            .GroupBy(iga => new { iga.AlmacenId, iga.Almacen.Nombre })
            .Select(g => new LoteDisponibleDTO
            {
                ProductoId = productoId,
                LoteId = null,
                ContenedorId = null,
                ContenedorNombre = "Control en línea (sin contenedor)",
                AlmacenNombre = g.Key.Nombre,
                CantidadDisponible = g.Sum(iga => iga.Cantidad)
            })
            .OrderBy(l => l.AlmacenNombre)
            .ToListAsync();

        disponibles.AddRange(inventarioAlmacen);

        return Ok(disponibles);
    }

    /// <summary>
    /// Moves stock out of a given container, optionally into another one, for the movement type in
    /// the body. The date is always UTC now.
    /// </summary>
    [HttpPost("movimiento-contenedor")]
    public async Task<IActionResult> MovimientoContenedor(CrearMovimientoContenedorDTO dto)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        // Only the tracking mode is read. It both proves ownership and decides the serial
        // requirement below.
        var producto = await context.Productos
            .AsNoTracking()
            .Where(p => p.ProductoId == dto.ProductoId && p.InquilinoId == ctxt.InquilinoId)
            .Select(p => new { p.TrackingMode })
            .FirstOrDefaultAsync();

        if (producto == null)
            return BadRequest("Producto no encontrado o no pertenece a la empresa actual");

        var contenedorOk = await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorOk)
            return BadRequest("Contenedor no encontrado o no pertenece a la empresa actual");

        // The destination container is optional and is checked only when present.
        if (dto.ContenedorEntradaId.HasValue)
        {
            var contenedorEntradaOk = await context.Contenedores.AnyAsync(c =>
                c.ContenedorId == dto.ContenedorEntradaId.Value && c.Almacen.InquilinoId == ctxt.InquilinoId);
            if (!contenedorEntradaOk)
                return BadRequest("Contenedor destino no encontrado o no pertenece a la empresa actual");
        }

        // Serial-tracked products need a specific unit id, while lot-tracked and untracked
        // products may leave it null.
        if (producto.TrackingMode == TipoTracking.Serie && dto.ProductoUnitarioId == null)
            return BadRequest("Para productos con tracking por serie, selecciona al menos una unidad");

        await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
        {
            Tipo = dto.Tipo,
            Fecha = DateTime.UtcNow,
            ProductoId = dto.ProductoId,
            ContenedorSalidaId = dto.ContenedorId,
            ContenedorEntradaId = dto.ContenedorEntradaId,
            ProductoUnitarioId = dto.ProductoUnitarioId,
            Cantidad = dto.Cantidad,
            IgnorarRestricciones = true,
            UsuarioActual = User,
            ContextoCreacion = "Api/Inventario/movimiento-contenedor"
        });

        return Ok();
    }

    /// <summary>
    /// Runs the same checks and the same argument mapping as AddInventarioContenedor. It differs
    /// only in the DTO type and in the creation context recorded with the transaction.
    /// </summary>
    [HttpPost("transaccion-articulos-whitemark")]
    public async Task<IActionResult> AddWhiteMark(CrearMovimientoWhiteMarkDTO dto)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        var productoOk = await context.Productos.AnyAsync(p =>
            p.ProductoId == dto.ProductoId && p.InquilinoId == ctxt.InquilinoId);
        if (!productoOk) return BadRequest("Producto no encontrado o no pertenece a la empresa actual");

        var contenedorOrigenOk = dto.ContenedorOrigenId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorOrigenId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorOrigenOk) return BadRequest("Contenedor origen no encontrado o no pertenece a la empresa actual");

        var contenedorDestinoOk = dto.ContenedorDestinoId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorDestinoId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorDestinoOk) return BadRequest("Contenedor destino no encontrado o no pertenece a la empresa actual");

        await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
        {
            Tipo = dto.Tipo,
            Fecha = dto.Fecha,
            ProductoId = dto.ProductoId,
            ContenedorSalidaId = dto.ContenedorOrigenId,
            ContenedorBajaId = dto.ContenedorDestinoId,
            Cantidad = dto.Cantidad,
            PrecioCosto = dto.PrecioCosto,
            IgnorarRestricciones = true,
            UsuarioActual = User,
            ContextoCreacion = "Api/Inventario/transaccion-articulos-whitemark"
        });

        return Ok();
    }

    /// <summary>
    /// Applies a movement on an existing lot and returns the new transaction id. The lot must
    /// already sit in some container of the company.
    /// </summary>
    [HttpPost("lote-complejo")]
    public async Task<ActionResult<Guid>> AddLoteComplejo(CrearLoteComplejoDTO dto)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.ErrorMessage))
            return ctxt.IsUnauthorized ? Unauthorized(ctxt.ErrorMessage) : BadRequest(ctxt.ErrorMessage);

        var productoOk = await context.Productos.AnyAsync(p =>
            p.ProductoId == dto.ProductoId && p.InquilinoId == ctxt.InquilinoId);
        if (!productoOk) return BadRequest("Producto no encontrado o no pertenece a la empresa actual");

        var contenedorOrigenOk = dto.ContenedorOrigenId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorOrigenId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorOrigenOk) return BadRequest("Contenedor origen no encontrado o no pertenece a la empresa actual");

        var contenedorDestinoOk = dto.ContenedorDestinoId == null || await context.Contenedores.AnyAsync(c =>
            c.ContenedorId == dto.ContenedorDestinoId && c.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!contenedorDestinoOk) return BadRequest("Contenedor destino no encontrado o no pertenece a la empresa actual");

        // The lot id is required here even though the DTO allows null, and it is checked after the
        // container checks.
        if (dto.LoteId == null)
            return BadRequest("Para lotes complejos debes indicar un lote de partida (LoteId)");

        // The lot check matches any container inventory row of the company that holds the lot,
        // without requiring the same product or the origin container.
        var loteOk = await context.InventarioContenedores.AnyAsync(ic =>
            ic.LoteId == dto.LoteId && ic.Contenedor.Almacen.InquilinoId == ctxt.InquilinoId);
        if (!loteOk)
            return BadRequest("Lote no encontrado o no pertenece a la empresa actual");

        // The destination is passed as both ContenedorEntradaId and ContenedorBajaId.
        // ContenedorBajaId falls back to the origin when no destination is given.
        var transaccion = await _transaccionService.AplicarTransaccionAsync(new AplicarTransaccionArgs
        {
            Tipo = dto.Tipo,
            Fecha = dto.Fecha,
            ProductoId = dto.ProductoId,
            ContenedorSalidaId = dto.ContenedorOrigenId,
            ContenedorBajaId = dto.ContenedorDestinoId ?? dto.ContenedorOrigenId,
            ContenedorEntradaId = dto.ContenedorDestinoId,
            LoteId = dto.LoteId,
            Cantidad = dto.Cantidad,
            IgnorarRestricciones = true,
            UsuarioActual = User,
            ContextoCreacion = "Api/Inventario/lote-complejo"
        });

        // Unlike the other movement endpoints, this one returns the transaction id from the
        // service's result.
        return Ok(transaccion.TransaccionArticulosId);
    }
}
