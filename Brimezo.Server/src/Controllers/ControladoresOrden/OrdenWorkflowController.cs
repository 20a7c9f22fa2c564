/*
 * Drives a customer order through fulfillment over HTTP. Draft orders are accepted or reserved
 * after item, credit and stock checks and get a number. Later steps cover picking and packing,
 * shipping against reserved stock, confirming delivery per shipment or for all, and registering
 * incidents, plus read endpoints for shipments and history. Every action first resolves the
 * caller's user and tenant through ObtenerSesion, and every order lookup is limited to that
 * tenant. The multi-step actions run inside TransaccionResiliente.EjecutarAsync at Serializable
 * isolation and record each transition with AgregarEvento.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Server.Helpers;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    [ApiController]
    [Route("api/Orden/{ordenId:guid}/workflow")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public partial class OrdenWorkflowController : ControllerBase
    {
        /// <summary>
        /// Shared by every action and helper of this controller instance. A later query for an
        /// already tracked order returns that same instance, so changes made earlier in the request
        /// are visible to the helpers.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        /// <summary>
        /// Used to reserve stock at acceptance, to discount each reservation as it ships, and to
        /// release reservations on cancellation, closing or incidents.
        /// </summary>
        private readonly IInventarioService inventario;
        /// <summary>
        /// Supplies the next number in the tenant's order series; a result of zero is treated as
        /// failure.
        /// </summary>
        private readonly IFolioService folios;
        private readonly IPolizaOrdenService polizas;

        public OrdenWorkflowController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IInventarioService inventario,
            IFolioService folios,
            IPolizaOrdenService polizas)
        {
            this.context = context;
            this.userManager = userManager;
            this.inventario = inventario;
            this.folios = folios;
            this.polizas = polizas;
        }

        private async Task SincronizarContabilidad(Guid inquilinoId, Guid ordenId, string usuarioId)
        {
            try
            {
                await polizas.SincronizarOrdenAsync(inquilinoId, ordenId, usuarioId);
            }
            catch (Exception ex)
            {
                HttpContext.Response.Headers["X-Contabilidad-Warning"] = HttpContextExtensions.ValorEncabezado(ex.Message);
            }
        }

        // Copia repetida: se compila Aceptar de OrdenWorkflowController.AceptarYReservar.cs
#if false
        /// <summary>
        /// Moves a draft order to Aceptada inside one Serializable transaction. It checks items and
        /// credit, reserves stock, assigns a number if the order has none and sets payment status,
        /// then sets the state and records the event. The accounting sync runs only after the
        /// transaction returns.
        /// </summary>
        [HttpPost("aceptar")]
        public async Task<ActionResult<AceptarOrdenResultadoDTO>> Aceptar(Guid ordenId)
        {
            // The session lookup happens before the transaction, so a missing user or tenant fails
            // without opening one.
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();

            if (errorSesion != null)
                return BadRequest(errorSesion);

            // Each check inside returns early, so the order of steps matters. Stock is reserved
            // only after the state, item and credit checks pass, and a number is taken only after
            // the reservation left open stock.
            var resultado = await TransaccionResiliente.EjecutarAsync<ActionResult<AceptarOrdenResultadoDTO>>(
                context,
                System.Data.IsolationLevel.Serializable,
                async _ =>
                {
                    // Loads the customer, items with their combination, and reservations, because
                    // the credit check, the reservation service and the open-quantity sum read
                    // them. The party filter excludes non-customer records.
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente)
                        .Include(x => x.Items).ThenInclude(i => i.Combinacion)
                        .Include(x => x.Reservas)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    // Acceptance starts only from Borrador; calling again on an accepted order
                    // stops here.
                    if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.Borrador)
                        return BadRequest("Solo una orden en borrador puede aceptarse.");

                    if (!orden.Items.Any())
                        return BadRequest("La orden no tiene artículos.");

                    // The limit applies only when the customer has one enabled. Example: a total
                    // of 12,000.00 against a limit of 10,000.00 is rejected unless
                    // TienePermisoOverrideCredito returns true, while a total equal to the limit
                    // passes.
                    if (orden.Cliente != null && orden.Cliente.TieneLimiteCredito
                        && orden.Total > orden.Cliente.LimiteCredito
                        && !TienePermisoOverrideCredito())
                    {
                        return BadRequest(
                            $"La venta (${orden.Total:N2}) supera el límite de crédito del cliente ($" +
                            $"{orden.Cliente.LimiteCredito:N2}). Requiere permiso de override de crédito.");
                    }

                    // Reservation runs before numbering, so a failed or empty reservation never
                    // consumes a folio.
                    var response = await inventario.ReservarAsync(orden, usuarioId);

                    if (response.Code != Code.Success)
                        return BadRequest(response.Message);

                    // Open quantity per line, summed across Detalle. Example: lines with Cantidad
                    // 5/Surtido 0 and Cantidad 3/Surtido 1 give 5 + 2 = 7, which is the piece
                    // count shown in the event text.
                    decimal cantidadReservada = orden.Detalle
                        .Sum(d => d.Cantidad - d.Surtido);

                    // A zero or negative sum means nothing is left open, and acceptance is
                    // refused.
                    if (cantidadReservada <= 0)
                        return BadRequest(
                            "No hay inventario disponible para reservar, no se puede aceptar la orden.");

                    // An order that already has a number keeps it, and the series is not advanced
                    // again.
                    if (orden.Numero == 0)
                    {
                        var folio = await folios.IncrementarAsync(
                            inquilinoId,
                            (int)TipoSerie.Orden,
                            "Orden");

                        // Zero is treated as a failed folio even when the service reports success.
                        if (folio.Code != Code.Success || folio.Result == 0)
                            return BadRequest("No se pudo generar el folio de la orden.");

                        orden.Numero = folio.Result;
                    }

                    orden.EstadoCumplimiento = EstadoCumplimientoOrden.Aceptada;
                    // A zero total is marked fully paid at once; any positive total starts as
                    // pending payment.
                    orden.EstadoPago = orden.Total > 0
                        ? EstadoPagoOrden.PendienteDePago
                        : EstadoPagoOrden.PagoCompleto;

                    // A null partial payment becomes 0, so the field is not left null after
                    // acceptance.
                    orden.PagoParcial = orden.PagoParcial ?? 0;
                    orden.FechaAceptacion = DateTime.Now;

                    // Adds the Borrador to Aceptada event on the loaded order, with the open
                    // quantity in the comment.
                    AgregarEvento(orden, usuarioId, TipoEventoOrden.OrdenAceptada,
                        EstadoCumplimientoOrden.Borrador, EstadoCumplimientoOrden.Aceptada,
                        $"Orden aceptada con {cantidadReservada:N2} piezas reservadas.");

                    // The state and event are already set on the tracked order, so the
                    // transaction returns Ok.
                    return Ok();
                },
                verificarExterno: true);

            // Any result other than Ok, such as BadRequest or NotFound, is returned as is and the
            // accounting sync is skipped.
            if (resultado.Result is not (null or OkResult or OkObjectResult))
                return resultado;

            // Runs after the transaction has completed, outside the Serializable scope.
            await SincronizarContabilidad(inquilinoId, ordenId, usuarioId);
            return resultado;
        }

#endif
        // Copia repetida: se compila Aceptar de OrdenWorkflowController.AceptarYReservar.cs (Reservar repite sus reglas y su estado final)
#if false
        /// <summary>
        /// Follows the same checks and changes as Aceptar and also ends in Aceptada with an
        /// OrdenAceptada event, but returns without an accounting step.
        /// </summary>
        [HttpPost("reservar")]
        public async Task<ActionResult<AceptarOrdenResultadoDTO>> Reservar(Guid ordenId)
        {
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();

            if (errorSesion != null)
                return BadRequest(errorSesion);

            var resultado = await TransaccionResiliente.EjecutarAsync<ActionResult<AceptarOrdenResultadoDTO>>(
                context,
                System.Data.IsolationLevel.Serializable,
                async _ =>
                {
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente)
                        .Include(x => x.Items).ThenInclude(i => i.Combinacion)
                        .Include(x => x.Reservas)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    // The message differs from Aceptar, but the rule is the same: only Borrador
                    // orders proceed.
                    if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.Borrador)
                        return BadRequest("Solo una orden en borrador puede reservarse.");

                    if (!orden.Items.Any())
                        return BadRequest("La orden no tiene artículos.");

                    if (orden.Cliente != null && orden.Cliente.TieneLimiteCredito
                        && orden.Total > orden.Cliente.LimiteCredito
                        && !TienePermisoOverrideCredito())
                    {
                        return BadRequest(
                            $"La venta (${orden.Total:N2}) supera el límite de crédito del cliente ($" +
                            $"{orden.Cliente.LimiteCredito:N2}). Requiere permiso de override de crédito.");
                    }

                    // Same ordering as Aceptar: stock is reserved first, and a number is taken
                    // only if open quantity remains.
                    var response = await inventario.ReservarAsync(orden, usuarioId);

                    if (response.Code != Code.Success)
                        return BadRequest(response.Message);

                    decimal cantidadReservada = orden.Detalle
                        .Sum(d => d.Cantidad - d.Surtido);

                    if (cantidadReservada <= 0)
                        return BadRequest(
                            "No hay inventario disponible para reservar, no se puede aceptar la orden.");

                    if (orden.Numero == 0)
                    {
                        var folio = await folios.IncrementarAsync(
                            inquilinoId,
                            (int)TipoSerie.Orden,
                            "Orden");

                        if (folio.Code != Code.Success || folio.Result == 0)
                            return BadRequest("No se pudo generar el folio de la orden.");

                        orden.Numero = folio.Result;
                    }

                    orden.EstadoCumplimiento = EstadoCumplimientoOrden.Aceptada;
                    orden.EstadoPago = orden.Total > 0
                        ? EstadoPagoOrden.PendienteDePago
                        : EstadoPagoOrden.PagoCompleto;

                    orden.PagoParcial = orden.PagoParcial ?? 0;
                    orden.FechaAceptacion = DateTime.Now;

                    AgregarEvento(orden, usuarioId, TipoEventoOrden.OrdenAceptada,
                        EstadoCumplimientoOrden.Borrador, EstadoCumplimientoOrden.Aceptada,
                        $"Orden aceptada con {cantidadReservada:N2} piezas reservadas.");

                    return Ok();
                },
                verificarExterno: true);

            // Returned directly, without the result test and accounting sync that Aceptar
            // performs.
            return resultado;
        }

#endif
        /// <summary>
        /// Picking start, picking done and packing are single-step transitions with no stock
        /// change. CambiarEstado resolves the session, checks the move against the current state
        /// and adds the event.
        /// </summary>
        [HttpPost("iniciar-surtido")]
        public Task<ActionResult> IniciarSurtido(Guid ordenId) =>
            AplicarCambioEstado(ordenId, EstadoCumplimientoOrden.EnSurtido, TipoEventoOrden.SurtidoIniciado,
                "Surtido iniciado.");

        /// <summary>
        /// Same path as IniciarSurtido, targeting Surtida.
        /// </summary>
        [HttpPost("marcar-surtida")]
        public Task<ActionResult> MarcarSurtida(Guid ordenId) =>
            AplicarCambioEstado(ordenId, EstadoCumplimientoOrden.Surtida, TipoEventoOrden.SurtidoTerminado,
                "Orden surtida.");

        /// <summary>
        /// Same path as IniciarSurtido, targeting Empacada.
        /// </summary>
        [HttpPost("marcar-empacada")]
        public Task<ActionResult> MarcarEmpacada(Guid ordenId) =>
            AplicarCambioEstado(ordenId, EstadoCumplimientoOrden.Empacada, TipoEventoOrden.Empacada,
                "Empaque y control de calidad terminados.");

        // Copia repetida: se compila ObtenerPreparacionEnvio de OrdenWorkflowController.PreparacionEnvio.cs
#if false
        /// <summary>
        /// Lists the order's reservations that are still Reservado. The ReservaOrdenId values
        /// returned are the ones Embarcar accepts in its ReservaOrdenIds.
        /// </summary>
        [HttpGet("preparacion-envio")]
        public async Task<ActionResult<PreparacionEnvioOrdenDTO>> PreparacionEnvio(Guid ordenId)
        {
            var (inquilinoId, _, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            var orden = await context.Ordenes
                .Include(x => x.Reservas).ThenInclude(r => r.Reserva)
                .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                    && x.InquilinoId == inquilinoId);

            if (orden == null)
                return NotFound();

            orden.EstadoCumplimiento = EstadoCumplimientoOrden.EnPreparacionEnvio;

            // Reservations without a loaded Reserva are dropped, so every entry has a route
            // source, although RutaEnvio can still be null.
            return new PreparacionEnvioOrdenDTO
            {
                OrdenId = orden.OrdenId,
                Numero = orden.Numero,
                Reservas = orden.Reservas
                    .Where(r => r.Reserva != null && r.Estado == EstadoReservaOrden.Reservado)
                    .Select(r => new ReservaOrdenDTO
                    {
                        ReservaOrdenId = r.ReservaOrdenId,
                        ReservaInventarioId = r.ReservaInventarioId,
                        RutaEnvio = r.Reserva?.Ruta,
                        Cantidad = r.Cantidad,
                        Estado = r.Estado
                    })
                    .ToList()
            };
        }

#endif
        // Copia repetida: se compila Embarcar de OrdenWorkflowController.Embarcar.cs
#if false
        /// <summary>
        /// Creates one shipment from the selected reservations. Each chosen reservation is marked
        /// Embarcado, the shipped quantity is added to the matching order line, stock is discounted
        /// through the inventory service, and a shipment line is built. The order then moves to
        /// Embarcada with an event.
        /// </summary>
        [HttpPost("embarcar")]
        public async Task<ActionResult<EmbarcarOrdenResultadoDTO>> Embarcar(Guid ordenId, EmbarcarOrdenDTO dto)
        {
            // Carrier and tracking number are checked before any session or database work; the
            // first test also catches a null dto.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Transportista))
                return BadRequest("El transportista es requerido.");

            if (string.IsNullOrWhiteSpace(dto.NumeroGuia))
                return BadRequest("El número de guía es requerido.");

            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();

            if (errorSesion != null)
                return BadRequest(errorSesion);

            var resultado = await TransaccionResiliente.EjecutarAsync<ActionResult<EmbarcarOrdenResultadoDTO>>(
                context,
                System.Data.IsolationLevel.Serializable,
                async _ =>
                {
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente!)
                        .Include(x => x.Items).ThenInclude(i => i.Combinacion)
                        .Include(x => x.Reservas).ThenInclude(r => r.Reserva!)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    // Allowed source states are those in EstadosCumplimientoOrden.PuedeEmbarcar.
                    if (!EstadosCumplimientoOrden.PuedeEmbarcar.Contains(orden.EstadoCumplimiento))
                        return BadRequest("La orden no está en un estado válido para embarcar.");

                    // Requested ids that don't belong to this order, or that are not Reservado,
                    // are ignored silently. The request is rejected only if none remain.
                    var reservasEmbarcar = orden.Reservas
                        .Where(r => dto.ReservaOrdenIds.Contains(r.ReservaOrdenId)
                            && r.Estado == EstadoReservaOrden.Reservado)
                        .ToList();

                    if (!reservasEmbarcar.Any())
                        return BadRequest("No hay reservas válidas para embarcar.");

                    // Reservations without a warehouse are left out of the comparison. Entries
                    // from one warehouse mixed with entries that have none pass; two different
                    // warehouses fail.
                    var valoresAlmacen = reservasEmbarcar
                        .Select(r => r.Reserva?.AlmacenId)
                        .Where(a => a != null)
                        .Distinct()
                        .ToList();

                    if (valoresAlmacen.Count > 1)
                        return BadRequest("Todas las reservas deben ser del mismo almacén.");

                    // Text fields are trimmed. Notes default to an empty string, while Servicio
                    // stays null when it is not sent.
                    var envio = new EnvioOrden
                    {
                        OrdenId = ordenId,
                        InquilinoId = inquilinoId,
                        Estado = EstadoEnvioOrden.Embarcado,
                        Transportista = dto.Transportista.Trim(),
                        NumeroGuia = dto.NumeroGuia.Trim(),
                        Servicio = dto.Servicio?.Trim(),
                        Notas = dto.Notas?.Trim() ?? string.Empty,
                        Peso = dto.Peso,
                        FechaEnvio = DateTime.Now
                    };

                    // Iterates a copy of the selected reservations.
                    var ordenesEmbarcadas = new List<ReservaOrden>(reservasEmbarcar);
                    var lineasEnvio = new List<EnvioOrdenLinea>();

                    foreach (var reserva in ordenesEmbarcadas)
                    {
                        var cantidad = reserva.Cantidad;
                        // Matches the order line by cart item when the reservation has one.
                        // Otherwise it matches by combination on a line with enough unassigned
                        // quantity. Example: Cantidad 10, Pendiente 6, Surtido 0 leaves 4, so a
                        // reservation of 4 matches and one of 5 does not.
                        var detalle = orden.Detalle.FirstOrDefault(d =>
                            (reserva.ArticuloCarritoId != Guid.Empty && d.ArticuloCarritoId == reserva.ArticuloCarritoId)
                            || (reserva.ArticuloCarritoId == Guid.Empty
                                && d.CombinacionId == reserva.Reserva?.CombinacionId
                                && d.Cantidad - d.Pendiente - d.Surtido >= cantidad));

                        // One reservation without a matching line aborts the whole shipment with
                        // BadRequest.
                        if (detalle == null)
                            return BadRequest(
                                $"No existe el detalle correspondiente a la reserva {reserva.ReservaOrdenId}.");

                        // Surtido is capped at the line quantity and Pendiente is recomputed from
                        // it. Example: Cantidad 10, Surtido 4, shipping 8 gives Surtido min(10,
                        // 12) = 10 and Pendiente 0.
                        reserva.Estado = EstadoReservaOrden.Embarcado;
                        detalle.Surtido = Math.Min(detalle.Cantidad, detalle.Surtido + cantidad);
                        detalle.Pendiente = Math.Max(detalle.Cantidad - detalle.Surtido, 0);

                        // Stock is discounted for the reservation's full quantity. A failed or
                        // empty movement stops the loop and returns the service message.
                        var movimiento = await inventario.DescontarReservaCumplimientoAsync(
                            reserva,
                            cantidad);

                        if (movimiento.Code != Code.Success || movimiento.Result == null)
                            return BadRequest(movimiento.Message);

                        // Product and warehouse fall back to an empty Guid when the combination or
                        // the reservation is not loaded.
                        lineasEnvio.Add(new EnvioOrdenLinea
                        {
                            EnvioOrdenId = envio.EnvioOrdenId,
                            ReservaOrdenId = reserva.ReservaOrdenId,
                            ArticuloCarritoId = detalle.ArticuloCarritoId,
                            CombinacionId = detalle.CombinacionId,
                            ProductoId = detalle.Combinacion?.ProductoId ?? Guid.Empty,
                            AlmacenId = reserva.Reserva?.AlmacenId ?? Guid.Empty,
                            Cantidad = cantidad
                        });
                    }

                    // Lines are attached before the shipment is added, so they are tracked
                    // together with it.
                    envio.Lineas = lineasEnvio;
                    context.EnviosOrden.Add(envio);

                    // The previous state is captured for the event before the order moves to
                    // Embarcada.
                    var estadoAnterior = orden.EstadoCumplimiento;
                    orden.EstadoCumplimiento = EstadoCumplimientoOrden.Embarcada;

                    AgregarEvento(orden, usuarioId, TipoEventoOrden.OrdenEmbarcada,
                        estadoAnterior, EstadoCumplimientoOrden.Embarcada,
                        $"Envío embarcado con {lineasEnvio.Count} línea(s).");

                    // MovimientosGenerados equals the number of shipment lines, one per shipped
                    // reservation.
                    return Ok(new EmbarcarOrdenResultadoDTO
                    {
                        OrdenId = ordenId,
                        EnvioOrdenId = envio.EnvioOrdenId,
                        EstadoCumplimiento = EstadoCumplimientoOrden.Embarcada,
                        MovimientosGenerados = lineasEnvio.Count
                    });
                },
                verificarExterno: true);

            return resultado;
        }

#endif
        /// <summary>
        /// Returns the order's shipments newest first, after confirming the order belongs to the
        /// tenant and to a customer.
        /// </summary>
        [HttpGet("envios")]
        public async Task<ActionResult<List<EnvioOrdenResumenDTO>>> Envios(Guid ordenId)
        {
            var (inquilinoId, _, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            var existeOrden = await context.Ordenes.AnyAsync(x => x.OrdenId == ordenId
                && x.InquilinoId == inquilinoId
                && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

            if (!existeOrden)
                return NotFound();

            // Read-only query. Shipments are filtered by order id only, because the tenant check
            // was already made on the order.
            var envios = await context.EnviosOrden
                .AsNoTracking()
                .Include(x => x.Lineas).ThenInclude(x => x.Producto!)
                .Where(x => x.OrdenId == ordenId)
                .OrderByDescending(x => x.FechaCreacion)
                .ToListAsync();

            // Lines are grouped by cart item, product and name, with "Producto" when the product
            // is not loaded. Example: two lines of the same item with 3 and 2 units become one
            // line of 5, and CantidadTotal sums every line of the shipment.
            return envios.Select(x => new EnvioOrdenResumenDTO
            {
                EnvioOrdenId = x.EnvioOrdenId,
                Estado = x.Estado,
                FechaCreacion = x.FechaCreacion,
                FechaEnvio = x.FechaEnvio,
                FechaEntrega = x.FechaEntrega,
                Transportista = x.Transportista,
                NumeroGuia = x.NumeroGuia,
                Servicio = x.Servicio,
                Notas = x.Notas,
                Peso = x.Peso,
                CantidadTotal = x.Lineas.Sum(l => l.Cantidad),
                Lineas = x.Lineas
                    .GroupBy(l => new { l.ArticuloCarritoId, l.ProductoId, ProductoNombre = l.Producto != null ? l.Producto.Nombre : "Producto" })
                    .Select(l => new EnvioOrdenLineaResumenDTO
                    {
                        ArticuloCarritoId = l.Key.ArticuloCarritoId,
                        ProductoId = l.Key.ProductoId,
                        ProductoNombre = l.Key.ProductoNombre,
                        Cantidad = l.Sum(d => d.Cantidad)
                    })
                    .ToList()
            }).ToList();
        }

        /// <summary>
        /// Confirms delivery of one shipment, then recomputes the order state from what is still
        /// outstanding.
        /// </summary>
        [HttpPost("envios/{envioOrdenId}/entregar")]
        public async Task<ActionResult> EntregarEnvio(Guid ordenId, Guid envioOrdenId)
        {
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            return await TransaccionResiliente.EjecutarAsync<ActionResult>(
                context,
                System.Data.IsolationLevel.Serializable,
                async tx =>
                {
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente!)
                        .Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    // The shipment must belong to this order, so an id from another order gives
                    // NotFound.
                    var envio = await context.EnviosOrden
                        .Include(x => x.Lineas)
                        .FirstOrDefaultAsync(x => x.EnvioOrdenId == envioOrdenId && x.OrdenId == ordenId);

                    if (envio == null)
                        return NotFound();

                    // A repeat call on a delivered shipment returns Ok with no changes and no new
                    // event.
                    if (envio.Estado == EstadoEnvioOrden.Entregado)
                        return Ok();

                    // Shipments in any state other than Embarcado, such as Incidencia or
                    // Cancelado, cannot be delivered here.
                    if (envio.Estado != EstadoEnvioOrden.EnTransito)
                        return BadRequest("Solo se pueden entregar envíos en estado Embarcado.");

                    envio.Estado = EstadoEnvioOrden.Entregado;
                    envio.FechaEntrega = DateTime.Now;
                    // Records the first delivery time only. ActualizarEstadoDespuesDeEntrega sets
                    // it again when the order becomes fully delivered.
                    orden.FechaEntregaReal ??= DateTime.Now;

                    await ActualizarEstadoDespuesDeEntrega(
                        orden,
                        usuarioId,
                        new[] { envio.EnvioOrdenId },
                        $"Envío {envio.EnvioOrdenId}");

                    await context.SaveChangesAsync();
                    await tx.CommitAsync();
                    return Ok();
                });
        }

        /// <summary>
        /// Marks every shipment still Embarcado as delivered, then recomputes the order state. With
        /// no such shipments the id list is empty, and only the recomputation and the event run.
        /// </summary>
        [HttpPost("entregar")]
        public async Task<ActionResult> Entregar(Guid ordenId)
        {
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            return await TransaccionResiliente.EjecutarAsync<ActionResult>(
                context,
                System.Data.IsolationLevel.Serializable,
                async tx =>
                {
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente!)
                        .Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    var enviosPendientes = await context.EnviosOrden
                        .Where(x => x.OrdenId == ordenId && x.Estado == EstadoEnvioOrden.EnTransito)
                        .ToListAsync();

                    // Ids are collected before the loop so the helper can exclude these shipments
                    // from its outstanding checks.
                    var enviosEntregados = enviosPendientes
                        .Select(x => x.EnvioOrdenId)
                        .ToArray();

                    foreach (var envio in enviosPendientes)
                    {
                        envio.Estado = EstadoEnvioOrden.Entregado;
                        envio.FechaEntrega = DateTime.Now;
                    }

                    orden.FechaEntregaReal ??= DateTime.Now;

                    await ActualizarEstadoDespuesDeEntrega(
                        orden,
                        usuarioId,
                        enviosEntregados,
                        $"Entrega total final");

                    await context.SaveChangesAsync();
                    await tx.CommitAsync();
                    return Ok();
                });
        }

        // Copia repetida: se compila ReportarIncidencia de OrdenWorkflowController.CambioEstadoEIncidencia.cs
#if false
        /// <summary>
        /// Marks one shipment as Incidencia and optionally releases the listed reservations that
        /// had shipped. The order moves to Incidencia when any listed id matches one of its
        /// reservations.
        /// </summary>
        [HttpPost("incidencia")]
        public async Task<ActionResult> Incidencia(Guid ordenId, IncidenciaOrdenDTO dto)
        {
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            var resultado = await TransaccionResiliente.EjecutarAsync<ActionResult>(
                context,
                System.Data.IsolationLevel.Serializable,
                async _ =>
                {
                    var orden = await context.Ordenes
                        .Include(x => x.Cliente!)
                        .Include(x => x.Reservas).ThenInclude(r => r.Reserva!)
                        .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                            && x.InquilinoId == inquilinoId
                            && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

                    if (orden == null)
                        return NotFound();

                    // Any shipment of this order can be flagged, whatever its current state.
                    var envio = await context.EnviosOrden
                        .FirstOrDefaultAsync(x => x.EnvioOrdenId == dto.EnvioOrdenId && x.OrdenId == ordenId);

                    if (envio == null)
                        return NotFound();

                    envio.Estado = EstadoEnvioOrden.Incidencia;
                    // Blank notes keep the previous text. Otherwise the previous notes are
                    // replaced by the new text with an [INCIDENCIA] prefix.
                    envio.Notas = string.IsNullOrWhiteSpace(dto.Notas)
                        ? envio.Notas
                        : $"[INCIDENCIA] {dto.Notas.Trim()}";

                    if (dto.ReservaOrdenIds != null && dto.ReservaOrdenIds.Any())
                    {
                        var reservas = orden.Reservas
                            .Where(x => dto.ReservaOrdenIds.Contains(x.ReservaOrdenId))
                            .ToList();

                            // Only reservations already in Embarcado are released, with move:
                            // true. Listed ones in other states are left alone but still count
                            // toward the state change below.
                            foreach (var reserva in reservas.Where(x => x.Estado == EstadoReservaOrden.Embarcado))
                            {
                                await inventario.LiberarReservaCumplimientoAsync(reserva, move: true);
                            }

                        // If none of the listed ids matches a reservation of the order, the order
                        // state is left unchanged.
                        orden.EstadoCumplimiento = reservas.Count > 0
                            ? EstadoCumplimientoOrden.Incidencia
                            : orden.EstadoCumplimiento;
                    }

                    // The event is added whenever the order ends in Incidencia, including an order
                    // already in that state, and it always names Embarcada as the previous state.
                    if (orden.EstadoCumplimiento == EstadoCumplimientoOrden.Incidencia)
                    {
                        AgregarEvento(orden, usuarioId, TipoEventoOrden.IncidenciaRegistrada,
                            EstadoCumplimientoOrden.Embarcada, EstadoCumplimientoOrden.Incidencia,
                            dto.Notas ?? "Incidencia registrada.");
                    }

                    return Ok();
                });

            return resultado;
        }

#endif
        /// <summary>
        /// Returns the order's event history newest first, projected in the query so only the DTO
        /// fields are read.
        /// </summary>
        [HttpGet("eventos")]
        public async Task<ActionResult<List<EventoOrdenDTO>>> Eventos(Guid ordenId)
        {
            var (inquilinoId, _, errorSesion) = await ObtenerSesion();
            if (errorSesion != null)
                return BadRequest(errorSesion);

            var existeOrden = await context.Ordenes.AnyAsync(x => x.OrdenId == ordenId
                && x.InquilinoId == inquilinoId
                && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

            if (!existeOrden)
                return NotFound();

            return await context.EventosOrden
                .AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.InquilinoId == inquilinoId)
                .OrderByDescending(x => x.Fecha)
                .Select(x => new EventoOrdenDTO
                {
                    Tipo = x.Tipo,
                    EstadoAnterior = x.EstadoAnterior,
                    EstadoNuevo = x.EstadoNuevo,
                    Fecha = x.Fecha,
                    UsuarioId = x.UsuarioId,
                    Comentario = x.Comentario
                }).ToListAsync();
        }

        // Copia repetida: se compila AplicarCambioEstado de OrdenWorkflowController.CambioEstadoEIncidencia.cs
#if false
        /// <summary>
        /// Single-step transition shared by the workflow actions. It resolves the session, loads
        /// the order with its reservations and passes the move to FlujoOrden.ValidarTransicion. It
        /// releases reservations when the target is Cancelada or Cerrada, then sets the state and
        /// adds the event.
        /// </summary>
        private async Task<ActionResult> CambiarEstado(
            Guid ordenId,
            EstadoCumplimientoOrden estadoNuevo,
            TipoEventoOrden tipoEvento,
            string comentario)
        {
            var (inquilinoId, usuarioId, errorSesion) = await ObtenerSesion();

            if (errorSesion != null)
                return BadRequest(errorSesion);

            var orden = await context.Ordenes
                .Include(x => x.Cliente)
                .Include(x => x.Reservas).ThenInclude(x => x.Reserva)
                .FirstOrDefaultAsync(x => x.OrdenId == ordenId
                    && x.InquilinoId == inquilinoId
                    && x.Cliente!.ClienteProveedor == ClienteProveedor.Cliente);

            if (orden == null)
                return NotFound();

            var estadoAnterior = orden.EstadoCumplimiento;
            FlujoOrden.ValidarTransicion(estadoAnterior, estadoNuevo);

            // The release happens before the state is set, so a failed release returns BadRequest
            // with the order still in its previous state.
            if (estadoNuevo == EstadoCumplimientoOrden.Cancelada
                || estadoNuevo == EstadoCumplimientoOrden.Cerrada)
            {
                var response = await inventario.LiberarReservasOrdenAsync(ordenId, move: true);
                if (response.Code != Code.Success)
                    return BadRequest(response.Message);
            }

            orden.EstadoCumplimiento = estadoNuevo;
            AgregarEvento(orden, usuarioId, tipoEvento, estadoAnterior, estadoNuevo, comentario);
            await context.SaveChangesAsync();

            return Ok();
        }

#endif
        /// <summary>
        /// Chooses the order state after deliveries from three database checks. The ids just
        /// delivered are excluded from the shipment checks, so they don't count as outstanding
        /// whatever state is stored for them.
        /// </summary>
        private async Task ActualizarEstadoDespuesDeEntrega(
            Orden orden,
            string usuarioId,
            IReadOnlyCollection<Guid> enviosEntregados,
            string referencia)
        {
            var quedanReservas = await context.ReservasInventarioOrden.AnyAsync(
                x => x.OrdenId == orden.OrdenId && x.Estado == EstadoReservaInventario.Activa);

            var quedanEnviosConIncidencia = await context.EnviosOrden.AnyAsync(
                x => x.OrdenId == orden.OrdenId
                    && !enviosEntregados.Contains(x.EnvioOrdenId)
                    && x.Estado == EstadoEnvioOrden.Incidencia);

            var quedanEnviosEmbarcados = await context.EnviosOrden.AnyAsync(
                x => x.OrdenId == orden.OrdenId
                    && !enviosEntregados.Contains(x.EnvioOrdenId)
                    && x.Estado != EstadoEnvioOrden.Entregado
                    && x.Estado != EstadoEnvioOrden.Cancelado);

            var estadoAnterior = orden.EstadoCumplimiento;
            // Priority: any other shipment in Incidencia gives Incidencia; otherwise any
            // reservation still Reservado gives SurtidaParcial; otherwise no other outstanding
            // shipment gives EntregadaTotal; otherwise EntregadaParcial. Example: one of two
            // shipments delivered, nothing left reserved and the other still Embarcado gives
            // EntregadaParcial.
            var nuevoEstado = quedanEnviosConIncidencia
                ? EstadoCumplimientoOrden.Incidencia
                : quedanReservas
                    ? EstadoCumplimientoOrden.ParcialmenteEnviada
                    : !quedanEnviosEmbarcados
                        ? EstadoCumplimientoOrden.Entregada
                        : EstadoCumplimientoOrden.Enviada;

            FlujoOrden.ValidarTransicion(estadoAnterior, nuevoEstado);

            orden.EstadoCumplimiento = nuevoEstado;

            // At full delivery the real delivery date is overwritten with now, replacing the
            // first-delivery time set by the callers.
            if (nuevoEstado == EstadoCumplimientoOrden.Entregada)
                orden.FechaEntregaReal = DateTime.Now;

            // The event type and comment follow the same split: OrdenEntregada for full delivery,
            // and EntregaParcial for every other outcome, including Incidencia and SurtidaParcial.
            AgregarEvento(
                orden,
                usuarioId,
                nuevoEstado == EstadoCumplimientoOrden.Entregada
                    ? TipoEventoOrden.Entregada
                    : TipoEventoOrden.EntregaParcialConfirmada,
                estadoAnterior,
                nuevoEstado,
                nuevoEstado == EstadoCumplimientoOrden.Entregada
                    ? $"Entrega total confirmada ({referencia})."
                    : $"Entrega parcial confirmada ({referencia}).");
        }

        /// <summary>
        /// Solo agrega el evento al contexto; lo escribe el siguiente SaveChangesAsync del llamador,
        /// dentro de su transacción. La empresa se toma de la orden.
        /// </summary>
        private void AgregarEvento(
            Orden orden,
            string? usuarioId,
            TipoEventoOrden tipo,
            EstadoCumplimientoOrden anterior,
            EstadoCumplimientoOrden nuevo,
            string? comentario)
        {
            context.EventosOrden.Add(new EventoOrden
            {
                EventoOrdenId = Guid.NewGuid(),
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
        /// Resolves the signed-in user and their tenant. Callers check the error first and return
        /// it as BadRequest.
        /// </summary>
        private async Task<(Guid inquilinoId, string? usuarioId, string? error)> ObtenerSesion()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);

            if (user == null)
                return (Guid.Empty, null, "Sesión inválida, favor de iniciar sesión de nuevo.");

            // Projects only the tenant id, giving null when the user has no tenant or no matching
            // row.
            var inquilinoId = await context.Users
                .Where(x => x.Id == user.Id)
                .Select(x => x.Inquilino != null ? x.Inquilino.InquilinoId : (Guid?)null)
                .FirstOrDefaultAsync();

            if (inquilinoId == null)
                return (Guid.Empty, user.Id, "Este usuario no pertenece a ninguna Empresa.");

            return (inquilinoId.Value, user.Id, null);
        }
    }
}
