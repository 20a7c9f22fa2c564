/*
 * Moves a customer order between fulfilment states for the caller's tenant and records each move
 * as an order event. Both paths load the tenant-scoped order, reject supplier orders, check the
 * move with FlujoOrden.ValidarTransicion, set the new state, add an event holding old and new
 * states, then save once. Reporting a problem also flags the newest shipped shipment.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Controllers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenWorkflowController : ControllerBase
    {
        /// <summary>
        /// Shared by the state-change actions; a transition the validator rejects comes back as 400
        /// carrying the validator's message.
        /// </summary>
        private async Task<ActionResult> AplicarCambioEstado(Guid ordenId, EstadoCumplimientoOrden estadoNuevo, TipoEventoOrden tipoEvento, string? comentario)
        {
            var sesion = await ObtenerSesion();
            // Item3 holds a session error; when it is set, it becomes the 400 response body.
            if (sesion.Item3 != null) return BadRequest(sesion.Item3);
            // Filtering on the session's tenant makes another tenant's order look missing, so it
            // returns 404.
            var orden = await context.Ordenes.Include(x => x.Cliente).FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Item1);
            if (orden == null) return NotFound();
            // A null Cliente also fails this test, because null never equals Cliente.
            if (orden.Cliente?.ClienteProveedor != ClienteProveedor.Cliente) return BadRequest("Las órdenes de proveedores usan el workflow de compras.");
            if (!orden.Aceptada || orden.Cancelada) return BadRequest("La orden no está vigente.");
            // Kept before overwriting so the event can record the state the order left.
            var actual = orden.EstadoCumplimiento;
            try { FlujoOrden.ValidarTransicion(actual, estadoNuevo); }
            catch (InvalidOperationException ex) { return BadRequest(ex.Message); }
            orden.EstadoCumplimiento = estadoNuevo;
            AgregarEvento(orden, sesion.Item2, tipoEvento, actual, estadoNuevo, comentario);
            // One save commits the new state and its event together.
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("incidencia")]
        public async Task<ActionResult> ReportarIncidencia(Guid ordenId, [FromBody] IncidenciaOrdenDTO dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.Descripcion)) return BadRequest("La descripción de la incidencia es requerida.");
            var sesion = await ObtenerSesion();
            if (sesion.Item3 != null) return BadRequest(sesion.Item3);
            var orden = await context.Ordenes.Include(x => x.Cliente).FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Item1);
            if (orden == null) return NotFound();
            if (orden.Cliente?.ClienteProveedor != ClienteProveedor.Cliente) return BadRequest("Las órdenes de proveedores usan el workflow de compras.");
            var actual = orden.EstadoCumplimiento;
            try { FlujoOrden.ValidarTransicion(actual, EstadoCumplimientoOrden.Incidencia); }
            catch (InvalidOperationException ex) { return BadRequest(ex.Message); }
            orden.EstadoCumplimiento = EstadoCumplimientoOrden.Incidencia;
            // Only the newest Enviado shipment by FechaEnvio is flagged; if there is none, just
            // the order changes.
            var ultimoEnvio = await context.EnviosOrden.Where(x => x.OrdenId == ordenId && x.Estado == EstadoEnvioOrden.EnTransito).OrderByDescending(x => x.FechaEnvio).FirstOrDefaultAsync()
;
            if (ultimoEnvio != null)
                ultimoEnvio.Estado = EstadoEnvioOrden.Incidencia;

            AgregarEvento(
                orden,
                sesion.Item2,
                TipoEventoOrden.Incidencia,
                actual,
                orden.EstadoCumplimiento,
                dto.Descripcion.Trim()
            );
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
