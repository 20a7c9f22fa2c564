/*
 * Keeps per-tenant stock, lot and serial balances per container in step with inventory movements.
 * Every movement goes through AplicarTransaccion. It numbers the movement and turns its operation
 * type into signs for the origin and destination container. It then updates StockProductos,
 * StockLotes and LotesSeriales and saves the header and details together. The order flows build on
 * it: ReservarInventarioDesdeOrden writes Reservada rows from FIFO suggestions,
 * RegistrarVentaDesdeReservas turns them into sales when a shipment leaves,
 * RegistrarVentaDesdeOrden sells directly for orders in the Pendiente fulfilment state, and
 * ReversarVentaOrden puts sold stock back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Inventario;

public class InventarioService : IInventarioService
{
    /// <summary>
    /// One context serves every query and write here, so any tracked change still pending when
    /// AplicarTransaccion calls SaveChangesAsync is written in that same save.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly IFolioService folios;

    public InventarioService(ApplicationDbContext context, IFolioService folios)
    {
        this.context = context;
        this.folios = folios;
    }

    /// <summary>
    /// Entry point for every stock movement: it validates the header, returns the earlier result
    /// for a repeated IdempotencyKey, and otherwise applies the movement inside the caller's open
    /// transaction or a new one.
    /// </summary>
    public async Task<AplicarTransaccionResult> AplicarTransaccion(TransaccionArticulos transaccion, Guid inquilinoId, string usuarioId)
    {
        if (transaccion == null)
            throw new ArgumentNullException(nameof(transaccion));
        // A header with no details is rejected before any lookup or write, so no folio is assigned
        // to it.
        if (transaccion.DetalleDeTransaccionArticulos == null || transaccion.DetalleDeTransaccionArticulos.Count == 0)
            throw new InvalidOperationException("La transacción no tiene detalles");

        // Container checks run before the idempotency lookup, so a replayed key on a malformed
        // header still throws.
        ValidarContenedoresPorOperacion(transaccion);

        // Idempotencia: si llega con la misma clave, no se duplica la salida/entrada
        if (transaccion.IdempotencyKey.HasValue)
        {
            // The key is matched within the tenant only. A hit returns the stored id and folio
            // with an empty warning list, so a replay neither moves stock again nor repeats the
            // negative-stock warnings of the first run.
            var existente = await context.TransaccionArticulos.AsNoTracking()
                .Where(t => t.InquilinoId == inquilinoId && t.IdempotencyKey == transaccion.IdempotencyKey.Value)
                .Select(t => new { t.TransaccionArticulosId, t.Folio })
                .FirstOrDefaultAsync();
            if (existente != null)
                return new AplicarTransaccionResult { TransaccionArticulosId = existente.TransaccionArticulosId, Folio = existente.Folio, AdvertenciasStock = new List<AdvertenciaStock>() };
        }

        // Si el llamador ya está en una transacción (p. ej. envío ligado a una orden),
        // se reutiliza esa misma transacción ambiental. SqlServerRetryingExecutionStrategy
        // no admite transacciones iniciadas por el usuario sin estrategia, así que solo se
        // envuelve en una transacción propia si no hay otra activa.
        if (context.Database.CurrentTransaction != null)
        {
            // tx is null here, so AplicarTransaccionInterna saves but leaves commit or rollback to
            // whoever opened the ambient transaction.
            return await AplicarTransaccionInterna(transaccion, inquilinoId, usuarioId, null);
        }
        // The lambda receives the transaction opened for this call and commits it itself once the
        // save succeeds.
        return await TransaccionResiliente.EjecutarAsync(context, tx => AplicarTransaccionInterna(transaccion, inquilinoId, usuarioId, tx), false);
    }
    /// <summary>
    /// Stamps tenant, user, folio and date onto the header, applies each detail to stock, then adds
    /// the header and saves everything in a single SaveChangesAsync.
    /// </summary>
    private async Task<AplicarTransaccionResult> AplicarTransaccionInterna(TransaccionArticulos transaccion, Guid inquilinoId, string usuarioId, IDbContextTransaction? tx)
    {
        // Tenant and user come from the arguments and overwrite whatever the caller set on the
        // header.
        transaccion.InquilinoId = inquilinoId;
        transaccion.UsuarioId = usuarioId;
        // The folio is assigned before any detail is applied, so it is already set when a detail
        // later throws.
        transaccion.Folio = await SiguienteFolio(inquilinoId);
        // A caller-supplied Fecha is kept; only an unset one gets the local server time.
        if (transaccion.Fecha == default)
            transaccion.Fecha = DateTime.Now;

        var advertencias = new List<AdvertenciaStock>();

        // Details are applied in list order. Each one mutates tracked StockProducto, StockLote and
        // LoteSerial entities and may append warnings.
        foreach (var detalle in transaccion.DetalleDeTransaccionArticulos)
        {
            await AplicarDetalle(transaccion, detalle, advertencias);
        }

        // The header is added only after its details have adjusted stock. The one save below then
        // writes header, details and all stock changes within the surrounding transaction.
        context.TransaccionArticulos.Add(transaccion);
        await context.SaveChangesAsync();

        // Commits only when this call owns the transaction; with an ambient one the caller
        // commits.
        if (tx != null)
            await tx.CommitAsync();
        return new AplicarTransaccionResult
        {
            TransaccionArticulosId = transaccion.TransaccionArticulosId,
            Folio = transaccion.Folio,
            AdvertenciasStock = advertencias
        };
    }

    /// <summary>
    /// Rebuilds one product's quantity and average cost in one container from its whole
    /// non-cancelled movement history, then overwrites the StockProductos row with the result.
    /// </summary>
    public async Task RecalcularStock(Guid productoId, Guid contenedorId)
    {
        // Reemplaza el SUM(Cantidad) por la suma de SIGNOS:
        await TransaccionResiliente.EjecutarAsync(context, async tx =>
        {
            // Loads every detail of this product whose transaction touches the container as origin
            // or destination, oldest transaction date first.
            var movimientos = await context.DetalleDeTransaccionArticulos.AsNoTracking()
                .Include(d => d.TransaccionArticulos)
                .Where(d => d.ProductoId == productoId && !d.TransaccionArticulos.Cancelada
                    && (d.TransaccionArticulos.ContenedorId == contenedorId
                        || d.TransaccionArticulos.ContenedorDestinoId == contenedorId))
                .OrderBy(d => d.TransaccionArticulos.Fecha)
                .ToListAsync();

            decimal cantidad = 0, costoAcumulado = 0, compraDisponible = 0;

            foreach (var m in movimientos)
            {
                // Uses the same sign table as AplicarDetalle, so a rebuilt balance follows the
                // rules used when the movements were applied. A Traspaso out of this container
                // adds -1, one into it adds +1, and a (0,0) type is skipped.
                var (signoOrigen, signoDestino) = SignosPorOperacion(m.TransaccionArticulos.TipoDeOperacion);
                int signo = 0;
                if (m.TransaccionArticulos.ContenedorId == contenedorId)
                    signo += signoOrigen;
                if (m.TransaccionArticulos.ContenedorDestinoId == contenedorId)
                    signo += signoDestino;
                if (signo == 0)
                    continue;

                var delta = signo * m.Cantidad;

                cantidad += delta;

                // Only positive movements with a cost feed the average, and exits never reduce the
                // cost base. Example: entry 10 at 5, sale 4, entry 6 at 8 gives cantidad 12 and
                // costoAcumulado 50 + 48 = 98 over compraDisponible 16, so the average is 6.125.
                if (delta > 0 && m.CostoUnitario > 0)
                {
                    costoAcumulado += delta * m.CostoUnitario;
                    compraDisponible += delta;
                }
            }

            // With no costed entries the average is 0, which avoids dividing by zero.
            var costoPromedio = compraDisponible > 0 ? (costoAcumulado / compraDisponible) : 0m;

            var existencia = await context.StockProductos
                .FirstOrDefaultAsync(x => x.ProductoId == productoId && x.ContenedorId == contenedorId);

            // With no row and a net of zero, this commits the empty transaction and leaves the
            // table untouched. An existing row is still overwritten below, even when the net is
            // zero.
            if (existencia == null && cantidad == 0)
            {
                await tx.CommitAsync();
                return true; // sin existencia y sin movimientos: nada que crear ni actualizar
            }

            if (existencia == null)
            {
                // No tenant is passed in, so a new row takes the tenant of the product itself.
                var inquilinoId = await context.Productos
                    .Where(p => p.ProductoId == productoId)
                    .Select(p => p.InquilinoId)
                    .FirstOrDefaultAsync();
                existencia = new StockProducto
                {
                    StockProductoId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    ProductoId = productoId,
                    ContenedorId = contenedorId
                };
                context.StockProductos.Add(existencia);
            }

            existencia.Cantidad = cantidad;
            existencia.CostoPromedio = costoPromedio;
            existencia.UltimaActualizacion = DateTime.Now;
            await context.SaveChangesAsync();
            await tx.CommitAsync();
            return true;
        }, true);
    }

    /// <summary>
    /// Public access to the private sign table for callers outside this class.
    /// </summary>
    public static (int signoOrigen, int signoDestino) ObtenerSignos(TipoDeOperacion tipo)
    {
        return SignosPorOperacion(tipo);
    }
    // ---- Estructura física: existencia por contenedor/ubicación ----
    public async Task<List<StockProducto>> ObtenerExistencias(Guid productoId, Guid? almacenId = null)
    {
        // Read-only rows with the container loaded. The optional filter goes through
        // Contenedor.AlmacenId, so an almacenId limits the rows to that warehouse's containers.
        var q = context.StockProductos.AsNoTracking()
            .Include(x => x.Contenedor)
            .Where(x => x.ProductoId == productoId);
        if (almacenId.HasValue)
            q = q.Where(x => x.Contenedor.AlmacenId == almacenId.Value);
        return await q.ToListAsync();
    }

    // ---- Reservas para órdenes ----
    public async Task<List<SugerenciaLoteSerial>> SugerirLotesFIFO(Guid productoId, decimal cantidad, Guid? contenedorId = null)
    {
        // Serials count as one unit each and only while EnStock; the optional container filter
        // uses the serial's current container.
        var series = await context.LotesSeriales.AsNoTracking()
            .Where(x => x.ProductoId == productoId
                && x.Tipo == TipoTracking.Serial
                && x.EstadoSerial == EstadoSerial.Disponible
                && (!contenedorId.HasValue || x.ContenedorActualId == contenedorId.Value))
            .OrderBy(x => x.FechaIngreso)
            .Select(x => new SugerenciaLoteSerial
            {
                LoteSerialId = x.LoteSerialId,
                ContenedorId = x.ContenedorActualId ?? Guid.Empty,
                Tipo = TipoTracking.Serial,
                Codigo = x.Codigo,
                Disponible = 1,
                FechaIngreso = x.FechaIngreso,
                FechaCaducidad = x.FechaCaducidad
            })
            .ToListAsync();

        // Lots come from per-container StockLote rows with positive quantity, so one lot held in
        // two containers yields two candidates.
        var lotes = await context.StockLotes.AsNoTracking()
            .Include(x => x.LoteSerial)
            .Where(x => x.LoteSerial.ProductoId == productoId
                && x.LoteSerial.Tipo == TipoTracking.Lote
                && x.Cantidad > 0
                && (!contenedorId.HasValue || x.ContenedorId == contenedorId.Value))
            .OrderBy(x => x.LoteSerial.FechaIngreso)
            .Select(x => new SugerenciaLoteSerial
            {
                LoteSerialId = x.LoteSerialId,
                ContenedorId = x.ContenedorId,
                Tipo = TipoTracking.Lote,
                Codigo = x.LoteSerial.Codigo,
                Disponible = x.Cantidad,
                FechaIngreso = x.LoteSerial.FechaIngreso,
                FechaCaducidad = x.LoteSerial.FechaCaducidad
            })
            .ToListAsync();

        // Lots and serials are merged and sorted again by FechaIngreso, giving one oldest-first
        // list across both kinds.
        var todos = lotes.Concat(series).OrderBy(x => x.FechaIngreso).ToList();
        var sugeridos = new List<SugerenciaLoteSerial>();
        var pendiente = cantidad;

        // Greedy FIFO: each candidate gives min(Disponible, pendiente) until the request is met.
        // Example: lot A 5 (oldest), serial S, lot B 10 and a request of 7 give A 5, S 1, B 1.
        // When stock is short, the list ends with pendiente still positive. A request of
        // decimal.MaxValue returns every candidate, each with Sugerido equal to Disponible.
        foreach (var item in todos)
        {
            if (pendiente <= 0) break;
            var take = Math.Min(item.Disponible, pendiente);
            item.Sugerido = take;
            sugeridos.Add(item);
            pendiente -= take;
        }

        return sugeridos;
    }
    // ---- Reservas para órdenes ----
    public async Task<ReservaOrdenResult> ReservarInventarioDesdeOrden(Guid ordenId, string usuarioId)
    {
        // Loads the order with client, cart lines and products, so the checks and quantities below
        // need no more order queries.
        var orden = await context.Ordenes
            .Include(x => x.Cliente)
            .Include(x => x.Carrito)
                .ThenInclude(c => c.Articulos)
                    .ThenInclude(a => a.Producto)
            .FirstOrDefaultAsync(x => x.OrdenId == ordenId)
            ?? throw new InvalidOperationException("Orden no encontrada");
        // Only accepted, non-cancelled orders of a client reserve stock; supplier orders throw.
        if (!orden.Aceptada || orden.Cancelada)
            throw new InvalidOperationException("Sólo se puede reservar inventario para una orden vigente");
        if (orden.Cliente?.ClienteProveedor != Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Cliente)
            throw new InvalidOperationException("Las órdenes de proveedores no reservan inventario de venta");

        // Services and lines with a non-positive quantity are dropped. If nothing remains, the
        // order needs no shipment and counts as fully reserved.
        var articulos = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
            .Where(a => a.Producto != null && !a.Producto.Es_Servicio && a.Cantidad > 0)
            .ToList();
        if (articulos.Count == 0)
            return new ReservaOrdenResult { RequiereEnvio = false, Completa = true };

        var idsProductos = articulos.Select(x => x.ProductoId).Distinct().ToList();
        // Loads every active reservation of this tenant for these products, across all orders,
        // because stock held by other orders is not free here. New reservations are appended to
        // this list as they are made, so later lines of the same order see them.
        var reservas = await context.ReservasInventarioOrden
            .Where(x => x.InquilinoId == orden.InquilinoId
                && idsProductos.Contains(x.ProductoId)
                && x.Estado == EstadoReservaInventario.Activa)
            .ToListAsync();
        var nuevas = new List<ReservaInventarioOrden>();
        var faltantes = new List<FaltanteReservaOrdenDTO>();

        foreach (var articulo in articulos)
        {
            // Quantities this very line already holds are subtracted, so a repeated call only tops
            // up the shortfall. Example: a line of 8 with 3 already reserved leaves porReservar 5.
            var yaReservada = reservas
                .Where(x => x.OrdenId == ordenId && x.ArticuloCarritoId == articulo.ArticuloCarritoId)
                .Sum(x => x.Cantidad);
            var porReservar = Math.Max(0, articulo.Cantidad - yaReservada);
            if (porReservar <= 0)
                continue;

            // The line's own container takes precedence over the product default. With neither,
            // every container of the tenant that holds the product is a candidate.
            var contenedorPreferido = articulo.ContenedorId ?? articulo.Producto.ContenedorDefaultId;
            if (articulo.Producto.TrackingMode == TipoTracking.None)
            {
                // Considera las reservas aún no guardadas (otras líneas de esta misma
                // orden) para no reservar dos veces el mismo stock disponible.
                var existencias = await context.StockProductos.AsNoTracking()
                    .Where(x => x.InquilinoId == orden.InquilinoId
                        && x.ProductoId == articulo.ProductoId
                        && x.Cantidad > 0
                        && (!contenedorPreferido.HasValue || x.ContenedorId == contenedorPreferido.Value))
                    .OrderByDescending(x => contenedorPreferido.HasValue && x.ContenedorId == contenedorPreferido.Value)
                    .ThenByDescending(x => x.Cantidad)
                    .ToListAsync();

                // Containers are visited largest quantity first, each giving as much as its free
                // stock allows.
                foreach (var existencia in existencias)
                {
                    if (porReservar <= 0) break;
                    // Free stock is the row quantity minus all active reservations on that
                    // container, floored at 0. Example: 10 on hand, 4 held by another order and a
                    // line needing 8 gives a reservation of 6 and leaves porReservar 2.
                    var reservado = reservas.Where(x => x.ProductoId == articulo.ProductoId && x.ContenedorId == existencia.ContenedorId).Sum(x => x.Cantidad);
                    var disponible = Math.Max(0, existencia.Cantidad - reservado);
                    var reservar = Math.Min(disponible, porReservar);
                    if (reservar <= 0) continue;
                    var reserva = NuevaReserva(orden, articulo, existencia.ContenedorId, null, reservar, usuarioId);
                    nuevas.Add(reserva);
                    reservas.Add(reserva);
                    porReservar -= reservar;
                }
            }
            else
            {
                // decimal.MaxValue makes the helper return every candidate, so this loop, not the
                // helper, decides how much to take from each after subtracting reservations.
                var sugeridos = await SugerirLotesFIFO(articulo.ProductoId, decimal.MaxValue, contenedorPreferido);
                // A line bound to a specific lot or serial only considers that one.
                if (articulo.LoteSerialId.HasValue)
                    sugeridos = sugeridos.Where(x => x.LoteSerialId == articulo.LoteSerialId.Value).ToList();

                foreach (var candidato in sugeridos)
                {
                    if (porReservar <= 0) break;
                    // Reservations are matched on product, container and lot together, so the same
                    // lot in another container is counted separately.
                    var reservado = reservas
                        .Where(x => x.ProductoId == articulo.ProductoId
                            && x.ContenedorId == candidato.ContenedorId
                            && x.LoteSerialId == candidato.LoteSerialId)
                        .Sum(x => x.Cantidad);
                    var disponible = Math.Max(0, candidato.Disponible - reservado);
                    var reservar = Math.Min(disponible, porReservar);
                    if (reservar <= 0) continue;
                    var reserva = NuevaReserva(orden, articulo, candidato.ContenedorId, candidato.LoteSerialId, reservar, usuarioId);
                    nuevas.Add(reserva);
                    reservas.Add(reserva);
                    porReservar -= reservar;
                }
            }

            // Any remainder becomes a shortage entry. CantidadReservada covers both earlier and
            // newly made reservations for the line.
            if (porReservar > 0)
            {
                faltantes.Add(new FaltanteReservaOrdenDTO
                {
                    ArticuloCarritoId = articulo.ArticuloCarritoId,
                    ProductoId = articulo.ProductoId,
                    ProductoNombre = articulo.Producto.Nombre,
                    CantidadSolicitada = articulo.Cantidad,
                    CantidadReservada = articulo.Cantidad - porReservar
                });
            }
        }

        // Reservations are written only after all lines are processed, in one save. If nothing new
        // was reserved, nothing is written.
        if (nuevas.Count > 0)
        {
            context.ReservasInventarioOrden.AddRange(nuevas);
            await context.SaveChangesAsync();
        }

        // RequiereEnvio is true whenever physical lines exist, even when shortages leave the
        // reservation incomplete.
        return new ReservaOrdenResult
        {
            RequiereEnvio = true,
            Completa = faltantes.Count == 0,
            Faltantes = faltantes
        };
    }

    /// <summary>
    /// Marks every still-active reservation of the order Liberada with a release time. Consumed or
    /// already released rows are left as they are, and no save happens when none are found.
    /// </summary>
    public async Task LiberarReservasOrden(Guid ordenId)
    {
        var reservas = await context.ReservasInventarioOrden
            .Where(x => x.OrdenId == ordenId && x.Estado == EstadoReservaInventario.Activa)
            .ToListAsync();
        foreach (var reserva in reservas)
        {
            reserva.Estado = EstadoReservaInventario.Liberada;
            reserva.FechaLiberacion = DateTime.Now;
        }
        if (reservas.Count > 0)
            await context.SaveChangesAsync();
    }

    /// <summary>
    /// Turns an order's reservations into sales for one shipment: it checks current stock, writes
    /// one Venta per container, then marks the shipped quantities Consumida.
    /// </summary>
    public async Task<List<AplicarTransaccionResult>> RegistrarVentaDesdeReservas(
        Guid ordenId,
        Guid envioOrdenId,
        string usuarioId,
        IReadOnlyDictionary<Guid, decimal>? cantidadesPorReserva = null)
    {
        // A shipment that already has non-cancelled sales gets those back unchanged, so a retry of
        // the same shipment does not take stock out twice.
        var existentes = await context.TransaccionArticulos.AsNoTracking()
            .Where(x => x.EnvioOrdenId == envioOrdenId
                && x.TipoDeOperacion == TipoDeOperacion.Venta
                && !x.Cancelada)
            .Select(x => new AplicarTransaccionResult
            {
                TransaccionArticulosId = x.TransaccionArticulosId,
                Folio = x.Folio,
                AdvertenciasStock = new List<AdvertenciaStock>()
            })
            .ToListAsync();
        if (existentes.Count > 0)
            return existentes;

        // Product is included because its Costo becomes the unit cost of each sale line.
        var reservas = await context.ReservasInventarioOrden
            .Include(x => x.Producto)
            .Where(x => x.OrdenId == ordenId && x.Estado == EstadoReservaInventario.Activa)
            .ToListAsync();
        if (reservas.Count == 0)
            throw new InvalidOperationException("La orden no tiene inventario reservado para embarcar");

        // Surtido parcial: cada reserva puede aportar una cantidad distinta.
        // Sin cantidades explícitas se embarca todo lo reservado (comportamiento anterior).
        var reservasSeleccionadas = new List<(ReservaInventarioOrden Reserva, decimal Cantidad)>();
        if (cantidadesPorReserva == null || cantidadesPorReserva.Count == 0)
        {
            reservasSeleccionadas.AddRange(reservas.Select(x => (x, x.Cantidad)));
        }
        else
        {
            // Every key must name an active reservation of this order, and every amount must lie
            // in (0, reserva.Cantidad]. One bad entry throws before any stock moves.
            var indice = reservas.ToDictionary(x => x.ReservaInventarioOrdenId);
            foreach (var item in cantidadesPorReserva)
            {
                if (!indice.TryGetValue(item.Key, out var reserva))
                    throw new InvalidOperationException("Una reserva seleccionada ya no está disponible");
                if (item.Value <= 0 || item.Value > reserva.Cantidad)
                    throw new InvalidOperationException("La cantidad seleccionada excede la reserva disponible");
                reservasSeleccionadas.Add((reserva, item.Value));
            }
        }

        // Revalida existencia al aplicar la salida.
        foreach (var grupo in reservasSeleccionadas.GroupBy(x => new { x.Reserva.ProductoId, x.Reserva.ContenedorId }))
        {
            // Selected quantities are summed per product and container and compared with the
            // single StockProductos row; a missing row counts as 0.
            var existencia = await context.StockProductos.AsNoTracking()
                .Where(x => x.ProductoId == grupo.Key.ProductoId && x.ContenedorId == grupo.Key.ContenedorId)
                .Select(x => (decimal?)x.Cantidad)
                .FirstOrDefaultAsync() ?? 0;
            var requerido = grupo.Sum(x => x.Cantidad);
            if (existencia < requerido)
                throw new InvalidOperationException($"El stock cambió después de reservar. Disponible {existencia}, requerido {requerido}.");
        }

        // Tracked lines are checked again. A serial must be exactly one unit, still EnStock and
        // still in the reserved container; a lot must have enough StockLote quantity in that
        // container.
        foreach (var grupoLote in reservasSeleccionadas.Where(x => x.Reserva.LoteSerialId.HasValue).GroupBy(x => new { LoteSerialId = x.Reserva.LoteSerialId!.Value, x.Reserva.ContenedorId }))
        {
            var lote = await context.LotesSeriales.AsNoTracking()
                .FirstOrDefaultAsync(x => x.LoteSerialId == grupoLote.Key.LoteSerialId);
            if (lote == null)
                throw new InvalidOperationException("El lote o serie reservado ya no existe");
            var cantidadSeleccionada = grupoLote.Sum(x => x.Cantidad);
            if (lote.Tipo == TipoTracking.Serial)
            {
                if (cantidadSeleccionada != 1 || lote.EstadoSerial != EstadoSerial.Disponible
                    || lote.ContenedorActualId != grupoLote.Key.ContenedorId)
                    throw new InvalidOperationException($"La serie {lote.Codigo} ya no está disponible");
            }
            else
            {
                var existenciaLote = await context.StockLotes.AsNoTracking()
                    .Where(x => x.LoteSerialId == grupoLote.Key.LoteSerialId && x.ContenedorId == grupoLote.Key.ContenedorId)
                    .Select(x => (decimal?)x.Cantidad)
                    .FirstOrDefaultAsync() ?? 0;
                if (existenciaLote < cantidadSeleccionada)
                    throw new InvalidOperationException($"El lote {lote.Codigo} ya no tiene existencia suficiente");
            }
        }

        var resultados = new List<AplicarTransaccionResult>();
        // One Venta is written per container, because a transaction has a single origin
        // ContenedorId. Within it, lines are grouped by cart line, product and lot.
        foreach (var grupo in reservasSeleccionadas.GroupBy(x => x.Reserva.ContenedorId))
        {
            var contenedor = await context.Contenedores.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ContenedorId == grupo.Key);
            // The IdempotencyKey comes from shipment and container, so sending the same pair again
            // makes AplicarTransaccion return the stored transaction instead of applying a new
            // one.
            var transaccion = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                TipoDeOperacion = TipoDeOperacion.Venta,
                Fecha = DateTime.Now,
                OrdenId = ordenId,
                EnvioOrdenId = envioOrdenId,
                AlmacenId = contenedor?.AlmacenId,
                ContenedorId = grupo.Key,
                IdempotencyKey = IdempotencyKeyEnvio(envioOrdenId, grupo.Key),
                Comentarios = "Salida automática al embarcar la orden",
                DetalleDeTransaccionArticulos = grupo
                    .GroupBy(x => new { x.Reserva.ArticuloCarritoId, x.Reserva.ProductoId, x.Reserva.LoteSerialId })
                    .Select(x => new DetalleDeTransaccionArticulos
                    {
                        DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                        ProductoId = x.Key.ProductoId,
                        LoteSerialId = x.Key.LoteSerialId,
                        ArticuloId = x.Key.ArticuloCarritoId,
                        Cantidad = x.Sum(r => r.Cantidad),
                        CostoUnitario = x.First().Reserva.Producto?.Costo ?? 0
                    })
                    .ToList()
            };
            // Each detail row gets the header id before the save.
            foreach (var detalle in transaccion.DetalleDeTransaccionArticulos)
                detalle.TransaccionArticulosId = transaccion.TransaccionArticulosId;

            // The tenant is taken from the first selected reservation, since all of them belong to
            // one order. Without an open caller transaction, each container's sale commits on its
            // own.
            resultados.Add(await AplicarTransaccion(transaccion, reservasSeleccionadas.First().Reserva.InquilinoId, usuarioId));
        }

        // Descuenta lo embarcado de cada reserva y libera la parte pendiente de la
        // orden para que vuelva a aparecer disponible (Inventario disponible). Una
        // reserva totalmente embarcada queda consumida; una parcial conserva el
        // remanente reservado.
        foreach (var (reserva, cantidad) in reservasSeleccionadas)
        {
            if (cantidad == reserva.Cantidad)
            {
                reserva.Estado = EstadoReservaInventario.Consumida;
                reserva.FechaLiberacion = DateTime.Now;
            }
            else
            {
                // Example: a reservation of 10 shipped at 4 keeps 6 as Reservada and gains a new
                // Consumida row of 4 that carries the original FechaReserva.
                reserva.Cantidad -= cantidad;
                context.ReservasInventarioOrden.Add(new ReservaInventarioOrden
                {
                    ReservaInventarioOrdenId = Guid.NewGuid(),
                    InquilinoId = reserva.InquilinoId,
                    OrdenId = reserva.OrdenId,
                    ArticuloCarritoId = reserva.ArticuloCarritoId,
                    ProductoId = reserva.ProductoId,
                    ContenedorId = reserva.ContenedorId,
                    LoteSerialId = reserva.LoteSerialId,
                    Cantidad = cantidad,
                    Estado = EstadoReservaInventario.Consumida,
                    FechaReserva = reserva.FechaReserva,
                    FechaLiberacion = DateTime.Now,
                    UsuarioId = usuarioId
                });
            }
        }

        // This save writes the reservation changes; the sales themselves were already saved inside
        // AplicarTransaccion.
        await context.SaveChangesAsync();
        return resultados;
    }

    /// <summary>
    /// Builds an unsaved Reservada row stamped with the order's tenant and the current time; the
    /// caller adds it to the context.
    /// </summary>
    private static ReservaInventarioOrden NuevaReserva(
        Brimezo.Shared.Models.Ordenes.Orden orden,
        ArticuloCarrito articulo,
        Guid contenedorId,
        Guid? loteSerialId,
        decimal cantidad,
        string usuarioId)
        => new()
        {
            ReservaInventarioOrdenId = Guid.NewGuid(),
            InquilinoId = orden.InquilinoId,
            OrdenId = orden.OrdenId,
            ArticuloCarritoId = articulo.ArticuloCarritoId,
            ProductoId = articulo.ProductoId,
            ContenedorId = contenedorId,
            LoteSerialId = loteSerialId,
            Cantidad = cantidad,
            Estado = EstadoReservaInventario.Activa,
            FechaReserva = DateTime.Now,
            UsuarioId = usuarioId
        };

    /// <summary>
    /// Derives a deterministic Guid from the SHA-256 of the two ids in N format, keeping the first
    /// 16 bytes. The same shipment and container always give the same key, and different containers
    /// of one shipment give different keys.
    /// </summary>
    private static Guid IdempotencyKeyEnvio(Guid envioOrdenId, Guid contenedorId)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{envioOrdenId:N}:{contenedorId:N}"));
        var bytes = new byte[16];
        Array.Copy(hash, bytes, bytes.Length);
        return new Guid(bytes);
    }

    /// <summary>
    /// Sells an accepted client order straight from stock when its fulfilment state is Pendiente;
    /// returns null when there is nothing to sell.
    /// </summary>
    public async Task<AplicarTransaccionResult?> RegistrarVentaDesdeOrden(Guid ordenId, string usuarioId)
    {
        // Any non-cancelled Venta for the order, whether from this path or from a shipment, makes
        // a second call return null.
        var yaRegistrada = await context.TransaccionArticulos
            .AnyAsync(t => t.OrdenId == ordenId
                && t.TipoDeOperacion == TipoDeOperacion.Venta
                && !t.Cancelada);
        if (yaRegistrada)
            return null;

        var orden = await context.Ordenes
            .Include(x => x.Cliente)
            .Include(x => x.Carrito)
                .ThenInclude(c => c.Articulos)
                    .ThenInclude(a => a.Producto)
            .FirstOrDefaultAsync(x => x.OrdenId == ordenId)
            ?? throw new InvalidOperationException("Orden no encontrada");

        // Cancelled or unaccepted orders return null quietly, while supplier orders and orders in
        // another fulfilment state throw.
        if (orden.Cancelada || !orden.Aceptada)
            return null;
        if (orden.Cliente?.ClienteProveedor != Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Cliente)
            throw new InvalidOperationException("Las órdenes de proveedores se procesan mediante recepciones");
        if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.NoIniciada)
            throw new InvalidOperationException("La orden usa el workflow de almacén; el inventario se descuenta al embarcar.");

        // Only physical lines are sold; services are skipped, and an order of only services
        // returns null.
        var articulos = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
            .Where(a => a.Producto != null && !a.Producto.Es_Servicio)
            .ToList();
        if (articulos.Count == 0)
            return null;

        // Agrupa por contenedor (mismo criterio que buscar disponibilidad)
        var grupos = new Dictionary<Guid, List<DetalleDeTransaccionArticulos>>();
        var advertencias = new List<AdvertenciaStock>();

        foreach (var articulo in articulos)
        {
            // Container fallback order: the cart line, then the product default, then the tenant's
            // first stock-counting container. With none of these, the line throws.
            var contenedorId = articulo.ContenedorId ?? articulo.Producto.ContenedorDefaultId ?? await ContenedorPredeterminadoAsync(orden.InquilinoId);
            if (!contenedorId.HasValue)
                throw new InvalidOperationException($"Producto {articulo.Producto.Nombre}: sin contenedor asignado y sin contenedor por defecto en el almacén");

            Guid? loteSerialId = articulo.LoteSerialId;
            // For a tracked product without a chosen lot, the whole line quantity is booked
            // against the first FIFO suggestion. With no suggestion the lot stays null, and only
            // StockProductos moves.
            if (!loteSerialId.HasValue && articulo.Producto.TrackingMode != TipoTracking.None)
            {
                var sugeridos = await SugerirLotesFIFO(articulo.ProductoId, articulo.Cantidad, contenedorId.Value);
                loteSerialId = sugeridos.FirstOrDefault()?.LoteSerialId;
            }

            // Lines are grouped by container, because each Venta has a single origin container.
            if (!grupos.TryGetValue(contenedorId.Value, out var lista))
            {
                lista = new List<DetalleDeTransaccionArticulos>();
                grupos[contenedorId.Value] = lista;
            }

            lista.Add(new DetalleDeTransaccionArticulos
            {
                DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                ProductoId = articulo.ProductoId,
                LoteSerialId = loteSerialId,
                Cantidad = articulo.Cantidad,
                CostoUnitario = articulo.Producto.Costo,
                ArticuloId = articulo.ArticuloCarritoId
            });
        }

        // Warnings from every container's Venta are merged, but the id and folio returned are
        // those of the last one applied.
        AplicarTransaccionResult? ultimo = null;
        foreach (var (contenedorId, listaDetalles) in grupos)
        {
            var contenedor = await context.Contenedores.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ContenedorId == contenedorId);

            // No IdempotencyKey is set, so repeat protection comes from the Venta check at the
            // start.
            var transaccion = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                TipoDeOperacion = TipoDeOperacion.Venta,
                Fecha = DateTime.Now,
                OrdenId = orden.OrdenId,
                AlmacenId = contenedor?.AlmacenId,
                ContenedorId = contenedorId,
                Comentarios = $"Venta automática desde orden {orden.FolioOrden}",
                DetalleDeTransaccionArticulos = listaDetalles
            };
            foreach (var detalle in transaccion.DetalleDeTransaccionArticulos)
                detalle.TransaccionArticulosId = transaccion.TransaccionArticulosId;

            var resultado = await AplicarTransaccion(transaccion, orden.InquilinoId, usuarioId);
            advertencias.AddRange(resultado.AdvertenciasStock);
            ultimo = resultado;
        }

        return ultimo == null ? null : new AplicarTransaccionResult
        {
            TransaccionArticulosId = ultimo.TransaccionArticulosId,
            Folio = ultimo.Folio,
            AdvertenciasStock = advertencias
        };
    }

    /// <summary>
    /// Undoes an order's sales by marking each Venta cancelled and booking a TransparoDeBodega with
    /// the same lines into the same container. Reservations are not touched here.
    /// </summary>
    public async Task<AplicarTransaccionResult?> ReversarVentaOrden(Guid ordenId, string usuarioId)
    {
        var ventas = await context.TransaccionArticulos
            .Include(t => t.DetalleDeTransaccionArticulos)
            .Where(t => t.OrdenId == ordenId
                && t.TipoDeOperacion == TipoDeOperacion.Venta
                && !t.Cancelada)
            .ToListAsync();

        if (ventas.Count == 0)
            return null;

        // The tenant is taken from the first sale, since all of them belong to one order.
        var inquilinoId = ventas.First().InquilinoId;
        AplicarTransaccionResult? ultimo = null;

        foreach (var venta in ventas)
        {
            // Each cancellation is saved before its reversal is applied, so a failure on a later
            // sale leaves the earlier ones cancelled and reversed.
            venta.Cancelada = true;
            await context.SaveChangesAsync();

            // TransparoDeBodega has signs (+1, 0), so it adds the quantities back into
            // ContenedorId and into StockLote for lots, and returns serials to EnStock. The reused
            // CostoUnitario enters the average cost as a costed entry.
            var reversa = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                TipoDeOperacion = TipoDeOperacion.TransparoDeBodega,
                Fecha = DateTime.Now,
                OrdenId = ordenId,
                AlmacenId = venta.AlmacenId,
                ContenedorId = venta.ContenedorId,
                Comentarios = $"Reversa de venta (folio {venta.Folio}) por cancelación de orden",
                DetalleDeTransaccionArticulos = venta.DetalleDeTransaccionArticulos.Select(d => new DetalleDeTransaccionArticulos
                {
                    DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                    ProductoId = d.ProductoId,
                    LoteSerialId = d.LoteSerialId,
                    Cantidad = d.Cantidad,
                    CostoUnitario = d.CostoUnitario,
                    ArticuloId = d.ArticuloId
                }).ToList()
            };

            ultimo = await AplicarTransaccion(reversa, inquilinoId, usuarioId);
        }

        // Null when the order had no active sale; otherwise the result of the last reversal.
        return ultimo;
    }

    /// <summary>
    /// Picks the first container, by warehouse name then container Numero, among the tenant's
    /// warehouses with IncluirEnExistencias; null when there are none.
    /// </summary>
    private async Task<Guid?> ContenedorPredeterminadoAsync(Guid inquilinoId)
    {
        return await context.Contenedores.AsNoTracking()
            .Include(c => c.Almacen)
            .Where(c => c.Almacen.InquilinoId == inquilinoId && c.Almacen.IncluirEnExistencias)
            .OrderBy(c => c.Almacen.Nombre)
            .ThenBy(c => c.Numero)
            .Select(c => (Guid?)c.ContenedorId)
            .FirstOrDefaultAsync();
    }
    /// <summary>
    /// Checks the containers each operation type needs. Types not listed pass without checks and
    /// get (0,0) signs, so they move no stock.
    /// </summary>
    private static void ValidarContenedoresPorOperacion(TransaccionArticulos t)
    {
        switch (t.TipoDeOperacion)
        {
            case TipoDeOperacion.Traspaso:
                if (t.ContenedorId == null || t.ContenedorDestinoId == null)
                    throw new InvalidOperationException("Traspaso requiere contenedor origen y destino");
                // Same origin and destination are rejected; otherwise the -1 and +1 adjustments
                // would cancel out on one row.
                if (t.ContenedorId == t.ContenedorDestinoId)
                    throw new InvalidOperationException("El contenedor origen y destino deben ser distintos");
                break;
            case TipoDeOperacion.EntradaDeBodega:
            case TipoDeOperacion.RecepcionPorFactura:
            case TipoDeOperacion.TransparoDeBodega:
            case TipoDeOperacion.AjusteSobrante:
            case TipoDeOperacion.DevolucionCliente:
                if (t.ContenedorId == null)
                    throw new InvalidOperationException("Operación de entrada requiere contenedor destino (ContenedorId)");
                break;
            case TipoDeOperacion.Venta:
            case TipoDeOperacion.Consignacion:
            case TipoDeOperacion.DevolucionProveedor:
            case TipoDeOperacion.AjusteMerma:
            case TipoDeOperacion.AjusteFaltante:
            case TipoDeOperacion.Muestra:
                if (t.ContenedorId == null)
                    throw new InvalidOperationException("Operación de salida requiere contenedor origen (ContenedorId)");
                break;
        }
    }

    /// <summary>
    /// Asks the folio service for the next number for this tenant and entity name. It passes a
    /// fallback that reads the tenant's highest stored folio, or 0 when the tenant has none.
    /// </summary>
    private Task<int> SiguienteFolio(Guid inquilinoId)
    {
        return folios.SiguienteAsync(inquilinoId, nameof(TransaccionArticulos), async () =>
        {
            var max = await context.TransaccionArticulos
                .Where(x => x.InquilinoId == inquilinoId)
                .MaxAsync(x => (int?)x.Folio);
            return max ?? 0;
        });
    }

    /// <summary>
    /// Applies one detail as sign times quantity to the origin container and, for Traspaso, also to
    /// the destination.
    /// </summary>
    private async Task AplicarDetalle(TransaccionArticulos t, DetalleDeTransaccionArticulos detalle, List<AdvertenciaStock> advertencias)
    {
        // Quantities are always positive; direction comes only from the operation's signs.
        if (detalle.Cantidad <= 0)
            throw new InvalidOperationException("Cada cantidad debe ser mayor a cero");

        // A detail without its own date inherits the header date.
        detalle.Fecha ??= t.Fecha;

        var (signoOrigen, signoDestino) = SignosPorOperacion(t.TipoDeOperacion);

        // Ajusta el contenedor de la transacción (ContenedorId): sale en salidas y traspasos, entra en entradas
        if (signoOrigen != 0)
        {
            if (t.ContenedorId != null)
            {
                await AjustarStock(detalle.ProductoId, t.ContenedorId.Value, signoOrigen * detalle.Cantidad, detalle.CostoUnitario, t.InquilinoId, advertencias);

                // For Traspaso the lot or serial moves only on the destination side below, so a
                // serial ends up EnStock in the destination container.
                if (detalle.LoteSerialId != null && t.TipoDeOperacion != TipoDeOperacion.Traspaso)
                    await AjustarLote(detalle.LoteSerialId.Value, t.ContenedorId.Value, signoOrigen * detalle.Cantidad);
            }
        }

        // Ajusta contenedor DESTINO (donde entra)
        if (signoDestino != 0)
        {
            // Only Traspaso has a destination sign; a destination container set on any other type
            // is ignored.
            if (t.ContenedorDestinoId != null)
            {
                await AjustarStock(detalle.ProductoId, t.ContenedorDestinoId.Value, signoDestino * detalle.Cantidad, detalle.CostoUnitario, t.InquilinoId, advertencias);

                if (detalle.LoteSerialId != null)
                    await AjustarLote(detalle.LoteSerialId.Value, t.ContenedorDestinoId.Value, signoDestino * detalle.Cantidad);
            }
        }
    }

    /// <summary>
    /// The single source of each operation type's direction, used both when applying movements and
    /// when rebuilding balances. Unlisted types return (0,0).
    /// </summary>
    private static (int signoOrigen, int signoDestino) SignosPorOperacion(TipoDeOperacion tipo)
    {
        switch (tipo)
        {
            // Entradas suman en el contenedor de la transacción (ContenedorId)
            case TipoDeOperacion.EntradaDeBodega: return (+1, 0);
            case TipoDeOperacion.RecepcionPorFactura: return (+1, 0);
            case TipoDeOperacion.DevolucionCliente: return (+1, 0);
            case TipoDeOperacion.AjusteSobrante: return (+1, 0);
            case TipoDeOperacion.TransparoDeBodega: return (+1, 0);

            // Salidas restan en origen
            case TipoDeOperacion.Venta: return (-1, 0);
            case TipoDeOperacion.Consignacion: return (-1, 0);
            case TipoDeOperacion.DevolucionProveedor: return (-1, 0);
            case TipoDeOperacion.AjusteMerma: return (-1, 0);
            case TipoDeOperacion.AjusteFaltante: return (-1, 0);
            case TipoDeOperacion.Muestra: return (-1, 0);

            // Movimiento: origen menos, destino más
            case TipoDeOperacion.Traspaso: return (-1, +1);

            default: return (0, 0);
        }
    }

    /// <summary>
    /// Adds delta to the product's row in the container, first creating the row with zero quantity
    /// and cost when it is absent.
    /// </summary>
    private async Task AjustarStock(Guid productoId, Guid contenedorId, decimal delta, decimal costoUnitario, Guid inquilinoId, List<AdvertenciaStock> advertencias)
    {
        var stock = await context.StockProductos
            .FirstOrDefaultAsync(x => x.ProductoId == productoId && x.ContenedorId == contenedorId);

        if (stock == null)
        {
            stock = new StockProducto
            {
                StockProductoId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                ProductoId = productoId,
                ContenedorId = contenedorId,
                Cantidad = 0,
                CostoPromedio = 0,
                UltimaActualizacion = DateTime.Now
            };
            context.StockProductos.Add(stock);
        }

        // Promedio ponderado por valor solo en entradas con costo > 0
        if (delta > 0 && costoUnitario > 0)
        {

            // Example: 10 on hand at 5 plus an entry of 10 at 8 gives (50 + 80) / 20 = 6.5. Exits
            // leave the average unchanged.
            var costoTotalActual = stock.Cantidad * stock.CostoPromedio;
            var nuevaCantidad = stock.Cantidad + delta;
            // When the new quantity is not positive because stock was negative, the entry cost
            // replaces the average. Example: -5 at 4 plus 3 at 6 gives -2 at 6.
            stock.CostoPromedio = nuevaCantidad > 0
                ? (costoTotalActual + (delta * costoUnitario)) / nuevaCantidad
                : costoUnitario;
        }

        stock.Cantidad += delta;
        stock.UltimaActualizacion = DateTime.Now;

        // Negative stock is allowed and only reported as a warning, so no movement is blocked
        // here.
        if (stock.Cantidad < 0)
        {
            advertencias.Add(new AdvertenciaStock
            {
                ProductoId = productoId,
                ContenedorId = contenedorId,
                CantidadResultante = stock.Cantidad,
                Mensaje = $"Stock negativo después del movimiento (resultante: {stock.Cantidad})"
            });
        }
    }

    /// <summary>
    /// Finds the lot or serial by id and throws when it does not exist.
    /// </summary>
    private async Task AjustarLote(Guid loteSerialId, Guid contenedorId, decimal delta)
    {
        var loteSerial = await context.LotesSeriales.FirstOrDefaultAsync(x => x.LoteSerialId == loteSerialId)
            ?? throw new InvalidOperationException("Lote/serial no encontrado");

        // Serials carry no quantity: a negative delta marks them Vendido, a positive one EnStock,
        // and either way records the container.
        if (loteSerial.Tipo == TipoTracking.Serial)
        {
            loteSerial.ContenedorActualId = contenedorId;
            loteSerial.EstadoSerial = delta < 0 ? EstadoSerial.Vendido : EstadoSerial.Disponible;
            return;
        }

        // Lots keep one StockLote row per container, created at 0 when missing. Its quantity can
        // go negative without a warning.
        var loteStock = await context.StockLotes
            .FirstOrDefaultAsync(x => x.LoteSerialId == loteSerialId && x.ContenedorId == contenedorId);

        if (loteStock == null)
        {
            loteStock = new StockLote
            {
                StockLoteId = Guid.NewGuid(),
                LoteSerialId = loteSerialId,
                ContenedorId = contenedorId,
                Cantidad = 0
            };
            context.StockLotes.Add(loteStock);
        }

        loteStock.Cantidad += delta;
    }
    // ---- Remisiones de ventas pendientes de aplicar ----

    public async Task<List<FaltanteAlmacenDTO>> ObtenerFaltantesAlmacen(Guid inquilinoId)
    {
        // Solo se muestra la diferencia entre inventario y el pedido: los productos
        // con existencia suficiente no participan. Se considera TODO el inventario
        // (sin filtrar por almacén).
        // Existencia total por producto
        var pedidosPorProducto = await context.StockProductos.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId)
            .GroupBy(x => x.ProductoId)
            .Select(g => new { ProductoId = g.Key, Total = g.Sum(x => x.Cantidad) })
            .ToDictionaryAsync(x => x.ProductoId, x => x.Total);

        // Cantidad total pedida por producto: líneas de carrito de órdenes vigentes
        var ordenesPendientes = await context.Ordenes.AsNoTracking()
            .Include(o => o.Carrito)
                .ThenInclude(c => c.Articulos)
                    .ThenInclude(a => a.Producto)
            .Where(o => o.InquilinoId == inquilinoId
                && o.Aceptada
                && !o.Cancelada)
            .ToListAsync();

        // Sums the ordered quantity per product over all accepted, non-cancelled orders, whether
        // or not they were already sold or shipped; services are skipped. The name from the first
        // line seen is kept.
        var pedidosOrden = new Dictionary<Guid, (string Nombre, decimal Cantidad)>();
        foreach (var orden in ordenesPendientes)
        {
            var articulos = orden.Carrito?.Articulos ?? new List<ArticuloCarrito>();
            foreach (var a in articulos)
            {
                if (a.Producto == null || a.Producto.Es_Servicio)
                    continue;

                if (pedidosOrden.TryGetValue(a.ProductoId, out var acumulado))
                    pedidosOrden[a.ProductoId] = (acumulado.Nombre, acumulado.Cantidad + a.Cantidad);
                else
                    pedidosOrden[a.ProductoId] = (a.Producto.Nombre, a.Cantidad);
            }
        }

        var faltantes = new List<FaltanteAlmacenDTO>();
        foreach (var (productoId, pedido) in pedidosOrden)
        {
            // A product with no stock row counts as 0. Example: 8 on hand against 5 + 6 ordered is
            // listed with StockActual 8 and TotalPedido 11; with 12 on hand it would not be
            // listed.
            var stockActual = pedidosPorProducto.TryGetValue(productoId, out var total) ? total : 0;
            if (stockActual < pedido.Cantidad)
            {
                faltantes.Add(new FaltanteAlmacenDTO
                {
                    ProductoId = productoId,
                    Nombre = pedido.Nombre,
                    StockActual = stockActual,
                    TotalPedido = pedido.Cantidad
                });
            }
        }

        return faltantes.OrderBy(f => f.Faltante).ToList();
    }
    /// <summary>
    /// Lists client orders that are accepted, not cancelled, in the Pendiente fulfilment state and
    /// without any non-cancelled Venta, which are exactly the ones RegistrarVentaDesdeOrden will
    /// sell.
    /// </summary>
    public async Task<List<OrdenPendienteDTO>> ObtenerOrdenesPendientesDeAplicar(Guid inquilinoId)
    {
        // Ids of already-sold orders are loaded first and then passed as a list into the order
        // query.
        var yaAplicadas = await context.TransaccionArticulos.AsNoTracking()
            .Where(t => t.InquilinoId == inquilinoId
                && t.TipoDeOperacion == TipoDeOperacion.Venta
                && !t.Cancelada
                && t.OrdenId != null)
            .Select(t => t.OrdenId!.Value)
            .Distinct()
            .ToListAsync();

        var ordenes = await context.Ordenes.AsNoTracking()
            .Include(o => o.Carrito)
                .ThenInclude(c => c.Articulos)
            .Include(o => o.Cliente)
            .Where(o => o.InquilinoId == inquilinoId
                && o.Aceptada
                && !o.Cancelada
                && o.Cliente.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Cliente
                && o.EstadoCumplimiento == EstadoCumplimientoOrden.NoIniciada
                && !yaAplicadas.Contains(o.OrdenId))
            .ToListAsync();

        // TotalArticulos counts cart lines, services included, not units.
        return ordenes.Select(o => new OrdenPendienteDTO
        {
            OrdenId = o.OrdenId,
            FolioOrden = o.FolioOrden,
            FechaOrden = o.FechaOrden,
            Cliente = o.Cliente?.Nombre ?? "",
            TotalArticulos = o.Carrito?.Articulos?.Count ?? 0
        }).ToList();
    }

    /// <summary>
    /// Sells each pending order in turn through RegistrarVentaDesdeOrden. Each order commits on its
    /// own, so an exception stops the loop with earlier orders already applied.
    /// </summary>
    public async Task<AplicarOrdenesPendientesResult> AplicarOrdenesPendientes(Guid inquilinoId, string usuarioId)
    {
        var pendientes = await ObtenerOrdenesPendientesDeAplicar(inquilinoId);

        var totalAdvertencias = 0;
        foreach (var ordenDto in pendientes)
        {
            // Reutiliza el mismo proceso de venta aplicado en bloque: descuenta la
            // existencia por contenedor y deja el historial de movimientos.
            var resultado = await RegistrarVentaDesdeOrden(ordenDto.OrdenId, usuarioId);
            if (resultado?.AdvertenciasStock != null)
                totalAdvertencias += resultado.AdvertenciasStock.Count;
        }

        // OrdenesAplicadas is the number of orders that were pending at the start, and
        // TotalAdvertencias sums the warnings of every sale.
        return new AplicarOrdenesPendientesResult
        {
            OrdenesAplicadas = pendientes.Count,
            TotalAdvertencias = totalAdvertencias
        };
    }
}
