/*
 * Cancels an issued CFDI through the certified provider (PAC) in one POST action. It validates the
 * reason code, loads the invoice metadata or rebuilds it from Mongo, and checks the tenant's
 * emitter RFC, any live payment complements and the substitute invoice. It then builds the
 * provider's JSON request from the tenant's certificate, key and key password. After the provider
 * answers, the SAT status query decides whether the invoice is really cancelled. If it is not,
 * only the request is recorded and 202 is returned. If it is, substitution links, payment folios,
 * order–invoice rows and order references are cleared in one save, and accounting entries are then
 * resynced for each affected order.
 */
using Brimezo.Server.Helpers;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Facturacion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Xml.Linq;
using System.Globalization;
using System.Net.Mail;
using Microsoft.AspNetCore.Identity;
using Brimezo.Server.Models;
using Brimezo.Server.Objects.CFDI;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class FacturaController : ControllerBase
    {
        /// <summary>
        /// Results are 400 for bad input or rejection, 404 when no metadata exists anywhere, and
        /// 409 when payment complements block an income invoice. The action returns 202 when the
        /// provider accepted the request but the SAT does not yet show it as cancelled, and 200
        /// when the invoice was already cancelled or is now confirmed.
        /// </summary>
        [HttpPost("cancelar-cfdi")]
        [HttpPut("CancelarCFDI")]
        public async Task<ActionResult<CancelarCFDIResultadoDTO>> CancelarCFDI([FromBody] CancelarCFDIDTO dto)
        {
            if (dto is null || dto.ComprobanteId == Guid.Empty)
                return BadRequest("Debe proporcionar el UUID del CFDI a cancelar.");

            // Only reasons 1 to 4 are accepted. The next three checks make reason 1 the only one
            // that carries a substitute UUID.
            if (dto.Motivo is < 1 or > 4)
                return BadRequest("Motivo inválido. Debe ser 1, 2, 3 o 4 según el SAT.");

            // For example, reason 1 with FolioSustitucion null or Guid.Empty is refused here,
            // before any database access.
            if (dto.Motivo == 1 && (dto.FolioSustitucion == null || dto.FolioSustitucion == Guid.Empty))
                return BadRequest("Motivo 01 requiere el UUID del comprobante de sustitución.");

            if (dto.Motivo == 1 && dto.FolioSustitucion == dto.ComprobanteId)
                return BadRequest("El UUID de sustitución debe ser diferente al CFDI que se cancela.");

            // Any other reason that comes with a FolioSustitucion is refused, even when it is
            // Guid.Empty. As a result, folioSustitucion is added to the request JSON only for
            // reason 1.
            if (dto.Motivo != 1 && dto.FolioSustitucion != null)
                return BadRequest("El folio de sustitución solo debe enviarse con el motivo 01.");

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo.");

            // The user is reloaded with its Inquilino because the tenant id scopes both the
            // configuration concepts and the certificate assets used below.
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino is null)
                return BadRequest("No se encontró el inquilino del usuario.");

            var metadata = await context.CFDImetadata
                .FirstOrDefaultAsync(x => x.ComprobanteId == dto.ComprobanteId);

            if (metadata is null)
            {
                // Reconstruimos la metadata desde MongoDB para no bloquear la cancelación.
                metadata = ReconstruirMetadataDesdeMongo(dto.ComprobanteId);
                // Rebuilt metadata is only added to the context here. It is persisted by one of
                // the later SaveChangesAsync calls, so any early return discards it.
                if (metadata is not null)
                {
                    context.CFDImetadata.Add(metadata);
                }
            }

            if (metadata is null)
                return NotFound("No se encontró el CFDI con el UUID proporcionado.");

            // An invoice that is already cancelled gets a 200 with its stored status and the
            // provider is not called, so repeating the request is harmless.
            if (metadata.Cancelada)
                return Ok(new CancelarCFDIResultadoDTO
                {
                    ComprobanteId = dto.ComprobanteId,
                    SolicitudAceptada = true,
                    Cancelada = true,
                    CodigoSat = metadata.EstadoCancelacion,
                    EstadoSat = "Cancelado",
                    EstadoCancelacion = metadata.EstadoCancelacion,
                    Mensaje = "Este CFDI ya estaba cancelado."
                });

            var conceptoRfcEmisor = context.Conceptos
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId
                            && (int)x.Tipo == (int)TipoDeConcepto.RFC_EMISOR)
                .FirstOrDefault();
            if (conceptoRfcEmisor is null)
                return BadRequest("Falta configurar el RFC del emisor del inquilino (Concepto RFC_EMISOR).");

            // The invoice's emitter RFC must match the tenant's RFC_EMISOR concept, ignoring case,
            // so a tenant cannot cancel another company's invoice.
            if (!string.Equals(metadata.RFCEmisor, conceptoRfcEmisor.Valor, StringComparison.OrdinalIgnoreCase))
                return BadRequest("El CFDI no fue emitido por esta empresa; no se puede cancelar desde aqui.");

            // Only income invoices ("I") are checked for payment complements. Every identifier
            // returned is listed in the 409 message.
            if (string.Equals(metadata.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase))
            {
                var complementosVigentes = await ObtenerPagosIdDeFacturaUUID(metadata.ComprobanteId);
                if (complementosVigentes.Count > 0)
                    return Conflict("El CFDI tiene complementos de pago vigentes (" +
                        string.Join(", ", complementosVigentes) +
                        "). Cancele y reemita primero esos complementos para que el CFDI de ingreso sea cancelable.");
            }

            CFDImetadata? metadataSustitucion = null;
            if (dto.Motivo == 1)
            {
                metadataSustitucion = await context.CFDImetadata
                    .FirstOrDefaultAsync(x => x.ComprobanteId == dto.FolioSustitucion!.Value);

                // When the substitute's metadata is not stored locally, these checks are skipped
                // and the cancellation goes ahead using the UUID alone.
                if (metadataSustitucion != null)
                {
                    if (metadataSustitucion.Cancelada)
                        return BadRequest("El CFDI de sustitución está cancelado.");

                    if (!string.Equals(metadataSustitucion.RFCEmisor, metadata.RFCEmisor, StringComparison.OrdinalIgnoreCase))
                        return BadRequest("El CFDI original y el de sustitución deben tener el mismo emisor.");

                    // A substitute that already replaces this same invoice is allowed, so retrying
                    // the same substitution does not fail.
                    if (metadataSustitucion.SustituyeComprobanteId is not null
                        && metadataSustitucion.SustituyeComprobanteId != metadata.ComprobanteId)
                        return BadRequest("El CFDI indicado ya sustituye a otro comprobante.");

                    // Both invoices must have been issued in the same provider environment, test
                    // or production.
                    var emitidoPruebasSustitucion = await CfdiFueEmitidoEnPruebasAsync(metadataSustitucion);
                    var emitidoPruebasOriginal = await CfdiFueEmitidoEnPruebasAsync(metadata);
                    if (emitidoPruebasSustitucion != emitidoPruebasOriginal)
                        return BadRequest("El CFDI original y el de sustitucion deben usar el mismo ambiente del PAC.");
                }

                // The reverse link is checked as well: if the original already records a
                // substitute, it must be the one requested.
                if (metadata.SustituidoPorComprobanteId is not null
                    && metadata.SustituidoPorComprobanteId != dto.FolioSustitucion!.Value)
                    return BadRequest($"El CFDI fue marcado como sustituido por {metadata.SustituidoPorComprobanteId}, " +
                                      "no por el UUID indicado.");
            }

            var conceptoDir = context.Conceptos
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId
                            && (int)x.Tipo == (int)TipoDeConcepto.DIR)
                .FirstOrDefault();

            // The certificate and key bytes come from the tenant asset store. The private key
            // password is the value of the Directorio concept.
            var certBytes = await _assetStore.GetBytesAsync(usercontodo.Inquilino.InquilinoId, TipoActivo.CertificadoCsd);
            var keyBytes = await _assetStore.GetBytesAsync(usercontodo.Inquilino.InquilinoId, TipoActivo.LlavePrivadaCsd);

            if (certBytes is null || keyBytes is null || conceptoDir is null)
            {
                // All missing items are collected so that one response names them all. For
                // example, a missing key and a missing password give "KEY (...); contrasena de la
                // llave privada (...)".
                var faltantes = new List<string>();
                if (certBytes is null) faltantes.Add("CER (subir en Configuraciones > Inquilino Assets)");
                if (keyBytes is null) faltantes.Add("KEY (subir en Configuraciones > Inquilino Assets)");
                if (conceptoDir is null) faltantes.Add("contrasena de la llave privada (crear Concepto con Tipo 'Directorio' / DIR)");
                return BadRequest("Faltan los siguientes datos del certificado del emisor: " + string.Join("; ", faltantes) + ".");
            }

            var rfcEmisor = metadata.RFCEmisor;

            // When Mongo yields no total, the SAT query below is skipped and estaCancelada stays
            // false, so the request can only end with 202 Accepted.
            var totalDesdeMongo = ObtenerTotalDesdeMongo(dto.ComprobanteId);


            var b64Cer = Convert.ToBase64String(certBytes);
            var b64Key = Convert.ToBase64String(keyBytes);

            // The environment follows how this invoice was issued, so invoices issued in test are
            // cancelled with the test credentials and produccion set to "NO".
            var emitidoEnPruebas = await CfdiFueEmitidoEnPruebasAsync(metadata);
            var isProduccion = emitidoEnPruebas ? "NO" : "SI";

            // Request body for the provider's cancellation module. The b64Cer and b64Key keys hold
            // path strings built from the RFC, while the base64 certificate and key contents go in
            // conf.cer and conf.key. The UUID is sent in upper case and the reason as two digits,
            // for example 1 becomes "01".
            var json = new Dictionary<string, object>
            {
                ["PAC"] = new Dictionary<string, object>
                {
                    ["usuario"] = emitidoEnPruebas ? "DEMO700101XXX" : MultifacturasUsuarioProduccion,
                    ["pass"] = emitidoEnPruebas ? "DEMO700101XXX" : MultifacturasPasswordProduccion,
                    ["produccion"] = isProduccion
                },
                ["modulo"] = "cancelacion2022",
                ["accion"] = "cancelar",
                ["produccion"] = isProduccion,
                ["uuid"] = dto.ComprobanteId.ToString().ToUpperInvariant(),
                ["rfc"] = rfcEmisor,
                ["password"] = conceptoDir.Valor,
                ["motivo"] = dto.Motivo.ToString("00", CultureInfo.InvariantCulture),
                ["b64Cer"] = $"../../certificados/{rfcEmisor}.cer",
                ["b64Key"] = $"../../certificados/{rfcEmisor}.key",
                ["conf"] = new Dictionary<string, object>
                {
                    ["cer"] = b64Cer,
                    ["key"] = b64Key
                }
            };

            if (dto.Motivo == 1)
                json["folioSustitucion"] = dto.FolioSustitucion!.Value.ToString().ToUpperInvariant();

            // The serialized copy is taken before sending so that every later error or success
            // response can echo what was sent, with the PAC password, the key password and the
            // private key masked.
            var solicitudCancelacion = SerializarCancelacionParaDepuracion(new Dictionary<string, object>(json)
            {
                ["PAC"] = new Dictionary<string, object>((Dictionary<string, object>)json["PAC"]) { ["pass"] = "********" },
                ["password"] = "********",
                ["conf"] = new Dictionary<string, object> { ["cer"] = b64Cer, ["key"] = "********" }
            });

            TimbradoResult resultado;
            try
            {
                // With CancellationToken.None, a client disconnect does not abort the provider
                // call once it has started.
                resultado = await _timbradoService.EjecutarJsonAsync(json, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any exception from the call becomes a 400. No SaveChangesAsync has run at this
                // point, so nothing has been stored.
                return BadRequest(new CancelarCFDIResultadoDTO
                {
                    ComprobanteId = dto.ComprobanteId,
                    SolicitudAceptada = false,
                    Cancelada = false,
                    Mensaje = $"Error al comunicarse con Multifacturas: {ex.Message}",
                    JsonEnviadoMultifacturas = solicitudCancelacion
                });
            }

            if (!resultado.Success)
            {
                // A failure at the provider level is reported with its code and message, falling
                // back to "sin código" and "respuesta sin detalle" when they are null.
                return BadRequest(new CancelarCFDIResultadoDTO
                {
                    ComprobanteId = dto.ComprobanteId,
                    SolicitudAceptada = false,
                    Cancelada = false,
                    CodigoSat = resultado.Codigo,
                    Mensaje = $"Multifacturas rechazó la cancelación ({resultado.Codigo ?? "sin código"}): {resultado.Mensaje ?? "respuesta sin detalle"}",
                    JsonEnviadoMultifacturas = solicitudCancelacion,
                    JsonRecibidoMultifacturas = FormatearJsonParaDepuracion(resultado.RawResponse)
                });
            }

            var codigoSat = ExtraerCodigoSatMultifacturas(resultado.RawResponse);
            // An empty SAT code is not treated as a rejection. Only a non-empty code other than
            // 201 or 202 stops the flow. For example, "205" returns 400 with its description,
            // while "" continues.
            if (!string.IsNullOrWhiteSpace(codigoSat) && codigoSat is not ("201" or "202"))
            {
                return BadRequest(new CancelarCFDIResultadoDTO
                {
                    ComprobanteId = dto.ComprobanteId,
                    SolicitudAceptada = false,
                    Cancelada = false,
                    CodigoSat = codigoSat,
                    Mensaje = $"El SAT no aceptó la cancelación (código {codigoSat}): {DescripcionCodigoSat(codigoSat)}",
                    JsonEnviadoMultifacturas = solicitudCancelacion,
                    JsonRecibidoMultifacturas = FormatearJsonParaDepuracion(resultado.RawResponse)
                });
            }

            // Each value is looked up in the raw response under several alternative key names,
            // taking the first that is found.
            var estadoSat = ExtraerDatoMultifacturas(resultado.RawResponse, "estado_sat", "estadoSat", "estado");
            var estatusCancelacion = ExtraerDatoMultifacturas(resultado.RawResponse, "estatus_cancelacion", "estatusCancelacion", "estadoCancelacion");
            var estaCancelada = false;

            if (totalDesdeMongo.HasValue)
            {
                // The SAT query needs the emitter, the receptor, the total and the UUID. If it
                // succeeds, its state values override those taken from the provider; otherwise the
                // provider's values stay.
                var consultaSat = await _satConsultaService.ConsultarAsync(
                    rfcEmisor,
                    metadata.RFCReceptor,
                    totalDesdeMongo.Value,
                    dto.ComprobanteId.ToString());

                if (consultaSat.Success)
                {
                    estadoSat = consultaSat.Estado ?? estadoSat;
                    estatusCancelacion = consultaSat.EstatusCancelacion ?? estatusCancelacion;
                }

                // Confirmation is decided from the whole query result and is evaluated outside the
                // Success check.
                estaCancelada = CFDICancellationConfirmation.IsConfirmedBySat(consultaSat);
            }

            metadata.Cancelada = estaCancelada;
            // The request date is set only the first time, so a retry keeps the original request
            // time. The cancellation date is cleared while cancellation is unconfirmed.
            metadata.FechaSolicitudCancelacion ??= DateTime.UtcNow;
            metadata.FechaCancelacion = estaCancelada ? DateTime.UtcNow : null;
            metadata.MotivoCancelacion = dto.Motivo;
            // Fallback chain for the status. For example, with no estatus and an estado of
            // "Vigente", the status is "Vigente". With both null and no confirmation, it becomes
            // "Solicitud de cancelación aceptada".
            metadata.EstadoCancelacion = estatusCancelacion ?? estadoSat ?? (estaCancelada ? "Cancelado" : "Solicitud de cancelación aceptada");

            // The substitution link is written in both directions even when the cancellation is
            // still only pending.
            if (dto.Motivo == 1)
            {
                metadata.SustituidoPorComprobanteId = dto.FolioSustitucion;

                if (metadataSustitucion != null)
                {
                    metadataSustitucion.SustituyeComprobanteId = metadata.ComprobanteId;
                    context.Update(metadataSustitucion);
                }
            }

            context.Update(metadata);
            // On the unconfirmed path, only the metadata and the substitution links are saved.
            // Orders, payments and accounting are left untouched, and because Cancelada stays
            // false, a later call runs the whole flow again.
            if (!estaCancelada)
            {
                await context.SaveChangesAsync();

                // MultiFacturas respondió OK pero el SAT aún no refleja la cancelación.
                return Accepted(new CancelarCFDIResultadoDTO
                {
                    ComprobanteId = dto.ComprobanteId,
                    SolicitudAceptada = true,
                    Cancelada = false,
                    CodigoSat = codigoSat,
                    EstadoSat = estadoSat,
                    EstadoCancelacion = metadata.EstadoCancelacion,
                    Mensaje = "MultiFacturas aceptó la solicitud. La consulta de estado del SAT todavía no reporta el CFDI como cancelado.",
                    JsonEnviadoMultifacturas = solicitudCancelacion,
                    JsonRecibidoMultifacturas = FormatearJsonParaDepuracion(resultado.RawResponse)
                });
            }

            // El CFDI aceptado en una sustitución jamás debe quedar ligado a un substituye
            // históricamente cancelado.
            if (metadata.SustituyeComprobanteId.HasValue)
            {
                var comprobanteAnteriorAlta = await context.CFDImetadata
                    .FirstOrDefaultAsync(x => x.ComprobanteId == metadata.SustituyeComprobanteId.Value);

                if (comprobanteAnteriorAlta is not null)
                {
                    // The earlier invoice is passed, together with this metadata, to
                    // CFDILifecycle.DesvincularSustitucionCancelada and then marked for update.
                    CFDILifecycle.DesvincularSustitucionCancelada(comprobanteAnteriorAlta, metadata);
                    context.Update(comprobanteAnteriorAlta);
                }
            }

            // Only the first payment whose FolioFiscal is this UUID has its folio cleared.
            var pagoComplemento = await context.Pagos
                .FirstOrDefaultAsync(p => p.FolioFiscal == dto.ComprobanteId);

            if (pagoComplemento is not null)
            {
                pagoComplemento.FolioFiscal = null;
                context.Update(pagoComplemento);
            }

            var facturasOrden = await context.FacturaOrden
                .Where(f => f.FacturaId == dto.ComprobanteId)
                .ToListAsync();

            if (facturasOrden.Count > 0)
            {
                var facturaOrdenIds = facturasOrden.Select(f => f.FacturaOrdenId).ToList();

                var detallesPago = await context.DetallePago
                    .Where(d => d.FacturaOrdenId != null && facturaOrdenIds.Contains(d.FacturaOrdenId.Value))
                    .ToListAsync();

                // Maps each OrdenId to the FacturaOrdenId of the substitute invoice's row for the
                // same order. It stays empty for other reasons, so every payment detail found here
                // is unlinked. ToDictionaryAsync throws on a duplicate key, so the substitute must
                // have at most one row per order.
                var facturaOrdenDestinoPorOrdenOriginal = new Dictionary<Guid, Guid>();

                if (dto.Motivo == 1 && dto.FolioSustitucion.HasValue)
                {
                    // Los pagos pasan a la fila de la misma orden en la factura que sustituye.
                    facturaOrdenDestinoPorOrdenOriginal = await context.FacturaOrden
                        .AsNoTracking()
                        .Where(f => f.FacturaId == dto.FolioSustitucion.Value)
                        .ToDictionaryAsync(f => f.OrdenId, f => f.FacturaOrdenId);
                }

                foreach (var detalle in detallesPago)
                {
                    // For example, a detail on row A for order X moves to the substitute's row B
                    // for X if B exists, and is set to null otherwise. This re-pointing happens
                    // before the rows are removed, so no detail keeps referencing a deleted row.
                    var facturaOrdenOriginal = facturasOrden.First(f => f.FacturaOrdenId == detalle.FacturaOrdenId!.Value);

                    detalle.FacturaOrdenId = facturaOrdenDestinoPorOrdenOriginal.TryGetValue(facturaOrdenOriginal.OrdenId, out var facturaOrdenDestino)
                        ? facturaOrdenDestino
                        : null;
                }

                // The rows are removed from the database, but the in-memory list is still used
                // later to find the orders affected.
                context.FacturaOrden.RemoveRange(facturasOrden);
            }

            var ordenes = await context.Ordenes
                .Where(o => o.FacturaId == dto.ComprobanteId)
                .ToListAsync();

            // Orders that reference the invoice directly lose both the invoice id and its folio.
            foreach (var orden in ordenes)
            {
                orden.FacturaId = null;
                orden.FacturaFolio = null;
            }

            // A single save commits the unlinking together with the cancelled metadata and the
            // substitution updates.
            await context.SaveChangesAsync();

            // Keyed by OrdenId with its tenant as the value, so an order reached through both
            // kinds of link is synced only once.
            var ordenesAfectadas = new Dictionary<Guid, Guid>();
            foreach (var o in ordenes)
            {
                ordenesAfectadas[o.OrdenId] = o.InquilinoId;
            }

            // Orders linked only through the removed FacturaOrden rows are added here, and their
            // tenants are read without tracking because they are only needed for lookup.
            var ordenIdsRelacion = facturasOrden
                .Select(f => f.OrdenId)
                .Where(id => !ordenesAfectadas.ContainsKey(id))
                .Distinct()
                .ToList();

            if (ordenIdsRelacion.Count > 0)
            {
                var relacion = await context.Ordenes
                    .AsNoTracking()
                    .Where(o => ordenIdsRelacion.Contains(o.OrdenId))
                    .Select(o => new { OrdenId = o.OrdenId, InquilinoId = o.InquilinoId })
                    .ToListAsync();

                foreach (var key in relacion)
                {
                    ordenesAfectadas[key.OrdenId] = key.InquilinoId;
                }
            }

            // Each order is resynced separately. A failure does not undo the cancellation; it only
            // sets the warning header, so when several orders fail, the last message overwrites
            // the earlier ones.
            foreach (var ordenAfectada in ordenesAfectadas)
            {
                try
                {
                    await polizas.SincronizarOrdenAsync(ordenAfectada.Value, ordenAfectada.Key, _userManager.GetUserId(HttpContext.User));
                }
                catch (Exception ex)
                {
                    // La cancelación ya quedó guardada.
                    HttpContext.Response.Headers["X-Contabilidad-Warning"] = HttpContextExtensions.ValorEncabezado(ex.Message);
                }
            }

            // The final 200 falls back to "Cancelado" for EstadoSat when neither the provider nor
            // the SAT query reported a state.
            return Ok(new CancelarCFDIResultadoDTO
            {
                ComprobanteId = dto.ComprobanteId,
                SolicitudAceptada = true,
                Cancelada = true,
                CodigoSat = codigoSat,
                EstadoSat = estadoSat ?? "Cancelado",
                EstadoCancelacion = metadata.EstadoCancelacion,
                Mensaje = "CFDI cancelado correctamente.",
                JsonEnviadoMultifacturas = solicitudCancelacion,
                JsonRecibidoMultifacturas = FormatearJsonParaDepuracion(resultado.RawResponse)
            });
        }
    }
}
