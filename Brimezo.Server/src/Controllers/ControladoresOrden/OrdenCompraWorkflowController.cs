/*
 * Moves supplier purchase orders through a purchasing state machine and reports on them, with
 * every query filtered by the caller's tenant. Each endpoint first gets the tenant and user from
 * ObtenerSesion. It then loads the order for that tenant, checks that its client is a supplier,
 * and has FlujoCompraOrden.ValidarTransicion approve the move before writing a new EstadoCompra.
 * Each state change is paired with an EventoCompraOrden queued by AgregarEvento and saved in the
 * same SaveChangesAsync, so the history read by Eventos keeps pace with the order. Pipeline
 * gathers receipts, returns, reconciliations, supplier invoices and payables in batches and
 * combines them in memory into one summary row per order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Every route sits under one order id, except Pipeline, whose route starts with a slash and so
    /// replaces this prefix. All actions require the admin role under the Bearer scheme.
    /// </summary>
    [ApiController]
    [Route("api/Orden/{ordenId:guid}/compra-workflow")]
    [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
    public class OrdenCompraWorkflowController : ControllerBase
    {
        /// <summary>
        /// Shared by every action. Entities loaded with tracking through it are what
        /// SaveChangesAsync writes, together with events queued by AgregarEvento.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        /// <summary>
        /// Supplies the next order folio for a tenant. Aceptar treats a null result as missing
        /// folio configuration and stops before changing the order.
        /// </summary>
        private readonly Services.Folios.IFolioService folios;

        public OrdenCompraWorkflowController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            Services.Folios.IFolioService folios)
        {
            this.context = context;
            this.userManager = userManager;
            this.folios = folios;
        }

        /// <summary>
        /// Issues the purchase order, at most once per order, only for uncancelled supplier orders,
        /// and only when a folio can be drawn. The work runs in a serializable transaction through
        /// TransaccionResiliente. The callback commits only after SaveChangesAsync succeeds, so any
        /// early return leaves the transaction uncommitted.
        /// </summary>
        [HttpPost("aceptar")]
        public async Task<ActionResult<OrdenCompraResultadoDTO>> Aceptar(Guid ordenId)
        {
            var sesion = await ObtenerSesion();
            if (sesion.Error is not null) return BadRequest(sesion.Error);

            return await TransaccionResiliente.EjecutarAsync<ActionResult<OrdenCompraResultadoDTO>>(context, IsolationLevel.Serializable, async tx =>
            {
                var orden = await context.Ordenes
                    .Include(x => x.Cliente)
                    .Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.Producto)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.InquilinoId);
                if (orden is null) return NotFound();
                // A null Cliente fails this comparison, so an order without a loaded client is
                // rejected as not belonging to a supplier.
                if (orden.Cliente?.ClienteProveedor != ClienteProveedor.Proveedor)
                {
                    return BadRequest("El workflow de compras sólo acepta órdenes de proveedores.");
                }
                if (orden.Cancelada) return BadRequest("La cotización está cancelada.");
                // Stops an already issued order from drawing a second folio.
                if (orden.Aceptada) return BadRequest("La orden de compra ya fue emitida.");
                var folio = await folios.SiguienteDesdeConceptoAsync(sesion.InquilinoId, TipoDeConcepto.FolioOrdenes);
                if (folio is null) return BadRequest("No está configurado el folio de órdenes (Conceptos).");

                // True when at least one cart line has a product that is not a service, that is,
                // goods that must be received. Lines without a loaded product are skipped, and a
                // null cart or article list gives false.
                var requiereRecepcion = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
                    .Any(x => x.Producto is not null && !x.Producto.Es_Servicio);
                var estadoAnterior = orden.EstadoCompra;
                // Orders with goods enter Aceptada and wait for receipt. Orders with only
                // services, or with no lines at all, go straight to NoAplica.
                var nuevoEstado = requiereRecepcion ? EstadoCompraOrden.Emitida : EstadoCompraOrden.NoRequiereRecepcion;
                // Runs before any field is assigned, so a rejected transition leaves the tracked
                // order unchanged.
                FlujoCompraOrden.ValidarTransicion(estadoAnterior, nuevoEstado);
                orden.FolioOrden = folio.Value;
                orden.Aceptada = true;
                orden.FechaOrden = DateTime.Now;
                orden.FechaAutorizacion = DateTime.Now;
                // An existing promised date is kept. Only a missing one is derived from the new
                // FechaOrden and DiasHabilesdeEntrega through FlujoOrden.CalcularFechaPrometida.
                orden.FechaEntrega ??= FlujoOrden.CalcularFechaPrometida(orden.FechaOrden.Value, orden.DiasHabilesdeEntrega);
                orden.EstadoCompra = nuevoEstado;
                // Follows the same split: orders with goods stay PorFacturar, while service-only
                // orders are marked FacturaConciliada immediately.
                orden.EstadoFinancieroCompra = requiereRecepcion ? EstadoFinancieroCompra.PendienteFactura : EstadoFinancieroCompra.ListaParaPagar;
                AgregarEvento(orden, sesion.UsuarioId, TipoEventoCompraOrden.OrdenEmitida, estadoAnterior, nuevoEstado,
                    requiereRecepcion ? "Orden de compra emitida al proveedor." : "Orden de compra emitida; no requiere recepción de inventario.");
                // The queued event is saved by this same call, and then the transaction is
                // committed explicitly.
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return Resultado(orden);
            });
        }

        /// <summary>
        /// Brings an order that was already issued outside this workflow into it, taking its state
        /// from the stock receipts recorded against it. Calling it again changes nothing: once
        /// EstadoCompra is no longer Pendiente, the order is returned as it is and no event is
        /// added.
        /// </summary>
        [HttpPost("incorporar")]
        public async Task<ActionResult<OrdenCompraResultadoDTO>> Incorporar(Guid ordenId)
        {
            var sesion = await ObtenerSesion();
            if (sesion.Error is not null) return BadRequest(sesion.Error);
            return await TransaccionResiliente.EjecutarAsync<ActionResult<OrdenCompraResultadoDTO>>(context, IsolationLevel.Serializable, async tx =>
            {
                var orden = await context.Ordenes
                    .Include(x => x.Cliente)
                    .Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.Producto)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.InquilinoId);
                if (orden is null) return NotFound();
                if (orden.Cliente?.ClienteProveedor != ClienteProveedor.Proveedor)
                    return BadRequest("Esta orden no pertenece al flujo de compras.");
                if (!orden.Aceptada || orden.Cancelada)
                    return BadRequest("La orden de compra no está vigente.");
                if (orden.EstadoCompra != EstadoCompraOrden.NoIniciada) return Resultado(orden);
                // Example: the cart needs 5 of product A. Receipts of 5 of A make the order
                // RecepcionConciliada, while receipts of only 3 make it RecepcionParcial.
                var nuevoEstado = await CalcularEstadoRecepcion(orden);
                // Pendiente here means goods were ordered but nothing has been received yet, so
                // the order is treated as already sent and moved to EnTransito.
                if (nuevoEstado == EstadoCompraOrden.NoIniciada)
                {
                    var requiereRecepcion = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
                        .Any(x => x.Producto is not null && !x.Producto.Es_Servicio);
                    nuevoEstado = requiereRecepcion ? EstadoCompraOrden.EnTransito : EstadoCompraOrden.NoRequiereRecepcion;
                }
                FlujoCompraOrden.ValidarTransicion(orden.EstadoCompra, nuevoEstado);
                var estadoHistorico = orden.EstadoCompra;
                orden.EstadoCompra = nuevoEstado;
                // Only a fully reconciled receipt or NoAplica is marked FacturaConciliada. Every
                // other resulting state stays PorFacturar.
                orden.EstadoFinancieroCompra = nuevoEstado == EstadoCompraOrden.Recibida
                    || nuevoEstado == EstadoCompraOrden.NoRequiereRecepcion
                        ? EstadoFinancieroCompra.ListaParaPagar
                        : EstadoFinancieroCompra.PendienteFactura;
                // The ??= keeps any completion date the order already has.
                if (nuevoEstado == EstadoCompraOrden.Recibida)
                    orden.FechaRecepcionCompleta ??= DateTime.Now;
                // estadoHistorico was captured before the overwrite, so the event records the
                // state the order had when it was incorporated.
                AgregarEvento(orden, sesion.UsuarioId, TipoEventoCompraOrden.OrdenHistoricaIncorporada, estadoHistorico,
                    nuevoEstado, "Orden histórica incorporada al workflow de compras.");
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return Resultado(orden);
            });
        }

        /// <summary>
        /// Compares, product by product, the quantities ordered with those received through
        /// uncancelled Entrada transactions linked to the order. Example: lines A×2, A×3 and B×1
        /// give requeridas {A:5, B:1}. Receipts {A:6, B:1} give RecepcionConciliada, because
        /// receiving more than ordered still counts as complete. Receipts {A:5} give
        /// RecepcionParcial, because B has no entry. No receipts give Pendiente, and an order
        /// without goods returns NoAplica before the query runs.
        /// </summary>
        private async Task<EstadoCompraOrden> CalcularEstadoRecepcion(Orden orden)
        {
            var requeridas = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
                .Where(x => x.Producto is not null && !x.Producto.Es_Servicio)
                .GroupBy(x => x.ProductoId)
                .ToDictionary(x => x.Key, x => x.Sum(a => (decimal)a.Cantidad));
            if (requeridas.Count == 0) return EstadoCompraOrden.NoRequiereRecepcion;
            // Read without tracking, so these rows never join the pending save. Devolucion
            // transactions are not subtracted here, unlike in Pipeline.
            var recibidas = await context.TransaccionArticulos.AsNoTracking()
                .Where(x => x.OrdenId == orden.OrdenId && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura && !x.Cancelada)
                .SelectMany(x => x.DetalleDeTransaccionArticulos)
                .GroupBy(x => x.ProductoId)
                .Select(x => new { ProductoId = x.Key, Cantidad = x.Sum(d => d.Cantidad) })
                .ToDictionaryAsync(x => x.ProductoId, x => x.Cantidad);
            if (recibidas.Count == 0) return EstadoCompraOrden.NoIniciada;
            return requeridas.All(x => recibidas.TryGetValue(x.Key, out var qty) && qty >= x.Value)
                ? EstadoCompraOrden.Recibida
                : EstadoCompraOrden.ParcialmenteRecibida;
        }

        /// <summary>
        /// The only caller that passes true, so only supplier confirmation sets
        /// FechaConfirmacionProveedor.
        /// </summary>
        [HttpPost("confirmar-proveedor")]
        public Task<ActionResult> ConfirmarProveedor(Guid ordenId) => CambiarEstado(ordenId,
            EstadoCompraOrden.ConfirmadaProveedor, TipoEventoCompraOrden.ConfirmadaProveedor,
            "El proveedor confirmó la orden de compra.", true);

        [HttpPost("marcar-transito")]
        public Task<ActionResult> MarcarEnTransito(Guid ordenId) => CambiarEstado(ordenId,
            EstadoCompraOrden.EnTransito, TipoEventoCompraOrden.MarcadaEnTransito, "Pedido marcado en tránsito.");

        /// <summary>
        /// The trimmed description becomes the event comment. A null, empty or whitespace
        /// description is rejected before any database access.
        /// </summary>
        [HttpPost("incidencia")]
        public async Task<ActionResult> Incidencia(Guid ordenId, IncidenciaCompraOrdenDTO dto)
        {
            if (dto is null || string.IsNullOrWhiteSpace(dto.Descripcion))
                return BadRequest("La descripción de la incidencia es requerida.");
            return await CambiarEstado(ordenId, EstadoCompraOrden.Incidencia,
                TipoEventoCompraOrden.Incidencia, dto.Descripcion.Trim());
        }

        /// <summary>
        /// Shared path for the simple transitions: the same tenant, supplier and validity checks as
        /// Incorporar, then one validated state change and one event. It runs without an explicit
        /// transaction and saves once.
        /// </summary>
        private async Task<ActionResult> CambiarEstado(
            Guid ordenId,
            EstadoCompraOrden estadoNuevo,
            TipoEventoCompraOrden tipoEvento,
            string comentario,
            bool fechaConfirmacion = false)
        {
            var sesion = await ObtenerSesion();
            if (sesion.Error is not null) return BadRequest(sesion.Error);
            var orden = await context.Ordenes.Include(x => x.Cliente).FirstOrDefaultAsync(x =>
                x.OrdenId == ordenId && x.InquilinoId == sesion.InquilinoId);
            if (orden is null) return NotFound();
            if (orden.Cliente?.ClienteProveedor != ClienteProveedor.Proveedor)
                return BadRequest("Esta orden no pertenece al flujo de compras.");
            if (!orden.Aceptada || orden.Cancelada)
                return BadRequest("La orden de compra no está vigente.");
            var estadoAnterior = orden.EstadoCompra;
            // Asking for the current state returns 204 with no event and no new confirmation date.
            if (estadoAnterior == estadoNuevo) return NoContent();
            try
            {
                FlujoCompraOrden.ValidarTransicion(estadoAnterior, estadoNuevo);
            }
            catch (InvalidOperationException ex)
            {
                // A transition the state machine rejects comes back as a 400 with its message,
                // before anything on the order is changed.
                return BadRequest(ex.Message);
            }
            orden.EstadoCompra = estadoNuevo;
            // Overwrites any earlier confirmation date each time this transition succeeds.
            if (fechaConfirmacion) orden.FechaConfirmacionProveedor = DateTime.Now;
            AgregarEvento(orden, sesion.UsuarioId, tipoEvento, estadoAnterior, estadoNuevo, comentario);
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Returns 404 unless the order exists in the caller's tenant and belongs to a supplier.
        /// Otherwise it lists the order's events, newest first.
        /// </summary>
        [HttpGet("eventos")]
        public async Task<ActionResult<List<EventoCompraOrdenDTO>>> Eventos(Guid ordenId)
        {
            var sesion = await ObtenerSesion();
            if (sesion.Error is not null) return BadRequest(sesion.Error);
            var valida = await context.Ordenes.AnyAsync(x => x.OrdenId == ordenId &&
                x.InquilinoId == sesion.InquilinoId && x.Cliente.ClienteProveedor == ClienteProveedor.Proveedor);
            if (!valida) return NotFound();
            return await context.EventosCompraOrden.AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.InquilinoId == sesion.InquilinoId)
                .OrderByDescending(x => x.Fecha)
                .Select(x => new EventoCompraOrdenDTO
                {
                    Tipo = x.Tipo,
                    EstadoAnterior = x.EstadoAnterior,
                    EstadoNuevo = x.EstadoNuevo,
                    Fecha = x.Fecha,
                    UsuarioId = x.UsuarioId,
                    Comentario = x.Comentario,
                    TransaccionArticulosId = x.TransaccionArticulosId
                })
                .ToListAsync();
        }

        /// <summary>
        /// Builds one summary row per accepted supplier order, newest first by FechaOrden, then
        /// FechaCotizacion, then FechaCreacion, up to 300 orders. Cancelled orders that were
        /// accepted are included and flagged through Cancelada. Related data comes from a fixed set
        /// of batch queries keyed by the collected order ids and is matched per order in memory, so
        /// the number of queries does not grow with the number of orders.
        /// </summary>
        [HttpGet("/api/ordenes-compra/pipeline")]
        public async Task<ActionResult<List<OrdenCompraPipelineDTO>>> Pipeline()
        {
            var sesion = await ObtenerSesion();
            if (sesion.Error is not null) return BadRequest(sesion.Error);

            var ordenes = await context.Ordenes
                .AsNoTracking()
                .Include(x => x.Cliente)
                .Include(x => x.Carrito)
                    .ThenInclude(x => x.Articulos)
                    .ThenInclude(x => x.Producto)
                .Where(x => x.InquilinoId == sesion.InquilinoId && x.Aceptada && x.Cliente.ClienteProveedor == ClienteProveedor.Proveedor)
                .OrderByDescending(x => x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion)
                .Take(300)
                .ToListAsync();
            var ordenIds = ordenes.Select(x => x.OrdenId).ToList();
            var recepciones = await context.TransaccionArticulos
                .AsNoTracking()
                .Include(x => x.DetalleDeTransaccionArticulos)
                .Where(x => x.OrdenId != null && ordenIds.Contains(x.OrdenId.Value)
                    && x.InquilinoId == sesion.InquilinoId
                    && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura
                    && !x.Cancelada)
                .ToListAsync();
            var devoluciones = await context.TransaccionArticulos
                .AsNoTracking()
                .Include(x => x.DetalleDeTransaccionArticulos)
                .Where(x => x.OrdenId != null && ordenIds.Contains(x.OrdenId.Value)
                    && x.InquilinoId == sesion.InquilinoId
                    && x.TipoDeOperacion == TipoDeOperacion.DevolucionProveedor
                    && !x.Cancelada)
                .ToListAsync();
            // Keyed by OrdenId, so each order reads at most one reconciliation. Two
            // reconciliations for the same order would make ToDictionaryAsync throw.
            var conciliaciones = await context.ConciliacionesCompra
                .AsNoTracking()
                .Include(x => x.Diferencias)
                .Where(x => x.InquilinoId == sesion.InquilinoId && ordenIds.Contains(x.OrdenId))
                .ToDictionaryAsync(x => x.OrdenId);
            // Cancelled invoices are excluded. An invoice that covers several orders is loaded
            // once and counted for each order it lists.
            var facturas = await context.FacturasProveedor
                .AsNoTracking()
                .Include(x => x.Ordenes)
                .Where(x => x.InquilinoId == sesion.InquilinoId
                    && x.Estado != EstadoFacturaProveedor.Anulada
                    && x.Ordenes.Any(o => ordenIds.Contains(o.OrdenId)))
                .ToListAsync();
            var facturaIds = facturas.Select(x => x.FacturaProveedorId).ToList();
            // Payables are reached only through invoices, so a payable without FacturaProveedorId
            // never appears here.
            var cuentas = await context.CuentasPorPagar
                .AsNoTracking()
                .Where(x => x.InquilinoId == sesion.InquilinoId
                    && x.FacturaProveedorId.HasValue
                    && facturaIds.Contains(x.FacturaProveedorId.Value))
                .ToListAsync();
            var configuracion = await context.ConfiguracionesConciliacionCompra
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.InquilinoId == sesion.InquilinoId);
            // Without a tenant configuration, payables due within 7 days are counted as close to
            // due.
            var diasAlerta = configuracion?.DiasAlertaVencimiento ?? 7;
            var hoy = DateTime.Today;

            return ordenes.Select(orden =>
            {
                var productos = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>())
                    .Where(x => x.Producto is not null && !x.Producto.Es_Servicio)
                    .ToList();
                var recepcionesOrden = recepciones.Where(x => x.OrdenId == orden.OrdenId).ToList();
                var devolucionesOrden = devoluciones.Where(x => x.OrdenId == orden.OrdenId).ToList();
                var facturasOrden = facturas.Where(x => x.Ordenes.Any(o => o.OrdenId == orden.OrdenId)).ToList();
                var facturasOrdenIds = facturasOrden.Select(x => x.FacturaProveedorId).ToHashSet();
                var cuentasOrden = cuentas.Where(x => x.FacturaProveedorId.HasValue
                    && facturasOrdenIds.Contains(x.FacturaProveedorId.Value)).ToList();
                conciliaciones.TryGetValue(orden.OrdenId, out var conciliacion);
                // Net received quantity across all products together, not per product: total
                // received minus total returned. Example: receipts of 6 and 4 with a return of 2
                // give 8.
                var recibido = recepcionesOrden.SelectMany(x => x.DetalleDeTransaccionArticulos ?? new List<DetalleDeTransaccionArticulos>())
                    .Sum(x => x.Cantidad) - devolucionesOrden.SelectMany(x => x.DetalleDeTransaccionArticulos ?? new List<DetalleDeTransaccionArticulos>())
                    .Sum(x => x.Cantidad);
                // An order is late only when its promised date is before today and the net
                // received quantity is below the total ordered. Example: promised three days ago
                // with 8 of 10 received gives 3. A null FechaEntrega makes the lifted comparison
                // false, which gives 0.
                var diasAtraso = orden.FechaEntrega?.Date < hoy && recibido < productos.Sum(x => (decimal)x.Cantidad)
                    ? (hoy - orden.FechaEntrega.Value.Date).Days
                    : 0;
                // MontoPendiente uses payable balances when any exist and otherwise the invoice
                // totals. MontoDiferencias adds the absolute gap of each unresolved difference, so
                // +50 and −30 give 80. CuentasProximasVencer also counts overdue payables, because
                // any due date up to today plus diasAlerta matches.
                return new OrdenCompraPipelineDTO
                {
                    OrdenId = orden.OrdenId,
                    FolioOrden = orden.FolioOrden,
                    ProveedorClienteId = orden.ClienteId,
                    ProveedorNombre = orden.Cliente?.Nombre,
                    FechaOrden = orden.FechaOrden,
                    FechaEntregaPrometida = orden.FechaEntrega,
                    FechaRecepcionCompleta = orden.FechaRecepcionCompleta,
                    EstadoCompra = orden.EstadoCompra,
                    EstadoFinanciero = orden.EstadoFinancieroCompra,
                    Cancelada = orden.Cancelada,
                    Total = (decimal)orden.Total,
                    CantidadOrdenada = productos.Sum(x => (decimal)x.Cantidad),
                    CantidadRecibida = recibido,
                    NumeroRecepciones = recepcionesOrden.Count,
                    MontoPendiente = cuentasOrden.Count > 0
                        ? cuentasOrden.Sum(x => x.Saldo_Proveedor)
                        : facturasOrden.Sum(x => x.Total),
                    MontoDiferencias = conciliacion is null
                        ? decimal.Zero
                        : conciliacion.Diferencias.Where(x => x.Estado != EstadoDecisionDiferencia.Aceptada)
                            .Sum(x => Math.Abs(x.MontoReal - x.MontoEsperado)),
                    DiasAtraso = diasAtraso,
                    FacturasSinConciliar = facturasOrden.Count(x => x.Estado is
                        EstadoFacturaProveedor.Registrada or EstadoFacturaProveedor.EnConciliacion),
                    CuentasProximasVencer = cuentasOrden.Count(x => x.Saldo_Proveedor > 0
                        && x.FechaVencimiento.HasValue
                        && x.FechaVencimiento.Value.Date <= hoy.AddDays(diasAlerta))
                };
            }).ToList();
        }

        /// <summary>
        /// Only queues the event in the context. It is written by the caller's next
        /// SaveChangesAsync, inside the caller's transaction when one is open. The tenant is taken
        /// from the order, not from the session.
        /// </summary>
        private void AgregarEvento(
            Orden orden,
            string usuarioId,
            TipoEventoCompraOrden tipo,
            EstadoCompraOrden anterior,
            EstadoCompraOrden nuevo,
            string comentario)
        {
            context.EventosCompraOrden.Add(new EventoCompraOrden
            {
                EventoCompraOrdenId = Guid.NewGuid(),
                InquilinoId = orden.InquilinoId,
                OrdenId = orden.OrdenId,
                Tipo = tipo,
                EstadoAnterior = anterior,
                EstadoNuevo = nuevo,
                Fecha = DateTime.Now,
                UsuarioId = usuarioId,
                Comentario = comentario
            });
        }

        /// <summary>
        /// Resolves the signed-in user and that user's tenant. On failure Error holds the message
        /// and InquilinoId is Guid.Empty, so callers must check Error before using the id. A user
        /// without an Inquilino still returns the user id along with the error.
        /// </summary>
        private async Task<(Guid InquilinoId, string? UsuarioId, string? Error)> ObtenerSesion()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user is null) return (Guid.Empty, null, "Sesión inválida, favor de iniciar sesión de nuevo.");
            var inquilinoId = await context.Users.Where(x => x.Id == user.Id)
                .Select(x => x.Inquilino != null ? x.Inquilino.InquilinoId : (Guid?)null)
                .FirstOrDefaultAsync();
            return inquilinoId.HasValue
                ? (inquilinoId.Value, user.Id, null)
                : (Guid.Empty, user.Id, "Este usuario no pertenece a ninguna Empresa.");
        }

        /// <summary>
        /// Response body for Aceptar and Incorporar, including Incorporar's early return that
        /// leaves the order unchanged.
        /// </summary>
        private static OrdenCompraResultadoDTO Resultado(Orden orden) => new()
        {
            OrdenId = orden.OrdenId,
            FolioOrden = orden.FolioOrden,
            EstadoCompra = orden.EstadoCompra,
            FechaEntregaPrometida = orden.FechaEntrega
        };
    }
}
