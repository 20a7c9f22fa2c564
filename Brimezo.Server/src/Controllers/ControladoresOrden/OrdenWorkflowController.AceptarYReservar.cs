/*
 * Exposes two admin-only, tenant-scoped endpoints that move a customer order through fulfilment
 * states. Accepting a quote gives it a folio, dates and the Autorizada state, reserves stock, and
 * then picks the final state. Confirming direct delivery re-runs the reservation for orders still
 * before picking, or closes older orders whose inventory exit already exists. Both endpoints do
 * all their work inside one execution-strategy retry block and one database transaction. Every
 * state change is checked with FlujoOrden.ValidarTransicion and recorded as an event through
 * AgregarEvento.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Data.interfaces;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using System.Linq.Expressions;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenWorkflowController : ControllerBase
    {
        /// <summary>
        /// Saves twice inside the same transaction: first the accepted order, then the state that
        /// follows from the reservation. Both saves commit together at the end, or neither does.
        /// </summary>
        [HttpPost("aceptar")]
        public async Task<ActionResult<AceptarOrdenResultadoDTO>> Aceptar(Guid ordenId)
        {
            var sesion = ControladorHelpers.ObtenerUsuarioActual(HttpContext);
            if (sesion == null) return Unauthorized();

            // Runs once per request, before the retry block and outside the transaction.
            await crearTablasDesdeExcel.EnsureCreated.ConceptoTablaAsync(context);
            // The transaction is opened inside the delegate so that a retry from the execution
            // strategy replays the whole unit, reads included.
            var strategy = context.Database.CreateExecutionStrategy();
            var resultado = await strategy.ExecuteAsync<ActionResult<AceptarOrdenResultadoDTO>>(async () =>
            {
                await using var tx = await context.Database.BeginTransactionAsync();

                // Filtering by the session's tenant makes an order that belongs to another tenant
                // return NotFound instead of being exposed.
                var orden = await context.Ordenes.Include(x => x.Cliente)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Value.Inquilino);
                // Each early return leaves the block without CommitAsync, so the disposed
                // transaction persists nothing.
                if (orden == null) return NotFound();
                if (orden.Cliente?.ClienteProveedor == ClienteProveedor.Proveedor) return BadRequest("Las órdenes de proveedores usan el workflow de compras.");
                if (orden.Cancelada) return BadRequest("La cotización está cancelada.");
                if (orden.Aceptada) return BadRequest("La cotización ya fue aceptada.");
                var configError = await polizas.ErrorDeConfiguracionAsync(sesion.Value.Inquilino);
                if (configError != null) return BadRequest(configError);
                var folio = await folios.SiguienteDesdeConceptoAsync(sesion.Value.Inquilino, TipoDeConcepto.FolioOrdenes);
                if (!folio.HasValue) return BadRequest("No está configurado el folio de órdenes (Conceptos).");

                // Captured before it is overwritten with Autorizada, so the transition check and
                // the event use the state the order had on arrival.
                var anterior = orden.EstadoCumplimiento;
                orden.FolioOrden = folio.Value;
                orden.Aceptada = true;
                orden.FechaOrden = DateTime.Now;
                orden.FechaAutorizacion = DateTime.Now;
                // An existing delivery date is kept. A date is only computed when none is set,
                // from the FechaOrden assigned just above and the order's working days.
                orden.FechaEntrega ??= FlujoOrden.CalcularFechaPrometida(orden.FechaOrden!.Value, orden.DiasHabilesdeEntrega);
                orden.EstadoCumplimiento = EstadoCumplimientoOrden.Autorizada;
                await context.SaveChangesAsync();

                // Validated from the original state, not from the intermediate Autorizada.
                var reserva = await ReservarYAvanzar(orden, anterior, sesion.Value.Usuario, TipoEventoOrden.CotizacionAceptada,
                    "Cotización aceptada y reserva completa.", "Cotización aceptada con faltantes de inventario.");
                await context.SaveChangesAsync();
                await tx.CommitAsync();

                return Resultado(orden, reserva);
            });

            // An error (Result set) returns as is; the accounting sync runs after the transaction.
            if (resultado.Result != null)
                return resultado;
            await SincronizarContabilidad(sesion.Value.Inquilino, ordenId, sesion.Value.Usuario);
            return resultado;
        }

        /// <summary>
        /// Retries the stock reservation of an accepted order still short of it, or brings an
        /// accepted order that predates the workflow into it. The reservation and the state it
        /// leads to are Aceptar's; no folio or dates are assigned.
        /// </summary>
        [HttpPost("reservar")]
        public async Task<ActionResult<AceptarOrdenResultadoDTO>> Reservar(Guid ordenId)
        {
            var sesion = ControladorHelpers.ObtenerUsuarioActual(HttpContext);
            if (sesion == null) return Unauthorized();

            return await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<AceptarOrdenResultadoDTO>>(context, async tx =>
            {
                var orden = await context.Ordenes.FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Value.Inquilino);
                if (orden == null) return NotFound();
                if (orden.Cancelada || !orden.Aceptada) return BadRequest("Solo una orden aceptada y vigente puede reservarse.");
                if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.NoIniciada && orden.EstadoCumplimiento != EstadoCumplimientoOrden.PendienteReserva)
                    return BadRequest("La orden ya tiene su inventario reservado.");

                var reserva = await ReservarYAvanzar(orden, orden.EstadoCumplimiento, sesion.Value.Usuario, TipoEventoOrden.ReservaActualizada,
                    "Reserva completa.", "Reserva con faltantes de inventario.");
                await context.SaveChangesAsync();
                await tx.CommitAsync();

                return Resultado(orden, reserva);
            }, false);
        }

        /// <summary>
        /// Reserves the order's stock and moves it on from <paramref name="anterior"/>: no shipping needed gives
        /// NoRequiereEnvio, shipping with a complete reservation Reservada, shipping with shortfalls PendienteReserva
        /// (RequiereEnvio true and Completa false gives PendienteReserva). The transition is checked before the state is
        /// assigned, and the event is added for the caller's SaveChangesAsync.
        /// </summary>
        private async Task<ReservaOrdenResult> ReservarYAvanzar(Orden orden, EstadoCumplimientoOrden anterior, string usuario,
            TipoEventoOrden tipo, string comentarioCompleta, string comentarioFaltantes)
        {
            var reserva = await inventario.ReservarInventarioDesdeOrden(orden.OrdenId, usuario);
            var nuevo = !reserva.RequiereEnvio ? EstadoCumplimientoOrden.NoRequiereEnvio : reserva.Completa ? EstadoCumplimientoOrden.Reservada : EstadoCumplimientoOrden.PendienteReserva;
            FlujoOrden.ValidarTransicion(anterior, nuevo);
            orden.EstadoCumplimiento = nuevo;
            AgregarEvento(orden, usuario, tipo, anterior, nuevo, reserva.Completa ? comentarioCompleta : comentarioFaltantes);
            return reserva;
        }

        private static AceptarOrdenResultadoDTO Resultado(Orden orden, ReservaOrdenResult reserva) => new()
        {
            OrdenId = orden.OrdenId,
            FolioOrden = orden.FolioOrden,
            EstadoCumplimiento = orden.EstadoCumplimiento,
            FechaEntregaPrometida = orden.FechaEntrega,
            RequiereEnvio = reserva.RequiereEnvio,
            ReservaCompleta = reserva.Completa,
            Faltantes = reserva.Faltantes
        };

        /// <summary>
        /// Applies only to accepted, non-cancelled orders in PendienteReserva or
        /// Reservada. Unlike Aceptar, it assigns no folio or dates and does not run the table
        /// setup call.
        /// </summary>
        [HttpPost("confirmar-entrega-directa")]
        public async Task<ActionResult<AceptarOrdenResultadoDTO>> ConfirmarEntregaDirecta(Guid ordenId)
        {
            var sesion = ControladorHelpers.ObtenerUsuarioActual(HttpContext);
            if (sesion == null) return Unauthorized();

            var strategy = context.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync<ActionResult<AceptarOrdenResultadoDTO>>(async () =>
            {
                await using var tx = await context.Database.BeginTransactionAsync();
                var orden = await context.Ordenes.Include(x => x.Cliente)
                    .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Value.Inquilino);
                if (orden == null) return NotFound();
                if (orden.Cliente?.ClienteProveedor == ClienteProveedor.Proveedor) return BadRequest("Las órdenes de proveedores usan el workflow de compras.");
                if (!orden.Aceptada || orden.Cancelada) return BadRequest("La orden no está vigente.");
                // Any other state, including Autorizada or NoRequiereEnvio, is rejected here.
                if (orden.EstadoCumplimiento is not (EstadoCumplimientoOrden.PendienteReserva or EstadoCumplimientoOrden.Reservada)) return BadRequest("La orden ya avanzó al proceso de surtido.");
                // Compatibilidad con órdenes históricas: si ya existía salida de inventario pero aún tenían el estado simplificado, se incorporan al workflow sin duplicar inventario.
                var movimientoExistente = await context.TransaccionArticulos.AnyAsync(x => x.OrdenId == ordenId && x.TipoDeOperacion == TipoDeOperacion.Venta && !x.Cancelada);
                // Only orders still in PendienteReserva that already have a non-cancelled exit movement go
                // straight to NoRequiereEnvio. This path skips ReservarInventarioDesdeOrden and
                // ValidarTransicion.
                if (orden.EstadoCumplimiento == EstadoCumplimientoOrden.PendienteReserva && movimientoExistente)
                {
                    var anteriorHistorico = orden.EstadoCumplimiento;
                    orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoRequiereEnvio;
                    AgregarEvento(orden, sesion.Value.Usuario, TipoEventoOrden.Entregada, anteriorHistorico, orden.EstadoCumplimiento, "Orden histórica incorporada al workflow; la salida de inventario ya existía.");
                    await context.SaveChangesAsync();
                    await tx.CommitAsync();
                    // Reports RequiereEnvio and ReservaCompleta as true and leaves Faltantes
                    // unset, because no reservation was run.
                    return new AceptarOrdenResultadoDTO { OrdenId = ordenId, FolioOrden = orden.FolioOrden, EstadoCumplimiento = orden.EstadoCumplimiento, FechaEntregaPrometida = orden.FechaEntrega, RequiereEnvio = true, ReservaCompleta = true };
                }
                // Makes the same reservation call as Aceptar. For an order still in PendienteReserva, a
                // complete result moves it to Reservada.
                var reserva = await ReservarYAvanzar(orden, orden.EstadoCumplimiento, sesion.Value.Usuario, TipoEventoOrden.Entregada,
                    "Reserva de inventario completa.", "La reserva continúa con faltantes.");
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                return Resultado(orden, reserva);
            });
        }
    }
}
