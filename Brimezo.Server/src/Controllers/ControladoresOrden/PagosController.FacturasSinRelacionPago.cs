/*
 * Lists the current company's issued invoices that no payment order has yet claimed. It resolves
 * the company context, then loads that tenant's clients from EF Core and the invoice IDs already
 * tied to its orders. It then reads the company's issued documents from MongoDB and matches each
 * one to a client by receiver RFC. Each document must also pass the optional text filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Hubs;
using Brimezo.Server.Services;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        /// <summary>
        /// Every filter step runs in memory over all of the company's documents, and only
        /// afterwards is the list sorted and cut to 50.
        /// </summary>
        [HttpGet("facturas-sin-relacion-pago")]
        [HttpGet("facturas-sin-relacion")]
        public async Task<ActionResult<List<FacturaSinRelacionPagoDTO>>> ObtenerFacturasSinRelacionPago(
            [FromQuery] Guid? clienteId = null,
            [FromQuery] string? buscar = null)
        {
            var contextoEmpresa = await ObtenerContextoEmpresaAsync();
            // An error is either an authorization failure, which returns 401, or any other
            // failure, which returns 400.
            if (!string.IsNullOrWhiteSpace(contextoEmpresa.Error))
            {
                return contextoEmpresa.EsAutorizacion
                    ? Unauthorized(contextoEmpresa.Error)
                    : BadRequest(contextoEmpresa.Error);
            }

            var clientesQuery = context.Clientes
                .AsNoTracking()
                .Where(x => x.InquilinoId == contextoEmpresa.InquilinoId);

            if (clienteId.HasValue)
                clientesQuery = clientesQuery.Where(x => x.ClienteId == clienteId.Value);

            var clientes = await clientesQuery.ToListAsync();

            // A client ID that matches no client of this tenant is rejected and never produces an
            // empty list.
            if (clienteId.HasValue && !clientes.Any())
                return BadRequest("El cliente seleccionado no pertenece a la empresa actual");

            // Keys are the NormalizarRfc values, and clients with a blank RFC are skipped. When
            // two clients share a key, only the first one loaded is kept.
            var clientePorRfc = clientes
                .Where(x => !string.IsNullOrWhiteSpace(x.Rfc))
                .GroupBy(x => NormalizarRfc(x.Rfc))
                .ToDictionary(x => x.Key, x => x.First());

            // Without any keyed client, no document could match, so the MongoDB read is skipped.
            if (!clientePorRfc.Any())
                return new List<FacturaSinRelacionPagoDTO>();

            // These are the invoice IDs that are linked to any order belonging to this tenant.
            var facturasYaEnOrdenMongo = await context.FacturaOrden
                .AsNoTracking()
                .Where(x => context.Ordenes.Any(o =>
                    o.OrdenId == x.OrdenId &&
                    o.InquilinoId == contextoEmpresa.InquilinoId))
                .Select(x => x.FacturaId)
                .ToListAsync();

            var facturasYaRelacionadas = facturasYaEnOrdenMongo.ToHashSet();
            var busquedaNormalizada = buscar?.Trim();

            var comprobantesMongo = db.XML4
                .Find(x => x.Emisor.Rfc == contextoEmpresa.RfcEmpresa)
                .ToList();

            var facturasSinRelacion = new List<FacturaSinRelacionPagoDTO>();

            foreach (var comprobante in comprobantesMongo)
            {
                var uuidFactura = ObtenerUuidFactura(comprobante);
                // Documents without a UUID cannot be identified, so they are excluded.
                if (uuidFactura == null || facturasYaRelacionadas.Contains(uuidFactura.Value))
                    continue;

                // The receiver must be one of the selected clients. When clienteId is set, this
                // limits results to that single client.
                if (!clientePorRfc.TryGetValue(NormalizarRfc(comprobante.Receptor?.Rfc), out var cliente))
                    continue;

                // With no search text, the name checks use Contains(""), which is true for any
                // non-null Nombre or Razon_social. For example, a client named "Acme" passes even
                // if FacturaCoincide returns false.
                if (!FacturaCoincide(comprobante, busquedaNormalizada) &&
                    !(cliente.Nombre?.Contains(busquedaNormalizada ?? string.Empty, StringComparison.OrdinalIgnoreCase) ?? false) &&
                    !(cliente.Razon_social?.Contains(busquedaNormalizada ?? string.Empty, StringComparison.OrdinalIgnoreCase) ?? false))
                    continue;

                facturasSinRelacion.Add(new FacturaSinRelacionPagoDTO
                {
                    FacturaId = uuidFactura.Value,
                    Serie = comprobante.Serie,
                    Folio = comprobante.Folio,
                    Fecha = comprobante.Fecha,
                    Total = comprobante.Total,
                    EmisorRfc = comprobante.Emisor?.Rfc,
                    EmisorNombre = comprobante.Emisor?.Nombre,
                    ReceptorRfc = comprobante.Receptor?.Rfc,
                    ReceptorNombre = comprobante.Receptor?.Nombre,
                    ClienteId = cliente.ClienteId,
                    ClienteNombre = cliente.Nombre
                });
            }

            // Sorting newest first before Take keeps the 50 most recent matches.
            return facturasSinRelacion
                .OrderByDescending(x => x.Fecha)
                .Take(50)
                .ToList();
        }
    }
}
