/*
 * Serves admin-only inventory endpoints, each scoped by the tenant that ContextService reports and
 * refused with 401 when that tenant id is empty. GetLotes reads lot balances from the unit found
 * for the warehouse id, filters them in memory, joins them to LotesSeriales and orders them by
 * expiry. CrearRecepcion validates the lines, decides between a pending and a posted reception,
 * and writes the transaction, its lines and any import-package consumption in one database
 * transaction run through EF Core's execution strategy. ContabilizarRecepcion later turns a
 * pending reception into a posted one. The remaining endpoints hand rebuilds to productoService,
 * and the stock rebuild then copies location totals back onto each lot.
 */
#region 引用
using MongoDB.Driver;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Services;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Controllers.Base;
using Brimezo.Server.Data.Context.Main;
using Brimezo.Server.Services.Producto;
using Brimezo.Shared.Models.ClienteModel;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Shared.Enums.Configuracion;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Server.Services.Configuracion.Licencia;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Transaccion;
using ClaveTransaccionCodigo = Brimezo.Shared.Enums.Configuracion.ClaveTransaccionCodigo;
#endregion

namespace Brimezo.Server.Controllers.Inventario;

/// <summary>
/// Controlador para operaciones de inventario.
/// Maneja recepciones, pérdidas/mermas, lotes y seriales.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class InventarioController : ControllerBase
{
    #region Lotes/Seriales
    /// <summary>
    /// Lista compacta de lotes/seriales de un producto en un almacén, ordenados FEFO.
    /// </summary>
    [HttpGet("{almacenId:guid}/{productoId:guid}/lotes")]
    public async Task<ActionResult<List<LoteSerialResumenDTO>>> GetLotes(
        Guid almacenId, Guid productoId,
        Guid? ubicacionId = null, bool? incluirVacios = false, bool? incluirBloqueados = false)
    {
        // Every endpoint reads the request context first, so a missing tenant stops the request
        // before any data is touched.
        var ctxt = ContextService.GetContext();
        if (ctxt.tenantId == Guid.Empty) return Unauthorized();

        var unit = this.unitService.GetUnit(almacenId);
        // A missing unit or a unit without a product raises BusinessException rather than
        // returning 404.
        if (unit == null || unit.Producto == null || unit.Producto.ProductoId != productoId)
            throw new BusinessException("Almacén o producto no encontrado.");

        // Products without lot or serial tracking have no lot balances, so the endpoint answers
        // 200 with an empty list instead of an error.
        if (unit.Producto.UsaTrackingDeLote == TipoTracking.Ninguno)
            return Ok(new List<LoteSerialResumenDTO>());

        // A null SaldosLote collection counts as empty, and the filters run as LINQ to objects
        // over the loaded collection. Both flags are nullable, and only an explicit true widens
        // the result. Null or false keeps the defaults: only rows with Cantidad > 0 that are not
        // blocked.
        var saldosQuery = unit.SaldosLote?.AsQueryable() ?? new List<SaldoPorLote>().AsQueryable();
        if (ubicacionId.HasValue)
            saldosQuery = saldosQuery.Where(s => s.UbicacionId == ubicacionId.Value);
        if (incluirVacios != true)
            saldosQuery = saldosQuery.Where(s => s.Cantidad > 0);
        if (incluirBloqueados != true)
            saldosQuery = saldosQuery.Where(s => !s.Bloqueado);

        var saldos = saldosQuery.ToList();
        // Returning early here skips the lot query when no balance row survives the filters.
        if (saldos.Count == 0) return Ok(new List<LoteSerialResumenDTO>());

        // The same lot can appear once per location here, and Contains becomes an IN list over
        // these ids.
        var loteIds = saldos.Select(s => s.LoteSerialId).ToList();
        var lotes = await this.context.LotesSeriales
            .Where(l => loteIds.Contains(l.LoteSerialId))
            .ToListAsync();
        // Keying lots by LoteSerialId lets each balance row find its lot without another query.
        var loteDict = lotes.ToDictionary(l => l.LoteSerialId);

        // Balance rows whose lot was not loaded are dropped. Each surviving row becomes its own
        // DTO, so a lot held in two locations yields two entries. Ordering maps a null expiry to
        // DateTime.MaxValue, so lots without expiry sort last; ties go to the earlier entry date,
        // then to the code. Example: A expires before B and C has no expiry, which gives A, B, C.
        var resultado = saldos
            .Where(s => loteDict.ContainsKey(s.LoteSerialId))
            .Select(s =>
            {
                var l = loteDict[s.LoteSerialId];
                // FechaIngreso falls back to the unit's UpdatedAt when the balance has no
                // last-movement date.
                return new LoteSerialResumenDTO
                {
                    LoteSerialId = l.LoteSerialId,
                    UbicacionId = s.UbicacionId,
                    ContenedorId = s.ContenedorId,
                    Tipo = l.Tipo,
                    Codigo = l.Codigo,
                    FechaCaducidad = l.FechaCaducidad,
                    CantidadDisponible = s.Cantidad,
                    FechaIngreso = s.FechaUltimoMovimiento ?? unit.UpdatedAt
                };
            })
            .OrderBy(x => x.FechaCaducidad ?? DateTime.MaxValue)
            .ThenBy(x => x.FechaIngreso)
            .ThenBy(x => x.Codigo)
            .ToList();

        return Ok(resultado);
    }
    #endregion
    #region Movimientos
    #region Métodos privados
    /// <summary>
    /// With no user, this returns (null, null). Otherwise it looks up the number of the first
    /// audited transaction through a projection and formats it with the user's name and tenant.
    /// </summary>
    private async Task<(string? numeroTransaccion, Guid? usuarioId)> ResolverOrigenTransaccionAsync(UsuarioInventario? usuario)
    {
        if (usuario == null)
        {
            return (null, null);
        }

        string? numeroTransaccion = null;
        // Only the first entry of AuditoriaTransacciones is used, so the result depends on that
        // collection's order.
        if (usuario.AuditoriaTransacciones.Count > 0)
        {
            var transaccionId = usuario.AuditoriaTransacciones.First();
            var transaccion = await this.context.Transacciones
                .Where(x => x.TransaccionId == transaccionId)
                .Select(x => new { x.NumeroTransaccion })
                .FirstOrDefaultAsync();
            numeroTransaccion = transaccion?.NumeroTransaccion;
        }

        // When no number is found, the formatter returns an empty string, so the first element is
        // "" rather than null for a known user.
        return (
            FormatearNumeroCompletoInventario(
                usuario.Usuario ?? string.Empty,
                usuario.Inquilino,
                numeroTransaccion),
            usuario.UsuarioId);
    }

    /// <summary>
    /// Joins user, tenant and number with slashes after trimming each one. Example: " u1 ", "t1",
    /// "0005" gives "u1/t1/0005". If any part is blank, only the number is returned (or an empty
    /// string when the number is null), so "", "t1", "0005" gives "0005".
    /// </summary>
    private static string FormatearNumeroCompletoInventario(
        string usuario,
        string inquilino,
        string? numero)
    {
        if (string.IsNullOrWhiteSpace(usuario) ||
            string.IsNullOrWhiteSpace(inquilino) ||
            string.IsNullOrWhiteSpace(numero))
        {
            return numero ?? string.Empty;
        }

        return $"{usuario.Trim()}/{inquilino.Trim()}/{numero.Trim()}";
    }
    #endregion
    #region Recepciones
    #region Creación
    /// <summary>
    /// Crea una recepción de mercancía (entrada) al almacén.
    /// Incrementa Existencias y CostoPromedio siguiendo la regla del gap.
    /// Si todas las líneas son de producto de serie sin costo in situ y se indica cliente,
    /// se difiere a Pendiente y NO afecta inventario ahora.
    /// </summary>
    [HttpPost("recepciones")]
    public async Task<ActionResult<Guid>> CrearRecepcion([FromBody] CrearRecepcionDTO dto)
    {
        var ctxt = ContextService.GetContext();
        if (ctxt.tenantId == Guid.Empty) return Unauthorized();

        // A null or empty line list is rejected before any database access.
        if (dto.Lineas == null || dto.Lineas.Count == 0)
            throw new BusinessException("Debe incluir al menos una línea.");

        // Repeated product ids are rejected only when ClienteProveedorId is given. Without it,
        // several lines for one product are accepted.
        if (dto.ClienteProveedorId.HasValue &&
            dto.Lineas.GroupBy(l => l.ProductoId).Any(g => g.Count() > 1))
            throw new BusinessException("Productos duplicados en líneas.");

        // Distinct ids go to the product service in one call. Any id the service does not return
        // is reported as missing.
        var productoIds = dto.Lineas.Select(l => l.ProductoId).Distinct().ToList();
        var productosConTracking = await this.productoService.GetProductosByIdsAsync(productoIds);

        // Maps each product id to its tracking mode. The pending decision below reads it.
        var productosValidos = productosConTracking
            .Select(p => new { p.ProductoId, TrackingMode = p.UsaTrackingDeLote })
            .ToDictionary(p => p.ProductoId, p => p.TrackingMode);

        var faltantes = productoIds.Except(productosValidos.Keys).ToList();
        if (faltantes.Count > 0)
            throw new BusinessException($"Productos no existen o están inactivos: {string.Join(",", faltantes)}");

        // The client is loaded without tracking because it is only checked for existence here.
        Cliente? clienteProveedor = null;
        if (dto.ClienteProveedorId.HasValue)
        {
            clienteProveedor = await this.context.Clientes
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.ClienteId == dto.ClienteProveedorId.Value);
            if (clienteProveedor == null)
                throw new BusinessException("Cliente/Proveedor no encontrado.");
        }

        // The container is found by the device id from the request context. Its current location
        // is the fallback destination for every line.
        var contenedor = await this.context.Contenedores.FindAsync(ctxt.deviceId);
        if (contenedor == null)
            throw new BusinessException("Contenedor no encontrado.");

        // Determinar estado de la recepción.
        bool tieneCostoUnitarioInSitu = dto.Lineas.Any(l => l.CostoUnitario.HasValue && l.CostoUnitario.Value > 0);
        // All lines must belong to products tracked by serial for the reception to be deferred.
        var todasSonSerie = dto.Lineas.All(l =>
            productosValidos.TryGetValue(l.ProductoId, out var tm) && tm == TipoTracking.Serie);
        // Example: two serial lines without cost and a ClienteProveedorId give a pending
        // reception. Any cost above 0 (a cost of 0 counts as none), any non-serial product, or a
        // missing ClienteProveedorId posts it at once. ProveedorClienteId does not count toward
        // this decision.
        bool debeQuedarPendiente = todasSonSerie
            && !tieneCostoUnitarioInSitu
            && dto.ClienteProveedorId.HasValue;

        var accion = debeQuedarPendiente
            ? Accion.RecepcionPendiente
            : Accion.RecepcionDeProductos;

        // The package is loaded with its details before the transaction starts, because those
        // details are handed to AjustarConsumoAsync later.
        ReciboImportacionPaquete? paquete = null;
        if (dto.ReciboImportacionPaqueteId.HasValue)
        {
            paquete = await this.context.ReciboImportacionPaquetes
                .Include(p => p.Detalles)
                .FirstOrDefaultAsync(p => p.ReciboImportacionPaqueteId == dto.ReciboImportacionPaqueteId.Value);
            if (paquete == null)
                throw new BusinessException("Paquete de recepción no encontrado.");
        }

        try
        {
            // The whole lambda, including BeginTransaction and commit, is the unit the execution
            // strategy runs and may retry.
            var strategy = this.context.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                using var tx = await this.context.Database.BeginTransactionAsync();
                this.context.Configuration(this.context);

                // The counterpart falls back to ProveedorClienteId when ClienteProveedorId is
                // absent. Warehouse and receipt are passed as null.
                var movimiento = CrearTransaccionBase(
                    accion,
                    comentario: dto.Comentario,
                    almacenId: null,
                    usuarioId: dto.ReceptorUsuarioId,
                    clienteProveedorId: dto.ClienteProveedorId ?? dto.ProveedorClienteId,
                    reciboId: null,
                    paqueteRecepcionId: dto.ReciboImportacionPaqueteId,
                    autorizadorId: dto.AutorizadorUsuarioId);

                this.context.Transacciones.Add(movimiento);

                // Every line lands in the same destination: dto.AlmacenId when given, otherwise
                // the container's current location. The origin stays null because the goods enter
                // from outside.
                var ubicacionRecepcionId = dto.AlmacenId ?? contenedor.Ubicacion_ActualId;

                foreach (var linea in dto.Lineas)
                {
                    // Setting the navigation to movimiento lets EF Core fill the foreign key when
                    // the lines are saved.
                    var detalle = new DetalleDeTransaccionArticulos
                    {
                        TransaccionArticulos = movimiento,
                        ProductoId = linea.ProductoId,
                        Cantidad = linea.Cantidad,
                        CostoUnitario = linea.CostoUnitario,
                        LoteSerialId = linea.LoteSerialId,
                        UbicacionOrigenId = null,
                        UbicacionDestinoId = ubicacionRecepcionId,
                        NivelSerieRecibido = linea.NivelSerieRecibido,
                        EstadoReparacion = linea.EstadoReparacion,
                        EstadoGarantia = linea.EstadoGarantia,
                    };

                    this.context.DetallesDeTransaccionArticulos.Add(detalle);
                }

                // A pending reception is saved without calling the posting service, so stock and
                // average cost are unchanged until ContabilizarRecepcion runs.
                if (debeQuedarPendiente)
                {
                    // Movimiento guardado, pero sin afectar inventario todavía.
                    await this.context.SaveChangesAsync();
                }
                else
                {
                    // Posting runs with a filter that excludes warning entries. A failure throws,
                    // which leaves the strategy before CommitAsync, so disposing tx rolls back the
                    // transaction and its lines.
                    var result = await this.contabilizableService.Procesar(movimiento, f => !f.Warning);
                    if (!result.success)
                        throw new BusinessException(result.message ?? "No se pudo contabilizar la recepción.");
                }

                // Both paths mark the transaction as updated and save again, which persists
                // changes made to movimiento during processing.
                this.context.Transacciones.Update(movimiento);
                await this.context.SaveChangesAsync();
                // An audit entry is written only when there is a device id and the transaction
                // received a non-empty id.
                if (ctxt.deviceId != Guid.Empty && movimiento.TransaccionId != Guid.Empty)
                    await this.auditoriaTransaccionService.GuardarTransaccionAsync(ctxt.deviceId, movimiento.TransaccionId);
                if (paquete != null)
                {
                    // Package consumption is reported by product and quantity only. Cost and lot
                    // are not passed.
                    var paqueteDto = dto.Lineas.Select(l => new RecepcionPaqueteLineaDTO
                    {
                        ProductoId = l.ProductoId,
                        Cantidad = l.Cantidad,
                    }).ToList();

                    // Packages that are Abierto or CompletoParcial ask the service to replace only
                    // pending consumption. Every other state passes false.
                    var reemplazarSoloPendientes =
                        paquete.Estado == EstadoPaqueteRecibo.CompletoParcial ||
                        paquete.Estado == EstadoPaqueteRecibo.Abierto;

                    var ajuste = await this.recepcionPaqueteService.AjustarConsumoAsync(
                        ctxt.tenantId,
                        paquete.ReciboImportacionPaqueteId,
                        paqueteDto,
                        ctxt.deviceId,
                        reemplazarSoloPendientes,
                        paquete.Detalles);
                    // A failed adjustment throws before CommitAsync, so the reception and any
                    // posting roll back with it.
                    if (!ajuste.Success)
                        throw new ValidacionException(ajuste.Mensaje ?? "No se pudo registrar el consumo de recepción.");
                }

                await tx.CommitAsync();
                // The package cache is cleared only after commit, so a reload reads committed
                // consumption.
                if (paquete != null)
                    await this.recepcionPaqueteService.InvalidateCacheAsync(ctxt.tenantId, paquete.ReciboImportacionPaqueteId);
                return movimiento.TransaccionId;
            });
        }
        catch (BusinessException)
        {
            // BusinessException is rethrown unchanged. Any other exception is logged and turned
            // into a generic 500 response.
            throw;
        }
        catch (Exception ex)
        {
            this.applog.LogError(ex.Message, details: ex.ToString());
            return StatusCode(500, new { message = "Error interno del servidor." });
        }
    }
    #endregion
    #region Consultas
    /// <summary>
    /// Devuelve recepciones pendientes de espera (contabilizado=true, cerrado=true)
    /// filtradas por inquilino/tenant.
    /// </summary>
    [HttpGet("recepciones/pendientes")]
    public async Task<ActionResult<List<RecepcionPendienteDTO>>> GetRecepcionesPendientes()
    {
        var ctxt = ContextService.GetContext();
        if (ctxt.tenantId == Guid.Empty) return Unauthorized();

        // Selects transactions flagged Contabilizado and Cerrado whose action is
        // RecepcionPendiente, with each line's product and lot loaded. Only the 500 most recent by
        // date are kept.
        var query = this.context.Transacciones
            .Include(t => t.Detalles)
                .ThenInclude(d => d.Producto)
            .Include(t => t.Detalles)
                .ThenInclude(d => d.LoteSerial)
            .Where(t =>
                t.Contabilizado &&
                t.Cerrado &&
                t.Accion == Accion.RecepcionPendiente);

        var recepciones = await query
            .OrderByDescending(t => t.Fecha)
            .Take(500)
            .ToListAsync();

        var recepcionIds = recepciones.Select(r => r.TransaccionId).ToList();

        // A second query loads posted, closed transactions whose reception metadata points to one
        // of the receptions above. It projects only display fields.
        var documentosContables = await this.context.Transacciones
            .AsNoTracking()
            .Where(t =>
                t.RecepcionMetadata != null &&
                recepcionIds.Contains(t.RecepcionMetadata.RecepcionOrigenTransaccionId!.Value) &&
                t.Contabilizado &&
                t.Cerrado)
            .Select(t => new
            {
                t.TransaccionId,
                OrigenId = t.RecepcionMetadata!.RecepcionOrigenTransaccionId,
                Numero = t.NumeroTransaccion,
                t.Fecha,
                t.Cliente_ProveedorId,
                Acreedor = t.Cliente_Proveedor != null ? t.Cliente_Proveedor.Nombre : string.Empty,
                PaqueteNumero = t.RecepcionMetadata!.PaqueteRecepcion != null
                    ? t.RecepcionMetadata.PaqueteRecepcion.NumeroDocumento
                    : null,
            })
            .ToListAsync();

        var resultado = recepciones.Select(t =>
        {
            // A document is matched by comparing its RecepcionOrigenTransaccionId with the
            // reception's TransaccionId. DocumentoOrigen is null when none matches.
            var origenLineas = documentosContables
                .FirstOrDefault(c => c.OrigenId == t.TransaccionId)?.Numero;

            // ProveedorId is Guid.Empty without metadata, and a missing cost counts as 0. Example:
            // lines of 2 at 10.5 and 3 without cost give TotalLineas 2, TotalItems 5 and
            // TotalCosto 21. TotalItems casts the quantity sum to int.
            return new RecepcionPendienteDTO
            {
                TransaccionId = t.TransaccionId,
                NumeroTransaccion = t.NumeroTransaccion ?? string.Empty,
                Fecha = t.Fecha,
                ProveedorId = t.RecepcionMetadata?.ProveedorClienteId ?? Guid.Empty,
                ProveedorNombre = t.Cliente_Proveedor?.Nombre ?? string.Empty,
                DocumentoOrigen = origenLineas,
                Recibo = t.Recibo != null
                    ? new ReciboInfoDTO
                    {
                        Numero = t.Recibo.Numero,
                        Fecha = t.Recibo.Fecha,
                        Estado = t.Recibo.Estado,
                    }
                    : null,
                TotalLineas = t.Detalles.Count,
                TotalItems = (int)t.Detalles.Sum(d => d.Cantidad),
                TotalCosto = t.Detalles.Sum(d => d.Cantidad * (d.CostoUnitario ?? 0m)),
            };
        }).ToList();

        return Ok(resultado);
    }

    /// <summary>
    /// Contabiliza manualmente una recepción pendiente.
    /// Aplica los movimientos de inventario y marca la transacción como Contabilizada.
    /// </summary>
    [HttpPost("recepciones/{transaccionId:guid}/contabilizar")]
    public async Task<IActionResult> ContabilizarRecepcion(Guid transaccionId)
    {
        var ctxt = ContextService.GetContext();
        if (ctxt.tenantId == Guid.Empty) return Unauthorized();

        // Lines and metadata are loaded tracked, so the changes below are saved with the entity.
        var transaccion = await this.context.Transacciones
            .Include(t => t.Detalles)
            .Include(t => t.RecepcionMetadata)
            .FirstOrDefaultAsync(t => t.TransaccionId == transaccionId);

        if (transaccion == null)
            throw new BusinessException("Recepción no encontrada.");

        // Only a closed, uncancelled RecepcionPendiente flagged Contabilizado (as the pending
        // list returns it) qualifies. Anything else is rejected before a transaction opens.
        var esPendiente = transaccion.Cerrado
            && transaccion.Contabilizado
            && transaccion.Accion == Accion.RecepcionPendiente
            && !transaccion.Cancelado;
        if (!esPendiente)
            throw new BusinessException("Solo se pueden contabilizar recepciones pendientes.");

        try
        {
            var strategy = this.context.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                using var tx = await this.context.Database.BeginTransactionAsync();
                this.context.Configuration(this.context);

                // The action changes to a normal reception before the posting service runs, so the
                // service handles it like an immediate reception.
                transaccion.Accion = Accion.RecepcionDeProductos;

                // A failed SaveChange throws before CommitAsync, so disposing tx undoes the
                // posting. The audit entry uses the route id and needs a non-empty device id.
                var result = await this.contabilizableService.SaveChange(transaccion);
                if (!result.success)
                    throw new BusinessException(result.message ?? "No se pudo contabilizar la recepción.");

                await this.context.SaveChangesAsync();
                if (ctxt.deviceId != Guid.Empty)
                    await this.auditoriaTransaccionService.GuardarTransaccionAsync(ctxt.deviceId, transaccionId);

                await tx.CommitAsync();
            });

            return Ok(new { message = "Recepción contabilizada correctamente." });
        }
        catch (BusinessException)
        {
            throw;
        }
        catch (Exception ex)
        {
            this.applog.LogError(ex.Message, details: ex.ToString());
            return StatusCode(500, new { message = "Error al contabilizar la recepción." });
        }
    }
    #endregion
    #endregion
    #endregion
    #region Metodos de servicios
    /// <summary>
    /// Sincroniza los saldos de stock de los productos basándose en sus movimientos de inventario.
    /// Este endpoint es útil para corregir inconsistencias en los saldos de productos.
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    [HttpPost("FixStock")]
    public async Task<IActionResult> SincronizarSaldosDeStock([FromBody] List<Guid>? ids)
    {
        var ctxt = ContextService.GetContext();
        if (ctxt.tenantId == Guid.Empty)
            return Unauthorized();

        // The service rebuilds lot and location balances and returns the affected lot ids. A null
        // or empty list means all products, as the response message reflects.
        var loteIds = await this.productoService.RebuildSaldosPorLoteUbicacionAsync(ids);

        // Each lot's CantidadDisponible becomes the sum of its ProductoStockUbicaciones rows, with
        // one query per lot. Example: rows of 4 and 6 give 10. Lots that no longer exist are
        // skipped.
        foreach (var loteId in loteIds)
        {
            var lote = await this.context.LotesSeriales.FirstOrDefaultAsync(l => l.LoteSerialId == loteId);
            if (lote == null)
                continue;

            var stock = await this.context.ProductoStockUbicaciones
                .Where(s => s.LoteSerialId == loteId)
                .SumAsync(s => s.Cantidad);

            lote.CantidadDisponible = stock;
            lote.UpdatedAt = DateTime.UtcNow;
        }

        // All lot changes are saved together, and nothing is saved when no lot id comes back.
        if (loteIds.Count > 0)
        {
            await this.context.SaveChangesAsync();
        }

        return Ok(new { message = $"Saldos de {(ids == null || ids.Count == 0 ? "todos los" : "los seleccionados")} productos sincronizados correctamente." });
    }
    #endregion
    #region Configuración de Inventario
    #region República Dominicana
    /// <summary>
    /// Ejecuta la recompilación (RBuild) de todas las listas de precios de venta de los inquilinos.
    /// Este endpoint es útil para aplicar cambios masivos o corregir problemas en las listas de precios.
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    [HttpPost("ejecutar-rbuild-total")]
    public async Task<IActionResult> EjecutarRBuildTotal([FromBody] List<Guid>? ids)
    {
        var ctx = ContextService.GetContext();
        if (ctx.tenantId == Guid.Empty) return Unauthorized(new { message = "Sesión no válida." });

        try
        {
            // The price-list rebuild runs entirely inside productoService with the given ids. Any
            // exception becomes a 500 whose message includes the exception text, and nothing is
            // logged here.
            await productoService.RBuildTotalListasPrecioVentaTenantAsync(ids);
            return Ok(new { message = "Todos los precios e impuestos han sido recalculados exitosamente." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = $"Error en el proceso: {ex.Message}" });
        }
    }
    #endregion
    #endregion
}
