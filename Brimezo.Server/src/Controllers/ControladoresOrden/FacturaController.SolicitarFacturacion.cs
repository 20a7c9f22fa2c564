/*
 * Checks that a sales order may be invoiced, records an invoicing request and hands it to a
 * background job. The signed-in user leads to the tenant, and the tenant scopes the order lookup.
 * The CFDI use comes from the customer's billing mode, the tenant's configuration and the request,
 * and the tenant's environment setting decides test or live stamping. When a CFDI to replace is
 * given, a chain of checks must all pass; otherwise a live order with an existing non-test invoice
 * is rejected. The request is saved as pending before the job is queued with its identifier.
 */
using Hangfire;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class FacturaController : ControllerBase
    {
        /// <summary>
        /// Valida los datos mínimos de facturación y encola el proceso asíncrono de facturación.
        /// También puede encolar una sustitución con motivo 01 cuando el request trae SustituyeComprobanteId.
        /// </summary>
        /// <param name="request">Datos de la orden, uso del CFDI y CFDI a sustituir (si aplica).</param>
        /// <returns>SolicitudFacturaId creado (GUID) o error.</returns>
        /// <response code="200">Proceso de facturación encolado correctamente.</response>
        /// <response code="400">Datos inválidos o sesión incompleta.</response>
        /// <response code="404">No existe la orden indicada.</response>
        /// <response code="409">La orden ya está facturada o tiene un proceso en curso.</response>
        [HttpPost("FacturacionManual")]
        [HttpPost("SolicitarFacturacion")]
        public async Task<ActionResult<Guid>> Facturacion([FromBody] SolicitudFacturaRequest request)
        {
            // A missing user returns 400, not 401, asking the caller to sign in again.
            var user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo.");
            }

            if (request == null || request.OrdenId == Guid.Empty)
            {
                return BadRequest("Debe indicar la orden a facturar.");
            }

            // The cast to a nullable Guid makes a user without a tenant come back as null instead
            // of Guid.Empty, which the HasValue check below then rejects.
            var inquilinoId = await context.Users
                .Where(x => x.Id == user.Id && x.Inquilino != null)
                .Select(x => (Guid?)x.Inquilino!.InquilinoId)
                .FirstOrDefaultAsync();

            if (!inquilinoId.HasValue)
            {
                return BadRequest("El usuario no pertenece a una empresa.");
            }

            // Filtering by tenant means an order belonging to another company gets the same 404 as
            // one that does not exist.
            var orden = await context.Ordenes
                .AsNoTracking()
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.OrdenId == request.OrdenId && x.InquilinoId == inquilinoId.Value);

            if (orden == null)
            {
                return NotFound();
            }

            // If Cliente is null, the null-conditional yields null, which is not
            // ClienteProveedor.Cliente, so the order is rejected here; this is what makes the later
            // Cliente! dereference hold.
            if (!orden.Aceptada || orden.Cancelada || orden.Cliente?.ClienteProveedor != ClienteProveedor.Cliente)
            {
                return BadRequest("Solo se pueden facturar órdenes de venta vigentes.");
            }

            // Reads the tenant's configured CFDI use for this customer, or null when none is set;
            // if several rows match, only the first returned is used.
            var tipoConceptoUso = await context.ConfiguracionAjustes
                .AsNoTracking()
                .Include(x => x.Concepto)
                .Where(x => x.ConfiguraciondelSistema.InquilinoId == inquilinoId.Value
                    && x.ConfiguraciondelSistema.ClienteId == orden.ClienteId
                    && x.TipoConcepto == TipoDeConcepto.UsoCFDI)
                .Select(x => x.Concepto.Valor)
                .FirstOrDefaultAsync();

            string usoCfdiCatalogo;

            try
            {
                // ResolverUsoCfdi combines the customer's billing mode, the configured value and
                // the requested value; an InvalidOperationException it raises is returned to the
                // caller as a 400 with its message.
                usoCfdiCatalogo = PoliticaFacturacionCliente.ResolverUsoCfdi(
                    orden.Cliente!.ModalidadFacturacion,
                    tipoConceptoUso,
                    request.UsoCfdi);
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }

            // The tenant's environment flag is used twice: to match the replaced CFDI's
            // environment and to be stored on the new request.
            var usaPruebas = await _ambienteTimbrado.UsaPruebasAsync(inquilinoId.Value);

            CFDImetadata? comprobanteSustituido = null;

            // The pattern only matches when the nullable id has a value; an explicitly empty Guid
            // is then rejected separately.
            if (request.SustituyeComprobanteId is Guid sustituyeId)
            {
                if (sustituyeId == Guid.Empty)
                {
                    return BadRequest("El UUID del CFDI a sustituir no es válido.");
                }

                // The lookup is by id alone; the RFC comparison further down is what ties the CFDI
                // to this tenant.
                comprobanteSustituido = await context.CFDImetadata
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ComprobanteId == sustituyeId);

                if (comprobanteSustituido == null)
                {
                    return NotFound("No se encontró el CFDI que se desea sustituir.");
                }

                if (comprobanteSustituido.Cancelada)
                {
                    return Conflict("El CFDI ya está cancelado. La sustitución con motivo 01 debe emitirse antes de cancelarlo.");
                }

                if (!string.Equals(comprobanteSustituido.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("Por ahora solo se pueden reemitir CFDI de ingreso desde una orden de venta.");
                }

                if (TieneSolicitudCancelacionPendiente(comprobanteSustituido))
                {
                    return Conflict("El CFDI ya tiene una solicitud de cancelación pendiente.");
                }

                // Any active payment complement blocks the replacement, and their identifiers are
                // joined into the conflict message.
                var complementosVigentes = await ObtenerPagosIdDeFacturaUUID(sustituyeId);

                if (complementosVigentes.Count > 0)
                {
                    return Conflict(
                        $"El CFDI tiene complementos de pago vigentes ({string.Join(", ", complementosVigentes)}). Cancele y reemita primero esos complementos para evitar que el SAT deje la factura como no cancelable.");
                }

                // A tenant with no RFC concept, or only a blank one, fails the same check as a
                // mismatched issuer RFC.
                var rfcEmisor = await context.Conceptos
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId.Value && x.Tipo == TipoDeConcepto.RFC_EMISOR)
                    .Select(x => x.Valor)
                    .FirstOrDefaultAsync();

                if (string.IsNullOrWhiteSpace(rfcEmisor)
                    || !string.Equals(comprobanteSustituido.RFCEmisor, rfcEmisor, StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("El CFDI a sustituir no fue emitido por esta empresa.");
                }

                // The CFDI belongs to the order either directly through OrdenVentaId or through a
                // FacturaOrden link; the short-circuit skips the link query when the direct match
                // holds.
                var perteneceAOrden = comprobanteSustituido.OrdenVentaId == request.OrdenId
                    || await context.FacturaOrden
                        .AsNoTracking()
                        .AnyAsync(x => x.OrdenId == request.OrdenId && x.FacturaId == sustituyeId);

                if (!perteneceAOrden)
                {
                    return BadRequest("El CFDI no pertenece a la orden indicada.");
                }

                // A test CFDI is recognised only by its Comentarios matching the test marker; for
                // example, a live original with the tenant in test mode gives false against true
                // and is rejected.
                var esPruebaSustituido = string.Equals(
                    comprobanteSustituido.Comentarios,
                    FacturaOrdenPruebaComentario,
                    StringComparison.OrdinalIgnoreCase);

                if (esPruebaSustituido != usaPruebas)
                {
                    return BadRequest("El CFDI original y su sustitución deben usar el mismo ambiente del PAC.");
                }

                // An earlier replacement only blocks if the replacing CFDI exists and is not
                // cancelled, so a cancelled replacement allows another attempt.
                if (comprobanteSustituido.SustituidoPorComprobanteId.HasValue)
                {
                    var yaSustituido = await context.CFDImetadata
                        .AsNoTracking()
                        .AnyAsync(x =>
                            x.ComprobanteId == comprobanteSustituido.SustituidoPorComprobanteId.Value
                            && !x.Cancelada);

                    if (yaSustituido)
                    {
                        return Conflict(
                            $"Este CFDI ya fue sustituido por {comprobanteSustituido.SustituidoPorComprobanteId}.");
                    }
                }

                // The CFDI being replaced is excluded because it is still active at this point;
                // any other linked, uncancelled income CFDI means the order is already invoiced.
                var otroIngresoVigente = await context.FacturaOrden
                    .AsNoTracking()
                    .Where(x => x.OrdenId == request.OrdenId
                        && x.FacturaId != sustituyeId)
                    .AnyAsync(x => context.CFDImetadata
                        .Any(m => m.ComprobanteId == x.FacturaId && m.TipoDeComprobante == "I" && !m.Cancelada));

                if (otroIngresoVigente)
                {
                    return Conflict("La orden ya tiene otro CFDI de ingreso vigente.");
                }
            }
            else
            {
                // In test mode this check is skipped, so test orders can be invoiced repeatedly;
                // in live mode any link whose Comentarios is null or not the test marker counts as
                // an existing invoice.
                var existente = !usaPruebas && context.FacturaOrden
                    .Any(x => x.OrdenId == request.OrdenId
                        && (x.Comentarios == null || x.Comentarios != FacturaOrdenPruebaComentario));

                if (existente)
                {
                    return Conflict("Esta orden ya tiene una factura timbrada.");
                }
            }

            // A pending or processing request blocks both the normal and the replacement path, so
            // one order never has two requests in flight.
            var solicitudActiva = await context.SolicitudFacturas
                .AnyAsync(x => x.OrdenId == request.OrdenId &&
                (x.Estatus == EstadoFacturacion.Facturando || x.Estatus == EstadoFacturacion.EnEspera));

            if (solicitudActiva)
            {
                return Conflict("Esta orden ya tiene un proceso de facturación en curso.");
            }

            // Starting at Pendiente makes the check above reject further submissions while this
            // request is waiting; the replacement id is carried on the request for the job.
            var solicitud = new SolicitudFactura
            {
                SolicitudFacturaId = Guid.NewGuid(),
                OrdenId = request.OrdenId,
                UserId = user.Id,
                Pruebas = usaPruebas,
                UsoCfdi = usoCfdiCatalogo,
                SustituyeComprobanteId = request.SustituyeComprobanteId,
                Estatus = EstadoFacturacion.EnEspera,
                FechaCreacion = DateTime.Now
            };

            context.Add(solicitud);
            // The row is saved before the job is queued, so the job can find it by its identifier.
            await context.SaveChangesAsync();

            // The job receives only the request id, not the validated data.
            _backgroundJobClient.Enqueue<FacturacionJob>(job =>
                job.ProcesarFactura(solicitud.SolicitudFacturaId));

            // The Guid converts implicitly to an ActionResult and is returned with status 200.
            return solicitud.SolicitudFacturaId;
        }
    }
}
