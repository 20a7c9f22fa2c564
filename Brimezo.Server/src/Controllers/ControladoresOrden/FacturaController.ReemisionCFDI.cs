/*
 * Handles a signed-in user's request to reissue an issued CFDI. It resolves the user's tenant,
 * loads the invoice metadata, and requires the issuer RFC to match the tenant's type-32 concept
 * value. It then finds the linked sales order and hands off to SolicitarFacturacion, marking the
 * old invoice as the one being replaced.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Newtonsoft.Json;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using SkiaSharp;
using z =iTextSharp.text;
using IText = iTextSharp.text;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class FacturaController : ControllerBase
    {
        /// <summary>
        /// Each member has an explicit number, so a stored or serialized integer keeps its meaning
        /// even if members are reordered.
        /// </summary>
        public enum TipoComplemento
        {
            Ingreso = 0,
            Nomina = 1,
            Hotel = 2,
            Pago = 3,
            NotaCredito = 4
        }

        [HttpPost("ReemitirCFDI")]
        [HttpPost("SolicitarReemision")]
        public async Task<ActionResult<Guid>> SolicitudReemisionCFDI([FromBody] SolicitudReemisionCFDIRequest request)
        {
            // Rejects a missing body or empty UUID before any database query runs.
            if (request == null || request.ComprobanteId == Guid.Empty)
                return BadRequest("Debe indicar el UUID del CFDI a reemitir.");
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo.");
            // Projects only InquilinoId, so a user with no tenant yields null rather than an empty
            // object.
            var inquilino = await context.Users.AsNoTracking().Where(x => x.Id == user.Id && x.Inquilino != null).Select(x => new { x.Inquilino.InquilinoId }).FirstOrDefaultAsync();
            if (inquilino == null)
                return BadRequest("El usuario no pertenece a una empresa.");
            // The lookup uses only the UUID, so ownership is checked separately below.
            var cfdi = await context.CFDImetadata.AsNoTracking().FirstOrDefaultAsync(x => x.ComprobanteId == request.ComprobanteId);
            if (cfdi == null)
                return NotFound("No se encontró el CFDI que se desea reemitir.");
            var concepto = await context.Conceptos.AsNoTracking().Where(x => x.InquilinoId == inquilino.InquilinoId && (int)x.Tipo == 32).Select(x => x.Valor).FirstOrDefaultAsync();
            // A blank or missing configured value rejects every request. Matching ignores case, so
            // "abc010101xyz" matches "ABC010101XYZ".
            if (string.IsNullOrWhiteSpace(concepto) || !string.Equals(cfdi.RFCEmisor, concepto, StringComparison.OrdinalIgnoreCase))
                return BadRequest("El CFDI no fue emitido por esta empresa.");
            // The order stored on the metadata wins, and the FacturaOrden link is consulted only
            // when it is empty.
            var ordenId = cfdi.OrdenVentaId ?? Guid.Empty;
            if (ordenId == Guid.Empty)
                ordenId = await context.FacturaOrden.AsNoTracking().Where(x => x.FacturaId == request.ComprobanteId).Select(x => x.OrdenId).FirstOrDefaultAsync();
            if (ordenId == Guid.Empty)
                return BadRequest("El CFDI no está vinculado a una orden de venta y no se puede reemitir automáticamente.");
            // The response from SolicitarFacturacion, success or error, is returned unchanged.
            return await Facturacion(new SolicitudFacturaRequest { OrdenId = ordenId, SustituyeComprobanteId = cfdi.ComprobanteId });
        }
    }
}
