/*
 * Serves the admin-only purchase reconciliation endpoints. Every action first calls ObtenerSesion
 * and returns 400 with its error, or else uses the tenant and user ids it yields. Every write runs
 * its body inside TransaccionResiliente.EjecutarAsync at Serializable isolation. That body loads
 * orders, reservations and applied inventory entries through the shared ApplicationDbContext,
 * changes the tracked entities, adds snapshots and audit rows through CrearSnapshotAsync and
 * AgregarAuditoria, and saves once. Invoice registration and returns call IInventarioService to
 * confirm consumption or move stock. They also set a flag inside the transaction so that
 * RecalcularInterno runs for the affected orders only after the transactional call has returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using System.Data;
using System.Text.Json;

namespace Brimezo.Server.Controllers.ControladoresOrden;

/// <summary>
/// Expone la conciliación de compras: configuración, facturas, diferencias, incidencias,
/// aprobación, rechazo y devoluciones. Solo pueden acceder usuarios con rol admin.
/// </summary>
[ApiController]
[Route("api/compras/conciliacion")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class ConciliacionComprasController : ControllerBase
{
    /// <summary>
    /// One context shared by every action and helper call in a request. Entities loaded or added
    /// through it during a transaction are all written by the single SaveChangesAsync at the end of
    /// that body.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> userManager;
    /// <summary>
    /// Used to confirm invoice consumption per order, and for returns to validate stock, create the
    /// return adjustment and then apply it.
    /// </summary>
    private readonly IInventarioService inventario;

    public ConciliacionComprasController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        IInventarioService inventario)
    {
        this.context = context;
        this.userManager = userManager;
        this.inventario = inventario;
    }

    /// <summary>
    /// Read-only, so the query uses AsNoTracking. A tenant that never saved a configuration still
    /// gets a full object built from defaults.
    /// </summary>
    [HttpGet("configuracion")]
    public async Task<ActionResult<ConfiguracionConciliacionCompraDTO>> ObtenerConfiguracion()
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);

        var configuracion = await context.ConfiguracionesConciliacionCompra
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == sesion.inquilinoId);

        // The null-conditional fallbacks give zero for both tolerances and 7 for the alert days
        // when no row exists for the tenant.
        return new ConfiguracionConciliacionCompraDTO
        {
            ToleranciaCantidad = configuracion?.ToleranciaCantidad ?? 0,
            ToleranciaMonto = configuracion?.ToleranciaMonto ?? 0,
            DiasAlertaVencimiento = configuracion?.DiasAlertaVencimiento ?? 7
        };
    }

    /// <summary>
    /// Upserts the tenant's single configuration row: it updates the row found for the tenant, or
    /// adds a new one when none exists.
    /// </summary>
    [HttpPut("configuracion")]
    public async Task<ActionResult> GuardarConfiguracion(ConfiguracionConciliacionCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        // A null body and negative tolerances share one message. Zero is accepted for both
        // tolerances.
        if (dto == null || dto.ToleranciaCantidad < 0 || dto.ToleranciaMonto < 0)
        {
            return BadRequest("Las tolerancias no pueden ser negativas.");
        }
        // The bounds are inclusive: 0 and 365 pass, while -1 and 366 return 400.
        if (dto.DiasAlertaVencimiento < 0 || dto.DiasAlertaVencimiento > 365)
        {
            return BadRequest("Los días de alerta deben estar entre 0 y 365.");
        }

        // Loaded with tracking so the assignments below are saved as an update. When no row
        // exists, a new row is added and filled by the same assignments, so both paths end in one
        // SaveChangesAsync.
        var configuracion = await context.ConfiguracionesConciliacionCompra
            .FirstOrDefaultAsync(x => x.InquilinoId == sesion.inquilinoId);
        if (configuracion == null)
        {
            configuracion = new ConfiguracionConciliacionCompra
            {
                ConfiguracionConciliacionCompraId = Guid.NewGuid(),
                InquilinoId = sesion.inquilinoId
            };
            context.ConfiguracionesConciliacionCompra.Add(configuracion);
        }

        configuracion.ToleranciaCantidad = dto.ToleranciaCantidad;
        configuracion.ToleranciaMonto = dto.ToleranciaMonto;
        configuracion.DiasAlertaVencimiento = dto.DiasAlertaVencimiento;
        // Local server time is stored, as with every timestamp this controller writes.
        configuracion.FechaActualizacion = DateTime.Now;
        configuracion.UsuarioId = sesion.usuarioId;
        await context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Returns 404 when CargarOrdenCompra finds no order for the id and tenant. Otherwise the
    /// detail DTO comes from ConstruirDetalle.
    /// </summary>
    [HttpGet("orden/{ordenId:guid}")]
    public async Task<ActionResult<ConciliacionCompraDetalleDTO>> Obtener(Guid ordenId)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);

        var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId);
        if (orden == null) return NotFound();
        return await ConstruirDetalle(orden, sesion.inquilinoId);
    }

// Built copy: Registrar in ConciliacionComprasController.RegistrarFactura.cs (written against the model's FacturasProveedor and CFDImetadata).
#if false
    /// <summary>
    /// Registers one supplier invoice against one or more orders. Cheap header checks run first.
    /// Inside a serializable transaction, each line is then matched to an active reservation and an
    /// applied inventory entry detail, and the remaining weight of that reservation is drawn down.
    /// Finally the invoice, its lines, one conciliation per order and one inventory confirmation
    /// per order are written.
    /// </summary>
    [HttpPost("facturas")]
    public async Task<ActionResult<Guid>> RegistrarFactura(RegistrarFacturaProveedorDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        // The key is required because it is stored on the invoice and handed to inventory
        // confirmation and to the snapshot for each order.
        if (dto == null || dto.IdempotencyKey == Guid.Empty)
        {
            return BadRequest("La clave de idempotencia es requerida.");
        }
        if (dto.ProveedorClienteId == Guid.Empty || dto.OrdenIds == null || dto.OrdenIds.Count == 0)
        {
            return BadRequest("La factura debe indicar proveedor y al menos una orden.");
        }
        if (string.IsNullOrWhiteSpace(dto.Folio))
        {
            return BadRequest("El folio de la factura es requerido.");
        }
        // Any line with zero or negative Cantidad rejects the whole invoice before the transaction
        // starts.
        if (dto.Lineas == null || dto.Lineas.Count == 0 || dto.Lineas.Any(x => x.Cantidad <= 0))
        {
            return BadRequest("La factura debe contener líneas con cantidades positivas.");
        }
        // Allows 0.02 of rounding. With Subtotal 100.00 and Impuestos 16.00, any Total from 115.98
        // to 116.02 passes. A zero or negative Total is rejected before the comparison.
        if (dto.Total <= 0 || Math.Abs(dto.Total - (dto.Subtotal + dto.Impuestos)) > 0.02m)
        {
            return BadRequest("El total de la factura no coincide con subtotal más impuestos.");
        }
        // A line with a positive Total uses it as is. Otherwise the line is valued as Cantidad ×
        // PrecioUnitario + ImporteImpuestos, so 3 × 10.00 + 4.80 gives 34.80.
        var totalLineas = dto.Lineas.Sum(x => x.Total > 0 ? x.Total : (x.Cantidad * x.PrecioUnitario) + x.ImporteImpuestos);
        // The sum of the lines must fall within the same 0.02 of the header Total.
        if (Math.Abs(dto.Total - totalLineas) > 0.02m)
        {
            return BadRequest("El total de las líneas no coincide con el total de la factura.");
        }
        // Only dates are compared, so a due date on the emission day is allowed.
        if (dto.FechaVencimiento.Date < dto.FechaEmision.Date)
        {
            return BadRequest("El vencimiento no puede ser anterior a la emisión.");
        }

        // Becomes true only when the body reaches its final save. Any early return inside the
        // transaction therefore skips the recalculation after it.
        var recalcular = false;
        // The body returns ActionResult values, so each validation exit inside it becomes the HTTP
        // response unchanged.
        var respuesta = await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, IsolationLevel.Serializable,
            async tx =>
            {
                // Added to the context before the orders are checked. It reaches the database only
                // at the SaveChangesAsync at the end of the body. SaldoPendiente starts equal to
                // Total, the UUID goes through FacturaCompraCfdi.NormalizarUuid, and the folio is
                // trimmed.
                var factura = new FacturaProveedorCompra
                {
                    FacturaProveedorCompraId = Guid.NewGuid(),
                    InquilinoId = sesion.inquilinoId,
                    ProveedorClienteId = dto.ProveedorClienteId,
                    UUID = FacturaCompraCfdi.NormalizarUuid(dto.Uuid),
                    Serie = dto.Serie,
                    Folio = dto.Folio.Trim(),
                    FechaEmision = dto.FechaEmision,
                    FechaVencimiento = dto.FechaVencimiento,
                    Subtotal = dto.Subtotal,
                    Impuestos = dto.Impuestos,
                    Total = dto.Total,
                    SaldoPendiente = dto.Total,
                    Observaciones = dto.Observaciones,
                    IdempotencyKey = dto.IdempotencyKey,
                    FechaRegistro = DateTime.Now,
                    UsuarioId = sesion.usuarioId
                };
                context.FacturasProveedorCompra.Add(factura);

                // Duplicates are removed so the count check is exact: ids [A, A, B] become [A, B],
                // and both orders must be found.
                var ordenIds = dto.OrdenIds.Distinct().ToList();
                var ordenes = await context.Ordenes.Where(x => ordenIds.Contains(x.OrdenId)
                    && x.InquilinoId == sesion.inquilinoId).ToListAsync();
                // Orders are filtered by tenant, so an id from another tenant or one that does not
                // exist makes the counts differ.
                if (ordenes.Count != ordenIds.Count)
                {
                    return BadRequest("Todas las órdenes enlazadas deben existir.");
                }
                // Only Activa reservations of the linked orders can be matched to invoice lines.
                var reservas = await context.ReservasInventarioCompra
                    .Where(x => ordenIds.Contains(x.OrdenId) &&
                        x.InquilinoId == sesion.inquilinoId && x.Estado == EstadoReservaInventario.Activa)
                    .ToListAsync();
                // ToDictionary below throws on a repeated key. A second active reservation for the
                // same order detail is therefore reported as 409 before the dictionary is built.
                if (reservas.GroupBy(x => x.OrdenCompraDetalleId).Any(x => x.Count() != 1))
                {
                    return Conflict("Existen reservas duplicadas. Revise la integridad del inventario.");
                }
                var reservasPorDetalle = reservas.ToDictionary(x => x.OrdenCompraDetalleId);
                // The allowed set holds each linked order's ProductoId. A line for any other
                // product fails before the per-line work.
                var productosPermitidos = ordenes.Select(x => x.ProductoId).ToHashSet();
                if (dto.Lineas.Any(x => !productosPermitidos.Contains(x.ProductoId)))
                {
                    return BadRequest("Todos los productos deben pertenecer a las órdenes enlazadas.");
                }

                // An entry qualifies when it belongs to a linked order, or when it has
                // ComplementoAprobadoId set, for any order of the tenant. Only Aplicado entries
                // are loaded.
                var entradas = await context.EntradasInventario
                    .Where(x => (ordenIds.Contains(x.OrdenId!.Value) ||
                        x.ComplementoAprobadoId != null) && x.InquilinoId == sesion.inquilinoId
                        && x.Estado == EstadoMovimientoInventario.Aplicado)
                    .ToListAsync();
                // Loads the non-cancelled details of those entries, with Mermas, Producto and
                // PesoProveedor included for the weight checks and policy lookups below.
                var detalles = await context.DetallesEntradaInventario
                    .Where(x => entradas.Select(y => y.EntradaInventarioId).Contains(x.EntradaInventarioId)
                        && !x.Cancelado)
                    .Include(x => x.Mermas).Include(x => x.Producto).Include(x => x.PesoProveedor)
                    .ToListAsync();
                // Balances within this request, kept per reservation. Two lines that draw on the
                // same reservation share one remaining amount instead of each starting from the
                // stored balance.
                var disponiblesPorReserva = new Dictionary<Guid, decimal>();
                var consumosPorReserva = new Dictionary<Guid, decimal>();
                var pesosPorDetalle = new Dictionary<Guid, decimal>();
                // Holds the weight resolved for each entry detail. It later goes to inventory
                // confirmation as PesoProveedorOrigen.
                var mermasPorDetalle = new Dictionary<Guid, decimal>();
                // Cada línea debe asociarse a una recepción activa de la misma orden y producto,
                // respetando el saldo restante de la recepción tras facturas e incidencias previas.
                foreach (var linea in dto.Lineas)
                {
                    if (linea.Cantidad <= 0)
                    {
                        return BadRequest("Todas las líneas de factura deben tener cantidad positiva.");
                    }
                    // Both ids are required: the order detail locates the reservation, and the
                    // entry detail locates the received row.
                    if (!linea.OrdenCompraDetalleId.HasValue || !linea.EntradaInventarioDetalleId.HasValue)
                    {
                        return BadRequest("Toda línea de factura debe indicar entrada y recepción de origen.");
                    }
                    // The lookup is by order detail. A line whose detail has no active reservation
                    // among the linked orders is rejected.
                    if (!reservasPorDetalle.TryGetValue(linea.OrdenCompraDetalleId.Value, out var reserva))
                    {
                        return BadRequest("La línea de factura no coincide con la orden o no tiene reserva activa.");
                    }
                    if (reserva.ProductoId != linea.ProductoId)
                    {
                        return BadRequest("El producto de la factura no coincide con su recepción.");
                    }
                    // A reservation without EntradaInventarioId has no reception to invoice
                    // against.
                    if (!reserva.EntradaInventarioId.HasValue)
                    {
                        return BadRequest("La recepción asociada no está aplicada.");
                    }
                    // La misma materia no puede pertenecer a una entrada anulada ni a una cantidad
                    // mayor a la originalmente recibida; se valida por detalle, no solo por encabezado.
                    var entrada = entradas.FirstOrDefault(x => x.EntradaInventarioId == reserva.EntradaInventarioId
                        && (x.OrdenId == reserva.OrdenId || x.ComplementoAprobadoId != null));
                    // The entry must be the one the reservation names. It must also belong to the
                    // reservation's own order or carry ComplementoAprobadoId.
                    if (entrada == null)
                    {
                        return BadRequest("La recepción no pertenece a una orden conciliable activa.");
                    }
                    // The detail must be exactly the one named by the line and must sit under that
                    // entry. A detail from another entry is rejected even if the product matches.
                    var detalleEntrada = detalles.FirstOrDefault(x =>
                        x.DetalleEntradaInventarioId == linea.EntradaInventarioDetalleId.Value &&
                        x.EntradaInventarioId == entrada.EntradaInventarioId);
                    // A detail with ListaPeso 0 needs a positive Cantidad. A detail with ListaPeso
                    // 1 passes here even with a zero Cantidad, because its weight is checked
                    // below.
                    if (detalleEntrada == null || (detalleEntrada.ListaPeso == 0 &&
                        detalleEntrada.Cantidad <= 0))
                    {
                        return BadRequest("La recepción seleccionada ya no es válida.");
                    }
                    if (detalleEntrada.ProductoId != linea.ProductoId)
                    {
                        return BadRequest("La materia de la factura no coincide con su recepción.");
                    }
                    decimal pesoMerma;
                    // For a Maquila product that has mermas, the weight is the sum of the positive
                    // merma weights. Mermas of 12.5 and 7.5 give 20. For any other product it is
                    // PesoNeto. When no positive merma weight exists, DefaultIfEmpty falls back to
                    // PesoNeto.
                    if (!pesosPorDetalle.TryGetValue(linea.EntradaInventarioDetalleId.Value, out pesoMerma))
                    {
                        var mermas = detalleEntrada.Mermas.Count == 0 ||
                            detalleEntrada.Producto?.ServicioId != (Guid)CatalogoMaquila.Maquila
                            ? new[] { detalleEntrada.PesoNeto }
                            : detalleEntrada.Mermas.Select(x => x.Peso);
                        pesoMerma = mermas.Where(x => x > 0).DefaultIfEmpty(detalleEntrada.PesoNeto).Sum();
                        // A detail with ListaPeso 1 takes the positive merma sum whatever its
                        // service, or PesoNeto when it has no mermas. That weight must be positive
                        // or the line is rejected.
                        if (detalleEntrada.ListaPeso == 1)
                        {
                            if (!pesosPorDetalle.TryGetValue(linea.EntradaInventarioDetalleId.Value, out var peso))
                            {
                                // Si la línea no indica peso, usa el peso neto de cada merma recibida.
                                peso = detalleEntrada.Mermas.Count > 0
                                    ? detalleEntrada.Mermas.Where(x => x.Peso > 0).Sum(x => x.Peso)
                                    : detalleEntrada.PesoNeto;
                                if (peso <= 0)
                                {
                                    return BadRequest("La materia por peso no tiene merma/peso positivo.");
                                }
                                pesoMerma = peso;
                            }
                        }
                    }
                    else if (detalleEntrada.ListaPeso == 1)
                    {
                        pesoMerma = Math.Max(0, pesoMerma);
                    }
                    // Stored per entry detail. This is the weight that the grouping below passes
                    // to inventory for the line.
                    mermasPorDetalle[linea.EntradaInventarioDetalleId.Value] = pesoMerma;
                    var unidadFacturaLinea = linea.UnidadCompra ?? string.Empty;
                    // A line is treated as weight-priced if either of its units is a weight-list
                    // unit or the product is flagged ListaPeso. Such a line needs a supplier
                    // weight. PesoProveedorValidado set to false rejects the line, while null does
                    // not.
                    var productoListaPeso = ProductoUnidadMedida.EsListaPeso(unidadFacturaLinea) ||
                        ProductoUnidadMedida.EsListaPeso(linea.UnidadInventario ?? string.Empty) ||
                        detalleEntrada.Producto?.ListaPeso == true;
                    if (productoListaPeso &&
                        (detalleEntrada.PesoProveedor == null || detalleEntrada.PesoProveedorValidado == false))
                    {
                        return BadRequest("Falta peso proveedor validado para un producto de lista de peso.");
                    }
                    // The amount already consumed from this reservation by earlier lines of the
                    // same request, or 0 for its first line.
                    var consumado = consumosPorReserva.TryGetValue(reserva.OrdenCompraReservaInventarioId,
                        out var aux) ? aux : 0m;
                    // A reception with no positive weight leaves nothing to reconcile.
                    if (pesoMerma <= 0)
                    {
                        return BadRequest("La recepción no produjo materia para conciliar.");
                    }
                    // The first line on a reservation starts from the weight, minus what was
                    // already invoiced, minus incidents counted as zero when negative. Later lines
                    // continue from the running balance. Weight 100, CantidadFacturada 30 and
                    // CantidadIncidencia 5 leave 65.
                    var disponible = disponiblesPorReserva.TryGetValue(
                        reserva.OrdenCompraReservaInventarioId,
                        out var aux2)
                        ? aux2 : (pesoMerma - reserva.CantidadFacturada -
                            Math.Max(0, reserva.CantidadIncidencia));
                    // Compras acepta compra, inventario y peso; la operación y el saldo
                    // siempre se comparan en peso.
                    var unidadFactura = ProductoUnidadMedida.EsListaPeso(linea.UnidadCompra ?? string.Empty) ||
                        ProductoUnidadMedida.EsListaPeso(linea.UnidadInventario ?? string.Empty) ? 1 : 0;
                    // A non-zero CantidadBase from the client wins. Otherwise it is Cantidad ×
                    // ConversionAplicada, so 4 × 12.5 gives 50.
                    var cantidadBase = linea.CantidadBase != 0 ? linea.CantidadBase : linea.Cantidad * linea.ConversionAplicada;
                    // When the line gives no reason for not applying a policy, its tolerance flags
                    // and evaluated policy id are cleared. Only lines that carry a reason can
                    // widen the limit checked next.
                    if (string.IsNullOrWhiteSpace(linea.PoliticaNoAplicadaMotivo))
                    {
                        linea.PoliticaToleranciaCantidadAplicada = false;
                        linea.PoliticaToleranciaPrecioAplicada = false;
                        linea.PoliticaToleranciaEvaluadaId = null;
                    }
                    // The quantity tolerance is added only while its flag stays set, and a
                    // negative value counts as zero. The line fails when the base quantity
                    // exceeds the limit. With 65 available and a tolerance of 5, base 72 is
                    // rejected because 72 > 70.
                    var excedeBase = cantidadBase > disponible +
                        (linea.PoliticaToleranciaCantidadAplicada ? Math.Max(0, linea.PoliticaToleranciaCantidadValor) : 0);
                    if (excedeBase)
                    {
                        return BadRequest("La factura supera el disponible fiscal del producto y sus mermas.");
                    }
                    // Both running balances move by the base quantity. After a base of 50, the
                    // next line on that reservation sees 65 − 50 = 15.
                    consumosPorReserva[reserva.OrdenCompraReservaInventarioId] = consumado + cantidadBase;
                    disponiblesPorReserva[reserva.OrdenCompraReservaInventarioId] = disponible - cantidadBase;
                    reserva.CantidadFacturada += cantidadBase;
                    // The DTO line is updated in place because the grouping for inventory
                    // confirmation later reads CantidadBase from dto.Lineas.
                    linea.CantidadBase = cantidadBase;
                    // For a Maquila product, the entry detail's ProveedorId becomes
                    // ProductoMaquilaId. Every other product gets null.
                    linea.ProductoMaquilaId = detalleEntrada.Producto?.ServicioId == CatalogoMaquila.Maquila
                        ? detalleEntrada.ProveedorId : null;
                    // Cada línea nueva snapshottea la política efectiva de la propia recepción;
                    // cuando no puede usarla, deja el motivo para que compras la acepte manualmente.
                    var politicaPlazoDetalle = PoliticasPago.MejorPlazo(
                        detalleEntrada.Producto?.PlazoCreditoDias,
                        detalleEntrada.Proveedor?.PlazoCreditoDias, null);
                    // The suggested due date is the emission date plus the initial term taken from
                    // the best credit term of product and supplier. It is then shifted by
                    // FechaLimitePago whenever that returns a date.
                    linea.PlazoCreditoDiasSugerido = politicaPlazoDetalle;
                    var vencimientoSugerido = FacturaCompraCfdi.SugerirVencimiento(
                        dto.FechaEmision, PoliticasPago.PlazoInicial(politicaPlazoDetalle));
                    linea.FechaVencimientoSugerida = PoliticasPago.FechaLimitePago(vencimientoSugerido) ?? vencimientoSugerido;
                    // Keeps the greater of the client's costing value and the best criterion from
                    // product and supplier, and then normalizes it.
                    linea.CosteoAplicado = PoliticasCosteo.Normalizar(Math.Max(
                        linea.CosteoAplicado,
                        PoliticasCosteo.MejorCriterio(detalleEntrada.Producto?.CriterioCosteo,
                            detalleEntrada.Proveedor?.CriterioCosteo, null)));
                    context.ReservasInventarioCompra.Update(reserva);
                    // Each stored line links the invoice, the reservation and the entry detail. It
                    // copies units, conversion, policies, amounts and the header UUID and series.
                    // TipoConversion is forced to ListaPeso when either unit is a weight unit, and
                    // VencimientoSugeridoManual is always true here.
                    context.LineasFacturaProveedorCompra.Add(new LineaFacturaProveedorCompra
                    {
                        LineaFacturaProveedorCompraId = Guid.NewGuid(),
                        FacturaProveedorCompraId = factura.FacturaProveedorCompraId,
                        OrdenCompraReservaInventarioId = reserva.OrdenCompraReservaInventarioId,
                        EntradaInventarioDetalleId = linea.EntradaInventarioDetalleId.Value,
                        ProductoId = linea.ProductoId,
                        ProductoMaquilaId = linea.ProductoMaquilaId,
                        Cantidad = linea.Cantidad,
                        CantidadBase = cantidadBase,
                        ConversionAplicada = linea.ConversionAplicada,
                        UnidadCompra = linea.UnidadCompra,
                        UnidadInventario = linea.UnidadInventario,
                        TipoConversion = unidadFactura == 1
                            ? TipoConversionEvidenciaCompra.ListaPeso
                            : linea.TipoConversion,
                        VencimientoSugeridoManual = true,
                        PlazoCreditoDiasSugerido = linea.PlazoCreditoDiasSugerido,
                        FechaVencimientoSugerida = linea.FechaVencimientoSugerida,
                        CosteoAplicado = linea.CosteoAplicado,
                        PoliticaPlazoFuente = PoliticasPago.FuenteMejorPlazo(detalleEntrada.Producto?.PlazoCreditoDias,
                            detalleEntrada.Proveedor?.PlazoCreditoDias),
                        PoliticaCosteoFuente = PoliticasCosteo.FuenteMejor(detalleEntrada.Producto?.CriterioCosteo,
                            detalleEntrada.Proveedor?.CriterioCosteo),
                        PoliticaToleranciaCantidadAplicada = linea.PoliticaToleranciaCantidadAplicada,
                        PoliticaToleranciaCantidadValor = linea.PoliticaToleranciaCantidadValor,
                        PoliticaToleranciaCantidadFuente = linea.PoliticaToleranciaCantidadFuente,
                        PoliticaToleranciaPrecioAplicada = linea.PoliticaToleranciaPrecioAplicada,
                        PoliticaToleranciaPrecioValor = linea.PoliticaToleranciaPrecioValor,
                        PoliticaToleranciaPrecioFuente = linea.PoliticaToleranciaPrecioFuente,
                        PoliticaNoAplicadaMotivo = linea.PoliticaNoAplicadaMotivo,
                        PoliticaToleranciaEvaluadaId = linea.PoliticaToleranciaEvaluadaId,
                        PrecioUnitario = linea.PrecioUnitario,
                        Subtotal = linea.Subtotal,
                        Impuestos = linea.Impuestos,
                        Total = linea.Total,
                        UUID = FacturaCompraCfdi.NormalizarUuid(dto.Uuid),
                        Serie = dto.Serie,
                        FolioOriginal = linea.FolioOriginal,
                        FechaEmisionOriginal = linea.FechaEmisionOriginal,
                        ProveedorOriginalId = linea.ProveedorOriginalId,
                        InquilinoId = sesion.inquilinoId,
                        FechaRegistro = DateTime.Now,
                        UsuarioId = sesion.usuarioId
                    });
                }

                var ordenTotales = new Dictionary<Guid, decimal>();
                foreach (var orden in ordenes)
                {
                    // Each linked order gets its own conciliation pointing at the same invoice and
                    // opened as AbiertoPorPagar. A snapshot keyed by the invoice's idempotency key
                    // and an audit entry follow for each.
                    var conciliacion = new ConciliacionCompra
                    {
                        ConciliacionCompraId = Guid.NewGuid(),
                        InquilinoId = sesion.inquilinoId,
                        OrdenId = orden.OrdenId,
                        FacturaProveedorCompraId = factura.FacturaProveedorCompraId,
                        UsuarioId = sesion.usuarioId,
                        Estado = EstadoFinancieroCompra.AbiertoPorPagar
                    };
                    context.ConciliacionesCompra.Add(conciliacion);
                    await CrearSnapshotAsync(conciliacion, TipoSnapshotConciliacionCompra.RegistroFactura,
                        dto.IdempotencyKey, sesion.usuarioId);
                    // The order's financial state is set to the same state as its new
                    // conciliation.
                    orden.EstadoFinancieroCompra = EstadoFinancieroCompra.AbiertoPorPagar;
                    AgregarAuditoria(sesion, orden.OrdenId,
                        TipoAccionAuditoriaCompra.FacturaRegistrada, null, orden.EstadoFinancieroCompra.ToString(),
                        dto.Observaciones, null, null, null, factura.FacturaProveedorCompraId);
                    ordenTotales[orden.OrdenId] = Math.Max(
                        0,
                        reservas.Where(x => x.OrdenId == orden.OrdenId).Sum(x => x.CantidadOrdenada) -
                            reservas.Where(x => x.OrdenId == orden.OrdenId).Sum(x => Math.Max(0, x.CantidadIncidencia)));
                }
                // Lines are grouped by the order that owns their reservation. Every line already
                // passed the reservation lookup in the loop above, so the indexer finds its key. A
                // line whose entry detail has no stored weight sends 0.
                var lineasPorOrden = dto.Lineas.Select(x => (
                    x.OrdenCompraDetalleId!.Value,
                    x.ProductoId,
                    x.CantidadBase,
                    PesoProveedorOrigen: x.EntradaInventarioDetalleId.HasValue &&
                        mermasPorDetalle.TryGetValue(x.EntradaInventarioDetalleId.Value, out var peso) ? peso : 0m))
                    .GroupBy(x => reservasPorDetalle[x.Item1].OrdenId);
                foreach (var grupo in lineasPorOrden)
                {
                    // Inventory is confirmed with one call per order, each carrying the invoice id
                    // and its idempotency key.
                    await inventario.ConfirmarConsumosFacturaCompraAsync(
                        grupo.Key,
                        factura.FacturaProveedorCompraId,
                        factura.IdempotencyKey,
                        [.. grupo.Select(x => new DetalleConsumoFactura(x.Item1, x.ProductoId, x.CantidadBase, x.PesoProveedorOrigen))],
                        sesion.usuarioId);
                }
                // The flag is raised just before the save. A failure after this point returns no
                // Guid through the normal path.
                recalcular = true;
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return factura.FacturaProveedorCompraId;
            }, true);

        // Runs after the transactional call has returned, once for each distinct order id, with
        // guardar set to false.
        if (recalcular)
        {
            foreach (var ordenId in dto.OrdenIds.Distinct())
            {
                await RecalcularInterno(ordenId, sesion, guardar: false);
            }
        }
        return respuesta;
    }
#endif

    /// <summary>
    /// Runs the same internal recalculation used after invoices and returns, but with guardar set
    /// to true, and returns its detail.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/recalcular")]
    public async Task<ActionResult<ConciliacionCompraDetalleDTO>> Recalcular(Guid ordenId)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        return await RecalcularInterno(ordenId, sesion, devolverDetalle: true);
    }

    /// <summary>
    /// Records the accept or reject decision on one difference. The difference's conciliation and
    /// order go back to EnRevision whatever state they held before.
    /// </summary>
    [HttpPost("diferencias/{diferenciaId:guid}/decision")]
    public async Task<ActionResult> Decidir(Guid diferenciaId, DecisionDiferenciaCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        if (dto == null || string.IsNullOrWhiteSpace(dto.Comentario))
        {
            return BadRequest("El comentario es requerido.");
        }
        // Pendiente is not a decision, so only the other states are accepted.
        if (dto.Estado == EstadoDecisionDiferencia.Pendiente)
        {
            return BadRequest("Seleccione aceptar o rechazar.");
        }

        return await TransaccionResiliente.EjecutarAsync<ActionResult>(context, IsolationLevel.Serializable,
            async tx =>
            {
                // The conciliation and its order are loaded with the difference so that both state
                // changes are saved in the same SaveChangesAsync.
                var diferencia = await context.DiferenciasConciliacionCompra
                    .Include(x => x.ConciliacionCompra)
                    .ThenInclude(x => x.Orden)
                    .FirstOrDefaultAsync(x => x.DiferenciaConciliacionCompraId == diferenciaId &&
                        x.InquilinoId == sesion.inquilinoId);
                if (diferencia == null) return NotFound();
                // An order with an empty ClienteId makes the conciliation invalid for decisions.
                if (diferencia.ConciliacionCompra.Orden.ClienteId == Guid.Empty)
                {
                    return BadRequest("La conciliación no es válida.");
                }
                // The previous state is kept only for the audit entry.
                var anterior = diferencia.Estado;
                diferencia.Estado = dto.Estado;
                diferencia.FechaDecision = DateTime.Now;
                diferencia.UsuarioDecisionId = sesion.usuarioId;
                diferencia.ComentarioDecision = dto.Comentario.Trim();
                diferencia.ConciliacionCompra.Estado = EstadoFinancieroCompra.ConDiferencias;
                diferencia.ConciliacionCompra.Orden.EstadoFinancieroCompra = EstadoFinancieroCompra.ConDiferencias;
                // Rechazada is audited as DecisionRechazada. Every other non-pending state is
                // audited as an acceptance.
                AgregarAuditoria(sesion, diferencia.ConciliacionCompra.OrdenId,
                    dto.Estado == EstadoDecisionDiferencia.Rechazada
                        ? TipoAccionAuditoriaCompra.DiferenciaRechazada
                        : TipoAccionAuditoriaCompra.DiferenciaAceptada,
                    anterior.ToString(), dto.Estado.ToString(), dto.Comentario.Trim(),
                    null, null, diferencia.DiferenciaConciliacionCompraId, null);
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return NoContent();
            }, true);
    }

// Left out: needs IncidenciaConciliacionCompra, MotivoIncidenciaCompra and unit conversions, which the model lacks.
#if false
    /// <summary>
    /// Registers an incident on one order detail. Its quantity, converted to base units, must fit
    /// within the detail's uninvoiced quantity minus the active incidents already registered on
    /// that detail.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/incidencias")]
    public async Task<ActionResult<Guid>> RegistrarIncidencia(Guid ordenId,
        RegistrarIncidenciaConciliacionCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        if (dto == null || string.IsNullOrWhiteSpace(dto.Comentario))
        {
            return BadRequest("El comentario de la incidencia es requerido.");
        }

        var respuesta = await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, IsolationLevel.Serializable,
            async tx =>
            {
                // Motivo None is treated as missing.
                if (dto.Motivo == MotivoIncidenciaCompra.None)
                {
                    return BadRequest("El motivo de la incidencia es requerido.");
                }
                var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId, true);
                if (orden == null) return NotFound();
                // An empty ConciliacionCompraId leaves the incident unlinked. An id that does not
                // match this order and tenant also yields null. In both cases no state change,
                // snapshot or audit entry is made below.
                var conciliacion = dto.ConciliacionCompraId == Guid.Empty
                    ? null : await context.ConciliacionesCompra.FirstOrDefaultAsync(x =>
                        x.ConciliacionCompraId == dto.ConciliacionCompraId &&
                        x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);
                // Without a detail id, the first non-cancelled detail of the order is used. With
                // an id, the detail matching it is used.
                var detalle = dto.OrdenCompraDetalleId == Guid.Empty
                    ? orden.OrdenCompraDetalles.FirstOrDefault(x => !x.Cancelado)
                    : orden.OrdenCompraDetalles.FirstOrDefault(x =>
                        x.OrdenCompraDetalleId == dto.OrdenCompraDetalleId);
                if (detalle == null) return NotFound();
                decimal porcentaje;
                // Rejects a quantity of zero or less, or one above the detail's Cantidad. It also
                // rejects any detail whose PorcentajeDescuento parses in invariant culture as a
                // positive number: && binds tighter than ||, so "5" rejects every incident, while
                // "0" or unparsable text does not.
                if (dto.Cantidad <= 0 || dto.Cantidad > detalle.Cantidad ||
                    decimal.TryParse(detalle.PorcentajeDescuento, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out porcentaje) &&
                    porcentaje > 0)
                {
                    return BadRequest("La cantidad de la incidencia es inválida.");
                }
                // One unit of the detail's own unit is converted to base and then scaled. A factor
                // of 12 and a quantity of 3 give 36.
                var cantidadComparable = ConversionUnidadesCompra.Resolver(detalle.Producto, detalle.UnidadMedida,
                    detalle.UnidadMedida, 1, detal: detalle).CantidadBase * dto.Cantidad;
                var incidenciasActivas = await context.IncidenciasConciliacionCompra
                    .Where(x => x.OrdenId == ordenId && x.OrdenCompraDetalleId == detalle.OrdenCompraDetalleId &&
                        x.InquilinoId == sesion.inquilinoId && x.Estado == EstadoIncidenciaCompra.Activa)
                    .ToListAsync();
                // Each active incident is converted from its own stored unit to base before
                // summing, so incidents recorded in different units add up in the same measure.
                var incidenciasComparables = 0m;
                foreach (var existente in incidenciasActivas)
                {
                    incidenciasComparables += (await ConversionUnidadesCompra.ResolverAsync(context, detalle.Producto,
                        detalle.UnidadMedida, existente.Unidad, 1, sesion.inquilinoId, detal: detalle)).CantidadBase *
                        existente.Cantidad;
                }
                // Available is the base of (ordered minus invoiced, floored at zero) minus the
                // active incidents. Ordered 10, invoiced 6 and factor 12 give 48. With 24 already
                // in incidents, 24 remain, so a 3-unit incident worth 36 is rejected.
                var disponibleIncidencia = ConversionUnidadesCompra.Resolver(detalle.Producto,
                    detalle.UnidadMedida, detalle.UnidadMedida, System.Math.Max(0,
                        detalle.Cantidad - ObtenerCantidadFacturada(detalle)), detal: detalle).CantidadBase -
                    incidenciasComparables;
                if (cantidadComparable > disponibleIncidencia)
                {
                    return BadRequest("La incidencia supera el saldo disponible para conciliar.");
                }

                // The incident keeps its quantity in the detail's own unit. That is why the check
                // above converts existing incidents from their stored Unidad.
                var incidencia = new IncidenciaConciliacionCompra
                {
                    IncidenciaConciliacionCompraId = Guid.NewGuid(),
                    ConciliacionCompraId = conciliacion?.ConciliacionCompraId,
                    OrdenId = ordenId,
                    OrdenCompraDetalleId = detalle.OrdenCompraDetalleId,
                    ProductoId = detalle.ProductoId,
                    InquilinoId = sesion.inquilinoId,
                    Tipo = dto.Tipo,
                    Motivo = dto.Motivo,
                    Cantidad = dto.Cantidad,
                    Unidad = detalle.UnidadMedida,
                    MontoEfecto = dto.MontoEfecto,
                    ResponsableId = dto.ResponsableId,
                    Comentario = dto.Comentario.Trim(),
                    Acuerdo = dto.Acuerdo.Trim(),
                    Estado = EstadoIncidenciaCompra.Activa,
                    UsuarioCreacionId = sesion.usuarioId
                };
                context.IncidenciasConciliacionCompra.Add(incidencia);
                // Only a linked conciliation is moved to EnRevision, along with its order, and
                // given a snapshot and an audit entry.
                if (conciliacion != null)
                {
                    var anterior = conciliacion.Estado;
                    conciliacion.Estado = EstadoFinancieroCompra.EnRevision;
                    orden.EstadoFinancieroCompra = EstadoFinancieroCompra.EnRevision;
                    await CrearSnapshotAsync(conciliacion, TipoSnapshotConciliacionCompra.RegistroIncidencia,
                        Guid.NewGuid(), sesion.usuarioId);
                    AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.IncidenciaRegistrada,
                        anterior.ToString(), conciliacion.Estado.ToString(), dto.Comentario,
                        null, null, null, incidencia.IncidenciaConciliacionCompraId);
                }
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return incidencia.IncidenciaConciliacionCompraId;
            }, true);
        return respuesta;
    }
#endif

    /// <summary>
    /// La incidencia manual de la página de conciliación queda como diferencia pendiente con clave
    /// "manual:", que RecalcularInterno conserva; la conciliación se crea si aún no existe.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/incidencias")]
    public async Task<ActionResult<Guid>> RegistrarIncidenciaManual(Guid ordenId, RegistrarIncidenciaConciliacionCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        if (dto == null || string.IsNullOrWhiteSpace(dto.Comentario)) return BadRequest("El comentario de la incidencia es requerido.");
        if (await CargarOrdenCompra(ordenId, sesion.inquilinoId) == null) return NotFound();
        var conciliacion = await context.ConciliacionesCompra.FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);
        if (conciliacion == null)
        {
            var config = await ObtenerConfiguracionEntidad(sesion.inquilinoId);
            conciliacion = new ConciliacionCompra { ConciliacionCompraId = Guid.NewGuid(), InquilinoId = sesion.inquilinoId, OrdenId = ordenId,
                ToleranciaCantidad = config.ToleranciaCantidad, ToleranciaMonto = config.ToleranciaMonto, FechaCalculo = DateTime.Now };
            context.ConciliacionesCompra.Add(conciliacion);
        }
        var diferencia = new DiferenciaConciliacionCompra
        {
            DiferenciaConciliacionCompraId = Guid.NewGuid(), InquilinoId = sesion.inquilinoId, ConciliacionCompraId = conciliacion.ConciliacionCompraId,
            Clave = $"manual:{Guid.NewGuid():N}", Tipo = dto.Tipo, ProductoId = dto.ProductoId, Descripcion = dto.Comentario.Trim(),
            CantidadEsperada = dto.CantidadEsperada, CantidadReal = dto.CantidadReal, MontoEsperado = dto.MontoEsperado, MontoReal = dto.MontoReal,
            Estado = EstadoDecisionDiferencia.Pendiente
        };
        context.DiferenciasConciliacionCompra.Add(diferencia);
        await context.SaveChangesAsync();
        return diferencia.DiferenciaConciliacionCompraId;
    }

    /// <summary>
    /// Rejection sends the order's conciliation back to EnRevision and clears the approval date and
    /// approver. The rejection comment is stored in ComentarioAprobacion.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/rechazar")]
    public async Task<ActionResult> Rechazar(Guid ordenId, ComentarioCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        if (dto == null || string.IsNullOrWhiteSpace(dto.Comentario))
        {
            return BadRequest("El comentario de rechazo es requerido.");
        }

        return await TransaccionResiliente.EjecutarAsync<ActionResult>(context, IsolationLevel.Serializable,
            async tx =>
            {
                var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId, tracking: true);
                if (orden == null) return NotFound();
                var conciliacion = await context.ConciliacionesCompra.FirstOrDefaultAsync(x =>
                    x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);
                if (conciliacion == null) return BadRequest("No existe una conciliación para rechazar.");
                // The order's state before the change is kept for the audit entry.
                var anterior = orden.EstadoFinancieroCompra;
                conciliacion.Estado = EstadoFinancieroCompra.ConDiferencias;
                conciliacion.FechaAprobacion = null;
                conciliacion.AprobadaPorId = null;
                conciliacion.ComentarioAprobacion = dto.Comentario.Trim();
                orden.EstadoFinancieroCompra = EstadoFinancieroCompra.ConDiferencias;
                AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.ConciliacionRechazada,
                    anterior.ToString(), EstadoFinancieroCompra.ConDiferencias.ToString(), dto.Comentario.Trim(),
                    null, null, null, null);
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return NoContent();
            }, true);
    }

// Built copy: Aprobar in ConciliacionComprasController.AprobarCompra.cs (written against the model's FacturasProveedor and CuentasPorPagar).
#if false
    /// <summary>
    /// Approves the conciliation chosen by its latest snapshot after checking invoice lines,
    /// reservations and receptions. It can also create payables: one per invoice and due date, plus
    /// an optional manual one. The payable ids are returned.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/aprobar")]
    public async Task<ActionResult<List<Guid>>> Aprobar(Guid ordenId, AprobarConciliacionCompraDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        if (dto == null || string.IsNullOrWhiteSpace(dto.Comentario))
        {
            return BadRequest("El comentario de aprobación es requerido.");
        }
        // The key is needed only when payables are generated, because it is stored on each of
        // them.
        if (dto.GenerarCuentaPorPagar && dto.IdempotencyKey == Guid.Empty)
        {
            return BadRequest("La clave de idempotencia es requerida.");
        }

        var respuesta = await TransaccionResiliente.EjecutarAsync<ActionResult<List<Guid>>>(context, IsolationLevel.Serializable,
            async tx =>
            {
                var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId,
                    soloConciliacion: true, incluirSnapshot: true);
                if (orden == null) return NotFound();
                // The conciliation whose latest snapshot has the highest version is chosen. A
                // conciliation without snapshots projects null, which sorts last in descending
                // order.
                var conciliacion = orden.ConciliacionesCompra
                    .OrderByDescending(x => x.ConciliacionSnapshots.OrderByDescending(y => y.VersionSnapshot)
                        .Select(y => (int?)y.VersionSnapshot).FirstOrDefault())
                    .FirstOrDefault();
                // Only a conciliation in EnRevision can be approved.
                if (conciliacion == null || conciliacion.Estado != EstadoFinancieroCompra.EnRevision)
                {
                    return BadRequest("La orden no tiene una conciliación lista para aprobar.");
                }
                // La aprobación debe apoyarse únicamente en facturas, saldos y reservas
                // explícitamente enlazados; nunca por coincidencia del número de compra.
                var snapshot = orden.ConciliacionSnapshots.OrderByDescending(x => x.VersionSnapshot).FirstOrDefault();
                // Approval requires at least one order-level snapshot.
                if (snapshot == null)
                {
                    return BadRequest("La orden no tiene un snapshot completo de conciliación.");
                }
                // Cancelled invoice lines are ignored. At least one live line must remain.
                var lineasFactura = orden.LineasFacturaProveedorCompra.Where(x => !x.Cancelado).ToList();
                if (lineasFactura.Count == 0)
                {
                    return BadRequest("La orden no tiene facturas vinculadas.");
                }
                // Only reservations that the live invoice lines reference are loaded and checked.
                var ids = lineasFactura.Select(x => x.OrdenCompraReservaInventarioId).ToHashSet();
                var reservas = await context.ReservasInventarioCompra.Where(x =>
                    x.OrdenId == ordenId && ids.Contains(x.OrdenCompraReservaInventarioId)).ToListAsync();
                // Over-invoicing means invoiced plus non-negative incidents above ordered. Ordered
                // 100, invoiced 90 and an incident of 15 give 105, which is rejected.
                if (reservas.Any(x => x.CantidadFacturada + Math.Max(0, x.CantidadIncidencia) > x.CantidadOrdenada))
                {
                    return BadRequest("La orden ya fue facturada en exceso.");
                }
                // La aprobación no debe ejecutarse sobre una recepción anulada, una factura sin
                // materia conciliable o un saldo que cambió hasta agotar la transacción.
                var entradasOrigen = await context.EntradasInventario
                    .Where(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId
                        && x.Estado == EstadoMovimientoInventario.Aplicado).ToListAsync();
                // Unlike invoice registration, only the order's own applied entries count here.
                // Their non-cancelled details load Mermas, Producto and PesoProveedor.
                var detallesOrigen = await context.DetallesEntradaInventario
                    .Where(x => entradasOrigen.Select(y => y.EntradaInventarioId).Contains(x.EntradaInventarioId)
                        && !x.Cancelado)
                    .Include(x => x.Mermas).Include(x => x.Producto)
                    .Include(x => x.PesoProveedor)
                    .ToListAsync();
                // Each line needs a reservation with an applied entry of this order. That entry
                // must hold a non-cancelled detail of the same product that is either weighed or
                // has a positive quantity. The line's product and detail reference must also agree
                // with the reservation.
                foreach (var linea in lineasFactura)
                {
                    var reserva = reservas.FirstOrDefault(x =>
                        x.OrdenCompraReservaInventarioId == linea.OrdenCompraReservaInventarioId);
                    if (reserva == null || reserva.EntradaInventarioId == null ||
                        !entradasOrigen.Any(x => x.EntradaInventarioId == reserva.EntradaInventarioId) ||
                        !detallesOrigen.Any(x => x.EntradaInventarioId == reserva.EntradaInventarioId &&
                            x.ProductoId == reserva.ProductoId && !x.Cancelado &&
                            (x.ListaPeso == 1 || x.Cantidad > 0)) ||
                        linea.ProductoId != reserva.ProductoId ||
                        !detallesOrigen.Any(x => x.DetalleEntradaInventarioId == linea.EntradaInventarioDetalleId &&
                            x.EntradaInventarioId == reserva.EntradaInventarioId))
                    {
                        return BadRequest("Las facturas deben apuntar a recepciones activas y consumibles.");
                    }
                    // The weight comes from the first origin detail of the reservation's product.
                    // It is the positive merma sum when mermas exist, otherwise PesoNeto.
                    var detalleEntrada = detallesOrigen.First(x => x.ProductoId == reserva.ProductoId);
                    var pesoMerma = detalleEntrada.Mermas.Count > 0
                        ? detalleEntrada.Mermas.Where(x => x.Peso > 0).Sum(x => x.Peso)
                        : detalleEntrada.PesoNeto;
                    if (pesoMerma <= 0)
                    {
                        return BadRequest("Las facturas deben tener materia conciliable en el inventario.");
                    }
                    // The supplier weight is required only when the inventory unit is a weight
                    // unit. Here it must be validated as true, so null also fails.
                    if (ProductoUnidadMedida.EsListaPeso(linea.UnidadInventario) &&
                        (detalleEntrada.PesoProveedor == null || detalleEntrada.PesoProveedorValidado != true))
                    {
                        return BadRequest("Falta peso proveedor validado para el peso seleccionado.");
                    }
                }
                reservas = reservas.Where(x => ids.Contains(x.OrdenCompraReservaInventarioId)).ToList();
                if (reservas.Any(x => x.CantidadFacturada + Math.Max(0, x.CantidadIncidencia) > x.CantidadOrdenada))
                {
                    return BadRequest("La orden ya fue facturada en exceso.");
                }
                // La política mejor aplicada a cada línea de factura resuelve la cuenta por pagar;
                // primero producto, después proveedor, y la más conservadora si se empatan.
                var borradoresPago = lineasFactura.GroupBy(x => new
                {
                    x.FacturaProveedorCompraId,
                    Vencimiento = x.FechaVencimientoSugerida?.Date
                }).Select(grupo =>
                {
                    // Lines are grouped by invoice and suggested due date, so one invoice with two
                    // due dates gives two drafts. The first term passed is the gap between that
                    // date and the conciliation's registration date: due on the 30th and
                    // registered on the 10th gives 20 days. The group's highest product and
                    // supplier terms are passed alongside it.
                    var plazoFuente = PoliticasPago.MejorPlazo(
                        grupo.Key.Vencimiento.HasValue
                            ? grupo.Key.Vencimiento.Value - conciliacion.FechaRegistro.Date
                            : null,
                        grupo.Max(x => x.ReservaInventarioCompra.Producto?.PlazoCreditoDias),
                        grupo.Max(x => x.ReservaInventarioCompra.OrdenCompra?.Proveedor?.PlazoCreditoDias));
                    // The highest positive stage count on the lines wins. Otherwise EtapasPago
                    // resolves from the lowest product and supplier values.
                    var etapas = grupo.Max(x => x.EtapasPago) is > 0 and var etapasLinea
                        ? etapasLinea
                        : PoliticasPago.EtapasPago(
                            grupo.Min(x => x.ReservaInventarioCompra.Producto?.EtapasPago),
                            grupo.Min(x => x.ReservaInventarioCompra.OrdenCompra?.Proveedor?.EtapasPago));
                    // A positive line value comes first, then the lowest product value if
                    // positive, else the lowest supplier value, which may be null.
                    var diasLimiteManual = grupo.Max(x => x.DiasLimitePago) is > 0 and var diasLinea
                        ? diasLinea
                        : grupo.Min(x => x.ReservaInventarioCompra.Producto?.DiasLimitePago) is > 0
                            and var diasProducto
                            ? diasProducto
                            : grupo.Min(x => x.ReservaInventarioCompra.OrdenCompra?.Proveedor?.DiasLimitePago);
                    // La fecha de pago se conserva como sugerencia; se recalcula después de
                    // resolver plazo, etapas/parcialidades y días límite de pago efectivos.
                    DateTime? fechaSugerida = grupo.Key.Vencimiento is null ? (DateTime?)null
                        : PoliticasPago.FechaLimitePago(FacturaCompraCfdi.SugerirVencimiento(
                            grupo.First().FacturaProveedorCompra.FechaEmision, plazoFuente), diasLimiteManual) ?? grupo.Key.Vencimiento;
                    // When the recomputed date falls after the group's suggested date,
                    // VencimientoManual is set. The payable then takes the invoice's own
                    // FechaVencimiento.
                    if (grupo.Key.Vencimiento.HasValue)
                    {
                        plazoFuente.VencimientoManual = fechaSugerida.Value.Date > grupo.Key.Vencimiento.Value.Date;
                    }
                    return new
                    {
                        grupo.Key.FacturaProveedorCompraId,
                        Plazos = plazoFuente,
                        Vencimiento = fechaSugerida,
                        Etapas = etapas,
                        DiasLimitePago = diasLimiteManual,
                        Factura = grupo.First(),
                        Lineas = grupo.ToList()
                    };
                }).ToList();
                // Payables exist only when GenerarCuentaPorPagar is set. There is one per draft,
                // with Monto and Saldo equal to the sum of its lines' Total, plus a manual one
                // when PagoManualMonto is positive. Drafts of 1,160 and 580 with a manual 200
                // yield three. Version 7 Guids are ordered by creation time.
                var pagosAuxiliares = dto.GenerarCuentaPorPagar ? borradoresPago.Select(x =>
                    new CuentaPorPagarProveedorCompra
                    {
                        CuentaPorPagarProveedorCompraId = Guid.CreateVersion7(),
                        OrdenId = ordenId,
                        ConciliacionCompraId = conciliacion.ConciliacionCompraId,
                        FacturaProveedorCompraId = x.FacturaProveedorCompraId,
                        ProveedorClienteId = x.Factura.FacturaProveedorCompra.ProveedorClienteId,
                        Estado = EstadoCuentaPorPagarCompra.Pendiente,
                        Monto = x.Lineas.Sum(y => y.Total),
                        Saldo = x.Lineas.Sum(y => y.Total),
                        Vencimiento = x.Plazos.VencimientoManual ? x.Factura.FacturaProveedorCompra.FechaVencimiento : x.Vencimiento,
                        PlazoFuente = x.Plazos.Fuente,
                        VencimientoManual = x.Plazos.VencimientoManual,
                        PlazoCreditoDias = x.Plazos.Dias,
                        EtapasPago = x.Etapas,
                        DiasLimitePago = x.DiasLimitePago,
                        InquilinoId = sesion.inquilinoId,
                        UsuarioMoldeoId = sesion.usuarioId,
                        FechaRegistro = DateTime.Now,
                        IdempotencyKey = dto.IdempotencyKey
                    })
                    .Concat(dto.PagoManualMonto > 0 ? new[]
                    {
                        new CuentaPorPagarProveedorCompra
                        {
                            // The manual payable is tied to no invoice, so its
                            // FacturaProveedorCompraId is empty, and it is charged to the order's
                            // supplier. Zero stages are stored as 1.
                            CuentaPorPagarProveedorCompraId = Guid.CreateVersion7(),
                            OrdenId = ordenId,
                            ConciliacionCompraId = conciliacion.ConciliacionCompraId,
                            FacturaProveedorCompraId = Guid.Empty,
                            ProveedorClienteId = orden.ProveedorId,
                            Estado = EstadoCuentaPorPagarCompra.Pendiente,
                            Monto = dto.PagoManualMonto,
                            Saldo = dto.PagoManualMonto,
                            Vencimiento = dto.PagoManualVencimiento,
                            PlazoFuente = FuentePoliticaPlazoCompra.PlazoConfiguradoDias,
                            VencimientoManual = false,
                            PlazoCreditoDias = dto.PagoManualPlazoCreditoDias,
                            EtapasPago = dto.PagoManualEtapasPago == 0 ? (byte)1 : dto.PagoManualEtapasPago,
                            DiasLimitePago = dto.PagoManualDiasLimite,
                            InquilinoId = sesion.inquilinoId,
                            UsuarioMoldeoId = sesion.usuarioId,
                            FechaRegistro = DateTime.Now,
                            IdempotencyKey = dto.IdempotencyKey
                        }
                    } : Array.Empty<CuentaPorPagarProveedorCompra>()).ToList()
                    : new List<CuentaPorPagarProveedorCompra>();
                // These ids are returned to the caller. The list is empty when no payables were
                // requested.
                var idsPago = pagosAuxiliares.Select(x => x.CuentaPorPagarProveedorCompraId).ToList();
                // The conciliation and order are re-read with tracking queries so that the state
                // writes below are saved by the final SaveChangesAsync.
                var conciliacionMutable = await context.ConciliacionesCompra.FirstAsync(x =>
                    x.ConciliacionCompraId == conciliacion.ConciliacionCompraId);
                var ordenMutable = await context.Ordenes.FirstAsync(x => x.OrdenId == ordenId);
                // Previous states are read before any change and go into the audit entry.
                var estadoAnterior = conciliacionMutable.Estado;
                var estadoOrdenAnterior = ordenMutable.EstadoFinancieroCompra;
                // La escritura de estado y cuentas queda en una única transacción para evitar
                // pagos creados sobre una aprobación incompleta o duplicada.
                conciliacionMutable.Estado = idsPago.Count > 0
                    ? EstadoFinancieroCompra.PorPagarParcial
                    : EstadoFinancieroCompra.Aprobado;
                conciliacionMutable.FechaAprobacion = DateTime.Now;
                conciliacionMutable.AprobadaPorId = sesion.usuarioId;
                conciliacionMutable.ComentarioAprobacion = dto.Comentario.Trim();
                // The order takes the conciliation's new state: PorPagarParcial when any payable
                // was created, Aprobado when none was.
                ordenMutable.EstadoFinancieroCompra = conciliacionMutable.Estado;
                context.CuentasPorPagarProveedorCompra.AddRange(pagosAuxiliares);
                // The approval snapshot uses the request's idempotency key, which may be empty
                // when no payables were requested.
                await CrearSnapshotAsync(conciliacion, TipoSnapshotConciliacionCompra.Aprobacion,
                    dto.IdempotencyKey, sesion.usuarioId);
                // The audit entry links the first payable id, if any, and the first invoice of the
                // live lines.
                AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.Aprobacion,
                    estadoAnterior.ToString(), conciliacion.Estado.ToString(), dto.Comentario,
                    idsPago.FirstOrDefault(), null, null, lineasFactura.FirstOrDefault()?.FacturaProveedorCompraId);
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return idsPago;
            }, true);
        return respuesta;
    }
#endif

// Built copy: RegistrarDevolucion in ConciliacionComprasController.Devoluciones.cs (written against the model's inventory entities).
#if false
    /// <summary>
    /// Records a return to the supplier of received material. When live invoice lines exist, the
    /// service validates the stock, builds an inventory adjustment and applies it. An accepted
    /// difference with a JSON payload of the lines is stored, the reservations' returned quantities
    /// are updated and the conciliation state moves. Recalculation follows after the transactional
    /// call.
    /// </summary>
    [HttpPost("orden/{ordenId:guid}/devoluciones")]
    public async Task<ActionResult<Guid>> RegistrarDevolucion(Guid ordenId,
        RegistrarDevolucionProveedorDTO dto)
    {
        var sesion = await ObtenerSesion();
        if (sesion.error != null) return BadRequest(sesion.error);
        // The key, the reason and at least one line with a positive quantity are all required
        // before the transaction starts.
        if (dto == null || dto.IdempotencyKey == Guid.Empty || string.IsNullOrWhiteSpace(dto.Motivo) ||
            dto.Lineas == null || dto.Lineas.Count == 0 || dto.Lineas.Any(x => x.Cantidad <= 0))
        {
            return BadRequest("Idempotencia, motivo y líneas positivas son requeridos.");
        }

        var recalcular = false;
        var respuesta = await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, IsolationLevel.Serializable,
            async tx =>
            {
                var orden = await CargarOrdenCompra(ordenId, sesion.inquilinoId, true);
                if (orden == null) return NotFound();
                // Only orders whose reception state is PorAprobarEntrada accept returns.
                if (orden.EstadoRecepcion != EstadoRecepcion.PorAprobarEntrada)
                {
                    return BadRequest("Solo es posible devolver una orden aplicada en inventario.");
                }
                var reservas = await context.ReservasInventarioCompra
                    .Where(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId)
                    .ToListAsync();
                // La devolución no se acepta solo por pertenecer al mismo producto: debe apuntar
                // a la recepción conciliada exacta para no afectar saldos de otra entrada.
                var coinciden = dto.Lineas.All(l => l.OrdenCompraDetalleId.HasValue && l.EntradaInventarioDetalleId.HasValue &&
                    orden.OrdenCompraDetalles.Any(d => d.OrdenCompraDetalleId == l.OrdenCompraDetalleId && d.ProductoId == l.ProductoId && d.EsDevolucion == 0) &&
                    orden.LineasFacturaProveedorCompra.Any(x => x.OrdenCompraReservaInventarioId == l.OrdenCompraReservaInventarioId && (x.EntradaInventarioDetalleId == l.OrdenCompraDetalleId || x.EntradaInventarioDetalleId == l.EntradaInventarioDetalleId) && (x.Cantidad == 0 || x.Cantidad >= l.Cantidad)) &&
                    reservas.Any(x => x.OrdenCompraReservaInventarioId == l.OrdenCompraReservaInventarioId && x.ProductoId == l.ProductoId && x.CantidadRegistradaMaquila + l.Cantidad <= x.CantidadRecibida));
                // Every line must name both detail ids and point to a non-return order detail of
                // the same product. It must match an invoice line on the same reservation whose
                // entry detail equals one of those ids, with a quantity of zero or at least the
                // returned amount. It must also fit the reservation: received 50 with 20 already
                // returned allows up to 30.
                if (!coinciden)
                {
                    return BadRequest("La devolución no coincide con reservas, materia o recepción conciliada.");
                }

                // Only non-cancelled invoice lines are used to find the origin details and unit
                // prices.
                var facturas = orden.LineasFacturaProveedorCompra.Where(x => !x.Cancelado).ToList();
                var entradas = await context.EntradasInventario.Where(x => x.OrdenId == ordenId &&
                    x.Estado == EstadoMovimientoInventario.Aplicado).Select(x => x.EntradaInventarioId).ToListAsync();
                // Details are keyed by id so that each line's origin detail and its mermas can be
                // looked up directly.
                var detalles = await context.DetallesEntradaInventario.Where(x => entradas.Contains(x.EntradaInventarioId) && !x.Cancelado).Include(x => x.Mermas).ToDictionaryAsync(x => x.DetalleEntradaInventarioId);
                // When the order has no live invoice lines, the inventory validation and
                // adjustment are skipped.
                if (facturas.Count > 0)
                {
                    // Each line is sent with its index as key and with the ProductoMaquilaId of
                    // the invoice line on its reservation. Any non-empty message from the service
                    // aborts with 400.
                    var errorInventario = await inventario.ValidarInventarioHisteresisMultipleAsync(ordenId, dto.Lineas.Select((linea, indice) => (
                        Key: indice, ProductoId: linea.ProductoId, ProductoMaquilaId: facturas
                            .First(f => f.OrdenCompraReservaInventarioId == linea.OrdenCompraReservaInventarioId).ProductoMaquilaId,
                        Cantidad: linea.Cantidad)).ToList());
                    if (!string.IsNullOrWhiteSpace(errorInventario))
                    {
                        return BadRequest(errorInventario);
                    }
                    var ajustes = new DetalleAjusteInventario[dto.Lineas.Count];
                    for (var indice = 0; indice < dto.Lineas.Count; indice++)
                    {
                        var linea = dto.Lineas[indice];
                        var reserva = reservas.First(x => x.OrdenCompraReservaInventarioId == linea.OrdenCompraReservaInventarioId);
                        // The origin is the entry detail of the first invoice line on the
                        // reservation. Its product must equal the returned product.
                        var origen = facturas.First(f => f.OrdenCompraReservaInventarioId == reserva.OrdenCompraReservaInventarioId)
                            .EntradaInventarioDetalleId.Value;
                        if (detalles[origen].ProductoId != linea.ProductoId)
                        {
                            return BadRequest("Todos los productos deben pertenecer a las materias facturadas.");
                        }
                        // Weight-unit lines carry the positive merma sum, or PesoNeto when that
                        // sum is not positive. Other lines carry 0.
                        var peso = ProductoUnidadMedida.EsListaPeso(linea.UnidadCompra ?? string.Empty) ||
                            ProductoUnidadMedida.EsListaPeso(linea.UnidadInventario ?? string.Empty)
                            ? (detalles[origen].Mermas.Where(x => x.Peso > 0).Sum(x => x.Peso) is > 0 and var mermaPeso ? mermaPeso : detalles[origen].PesoNeto)
                            : 0;
                        // The tenant's policies that are global or specific to this product are
                        // loaded for each line and resolved into the tolerances passed to the
                        // adjustment.
                        var politica = PoliticaNegocioTransferencia.Resolver(
                            await context.PoliticasNegocioInventario
                                .Where(x => x.InquilinoId == sesion.inquilinoId &&
                                    (x.ProductoId == null || x.ProductoId == linea.ProductoId))
                                .ToListAsync());
                        // The quantity is divided by ConversionAplicada with the divisor floored
                        // at 1, so 24 with a factor of 12 gives 2, and a factor below 1 divides by
                        // 1. The conversion is the reception's own factor when above 1; otherwise
                        // the product's ConversionCompra when positive, else Conversion, else 1.
                        ajustes[indice] = new DetalleAjusteInventario(
                            linea.ProductoId,
                            linea.Cantidad,
                            string.IsNullOrWhiteSpace(linea.UnidadInventario)
                                ? ProductoUnidadMedida.Normalizar(detalles[origen].UnidadMedida) : linea.UnidadInventario!,
                            linea.Cantidad / Math.Max(1, linea.ConversionAplicada),
                            peso,
                            // Devuelve exactamente la materia y conversión snapshoteadas de la recepción.
                            detalles[origen].Producto?.ServicioId == CatalogoMaquila.Maquila &&
                                linea.ProductoMaquilaId == null
                                ? detalles[origen].ProveedorId : linea.ProductoMaquilaId,
                            linea.Cantidad, "Kilo", 1, 0,
                            detalles[origen].ConversionAplicada <= 1
                                ? (detalles[origen].Producto?.ConversionCompra is > 0
                                    ? detalles[origen].Producto!.ConversionCompra
                                    : detalles[origen].Producto?.Conversion ?? 1)
                                : detalles[origen].ConversionAplicada,
                            "Kilo",
                            linea.Reciclado,
                            linea.Bono,
                            true,
                            $"Devolución de {linea.Cantidad:N2} {(ProductoUnidadMedida.EsListaPeso(linea.UnidadCompra ?? string.Empty) || ProductoUnidadMedida.EsListaPeso(linea.UnidadInventario ?? string.Empty) ? "kg" : linea.UnidadCompra ?? linea.UnidadInventario)} reservada a un maquilero",
                            reserva.ProductoId,
                            linea.Cantidad,
                            politica.ToleranciaCantidad,
                            politica.ToleranciaPeso,
                            politica.ToleranciasActivas);
                    }
                    // One adjustment holds every line. It carries the return's idempotency key and
                    // a reference made of "OC-DEV-" plus the order id.
                    var idAjuste = await inventario.DevolverANaveAjusteAsync(new AjusteInventarioDTO
                    {
                        Detalles = [.. ajustes],
                        FolioOrden = orden.Referencia,
                        OrdenId = ordenId,
                        ReferenciaExterna = "OC-DEV-" + orden.OrdenId,
                        IdempotencyKey = dto.IdempotencyKey
                    });
                    // A null adjustment id ends the return with 400. Otherwise the inventory
                    // return is applied from that adjustment id.
                    if (idAjuste == null) return BadRequest("La devolución coincide con reservas existentes.");
                    await inventario.DevolverInventarioHisteresisDesdeAjusteAsync(idAjuste.Value, sesion.usuarioId);
                }

                // The return is stored as an already-accepted difference holding the total
                // returned quantity. Its payload records each line along with the original net
                // weight and the consumed merma weight of its origin detail (null when the
                // reservation has no live invoice line).
                var diferencia = new DiferenciaConciliacionCompra
                {
                    DiferenciaConciliacionCompraId = Guid.NewGuid(),
                    ConciliacionCompraId = orden.ConciliacionesCompra.First().ConciliacionCompraId,
                    InquilinoId = sesion.inquilinoId,
                    Tipo = TipoDiferenciaConciliacionCompra.Devolucion,
                    Codigo = "MERMA_DEVUELTA",
                    Estado = EstadoDecisionDiferencia.Aceptada,
                    Motivo = dto.Motivo.Trim(),
                    Cantidad = dto.Lineas.Sum(x => x.Cantidad),
                    ComentarioDecision = "Devolución por merma validada en quality gate.",
                    UsuarioDecisionId = sesion.usuarioId,
                    FechaDecision = DateTime.Now,
                    PayloadDevolucionJson = JsonSerializer.Serialize(new
                    {
                        dto.IdempotencyKey,
                        lineas = dto.Lineas.Select(x => new
                        {
                            x.ProductoId,
                            x.OrdenCompraReservaInventarioId,
                            x.OrdenCompraDetalleId,
                            pesoNetoOriginal = detalles.GetValueOrDefault(facturas.FirstOrDefault(f => f.OrdenCompraReservaInventarioId == reservas.First(r => r.OrdenCompraReservaInventarioId == x.OrdenCompraReservaInventarioId).OrdenCompraReservaInventarioId)?.EntradaInventarioDetalleId ?? Guid.Empty)?.PesoNeto,
                            pesoMermaConsumido = detalles.GetValueOrDefault(facturas.FirstOrDefault(f => f.OrdenCompraReservaInventarioId == reservas.First(r => r.OrdenCompraReservaInventarioId == x.OrdenCompraReservaInventarioId).OrdenCompraReservaInventarioId)?.EntradaInventarioDetalleId ?? Guid.Empty)?.Mermas.Where(m => m.Peso > 0).Sum(m => m.Peso),
                            x.EntradaInventarioDetalleId,
                            x.Cantidad,
                            x.UnidadCompra, x.UnidadInventario, x.ConversionAplicada, x.CantidadBase,
                            x.PesoCompra, x.PesoInventario, x.PesoProveedorOrigen, x.ProductoMaquilaId,
                            x.Descripcion
                        })
                    })
                };
                // Each line adds to the reservation's returned quantity: Cantidad when its unit is
                // "Kilo", otherwise CantidadBase. Each item carries a negative effect of invoice
                // unit price × quantity, so 3 × 25.00 gives −75.00, or 0 when the reservation has
                // no live invoice line.
                foreach (var linea in dto.Lineas)
                {
                    var reserva = reservas.First(x => x.OrdenCompraReservaInventarioId ==
                        linea.OrdenCompraReservaInventarioId);
                    reserva.CantidadRegistradaMaquila += (linea.UnidadCompra ?? linea.UnidadInventario) == "Kilo" ? linea.Cantidad : linea.CantidadBase;
                    // El origen es la recepción previa; conservar el destino en peso
                    // evita aplicar una segunda conversión por litros/PzaMedida.
                    diferencia.Items.Add(new DiferenciaConciliacionCompraItem
                    {
                        DiferenciaConciliacionCompraItemId = Guid.NewGuid(),
                        ProductoId = linea.ProductoId,
                        Cantidad = linea.Cantidad,
                        MontoEfecto = -((facturas.FirstOrDefault(x => x.OrdenCompraReservaInventarioId == reserva.OrdenCompraReservaInventarioId)?.PrecioUnitario ?? 0) * linea.Cantidad),
                        OrdenCompraReservaInventarioId = reserva.OrdenCompraReservaInventarioId
                    });
                }
                // The order's first conciliation moves to Devuelto, or to EnRevision when the
                // request's Estado is Rechazada. The order mirrors that state.
                var conciliacion = orden.ConciliacionesCompra.First();
                conciliacion.Estado = dto.Estado == EstadoDecisionDiferencia.Rechazada
                    ? EstadoFinancieroCompra.EnRevision
                    : EstadoFinancieroCompra.Devuelto;
                conciliacion.UsuarioId = sesion.usuarioId;
                orden.EstadoFinancieroCompra = conciliacion.Estado;
                context.DiferenciasConciliacionCompra.Add(diferencia);
                await CrearSnapshotAsync(conciliacion, TipoSnapshotConciliacionCompra.Devolucion,
                    dto.IdempotencyKey, sesion.usuarioId);
                AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.Devolucion,
                    null, conciliacion.Estado.ToString(), dto.Motivo,
                    null, null, diferencia.DiferenciaConciliacionCompraId, null);
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                // Set only after the commit, so any exit before it returns without recalculating.
                recalcular = true;
                return diferencia.DiferenciaConciliacionCompraId;
            }, true);

        if (recalcular)
        {
            // Runs outside the transaction with guardar set to false, after the difference and
            // reservation changes are saved.
            await RecalcularInterno(ordenId, sesion, guardar: false);
        }
        return respuesta;
    }
#endif

}
