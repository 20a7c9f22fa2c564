/*
 * Recomputes the taxes frozen on each line of a tenant's sales order from the current tax rows of
 * its products, and returns a per-line before/after report. The flow is: resolve the user and
 * tenant, load the order with its lines, products and existing tax rows, then find the order's
 * valid stamped invoices and their income totals. Next it rewrites each line's taxes in memory and
 * decides whether the new total still matches an invoice. Only when `aplicar` is set and nothing
 * blocks does it persist the changes and sync accounting. Tracked lines are mutated even in
 * preview, but `SaveChangesAsync` is reached only on the apply path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Org.BouncyCastle.Asn1.X500;
using Brimezo.Server.Contexts;
using Brimezo.Server.Hubs;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Serilog.Parsing;
using Hangfire;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Ordenes;
using SkiaSharp;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tls;
using MongoDB.Bson;
using QRCoder;
using static Brimezo.Shared.Impuestos.CalculadoraImpuestos;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {
        /// <summary>
        /// With `aplicar` false the call is a preview, and the same report is returned without
        /// saving anything.
        /// </summary>
        [Route("RecongelarImpuestos/{id}")]
        [HttpPost]
        public async Task<ActionResult<RecongelarImpuestosResultDTO>> PostRecongelarImpuestos(Guid id, [FromQuery] bool aplicar = false)
        {
            ApplicationUser? user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            // Reloads the user with the `Inquilino` navigation, because the tenant id is needed to
            // scope the order query and the accounting sync.
            ApplicationUser? usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }
            // The tenant filter means an order id from another company yields NotFound. Both
            // Include chains are needed: `Producto` supplies the report name, and `ListaImpuestos`
            // supplies the existing rows that are removed when applying.
            Orden orden = await context.Ordenes
                .Include(x => x.Carrito)
                .ThenInclude(x => x.Articulos)
                .ThenInclude(x => x.Producto)
                .Include(x => x.Carrito)
                .ThenInclude(x => x.Articulos)
                .ThenInclude(x => x.ListaImpuestos)
                .FirstOrDefaultAsync(x => x.OrdenId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (orden == null)
            {
                return NotFound();
            }

            if (orden.Cancelada)
            {
                return BadRequest("La orden está cancelada; no tiene caso re-tasarla.");
            }

            // A null cart or null article list becomes an empty list. Ordering by `NumeroDeLinea`
            // keeps report rows in line order.
            var lineas = orden.Carrito?.Articulos?.OrderBy(x => x.NumeroDeLinea).ToList()
                         ?? new System.Collections.Generic.List<ArticuloCarrito>();
            if (lineas.Count == 0)
            {
                return BadRequest("La orden no tiene artículos.");
            }

            // Bloqueo fiscal: si la orden tiene una factura VIGENTE (FacturaOrden o Factura.OrdenId
            // legado), congelar impuestos cambia el Total y partiría el cuadre con el CFDI
            // timbrado.
            var idsFacturas = await context.FacturaOrden.AsNoTracking()
                .Where(f => f.OrdenId == id && f.Comentarios == null)
                .Select(f => f.FacturaId)
                .ToListAsync();
            // A legacy `FacturaId` equal to `Guid.Empty` counts as no invoice. `Distinct` drops
            // the duplicate when both sources name the same invoice.
            if (orden.FacturaId is { } facturaLegadoId && facturaLegadoId != Guid.Empty)
            {
                idsFacturas.Add(facturaLegadoId);
            }
            idsFacturas = idsFacturas.Distinct().ToList();

            bool facturada = false;
            List<decimal> totalesIngresosVigentes = new();
            if (idsFacturas.Count > 0)
            {
                // Invoices whose CFDI metadata is marked cancelled are excluded. The order counts
                // as invoiced if any id remains.
                var canceladas = (await context.CFDImetadata.AsNoTracking()
                    .Where(m => idsFacturas.Contains(m.ComprobanteId) && m.Cancelada)
                    .Select(m => m.ComprobanteId)
                    .ToListAsync()).ToHashSet();
                var ids = idsFacturas.Where(f => !canceladas.Contains(f)).ToList();
                facturada = ids.Count > 0;
                // Only income comprobantes (`"I"`) contribute totals. If no XML is found the list
                // stays empty, which later triggers the "CFDI not found" block.
                totalesIngresosVigentes = PagosController.BuscarXmlFacturas(mongo, ids).Values
                    .Where(x => x.TipoDeComprobante == "I")
                    .Select(x => x.Total)
                    .ToList();
            }

            var idsProductos = lineas.Select(l => l.ProductoId).Distinct().ToList();
            // A single query loads the tax rows for all products, grouped by product. A product
            // with no rows has no dictionary key.
            var configPorProducto = (await context.ImpuestoProducto.AsNoTracking()
                    .Include(x => x.Impuesto)
                    .Where(x => idsProductos.Contains(x.ProductoId))
                .ToListAsync())
                .GroupBy(x => x.ProductoId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // `PagosRegistrados` only counts payment details for the report and plays no part in
            // blocking.
            var resultado = new RecongelarImpuestosResultDTO
            {
                PagosRegistrados = await context.DetallePago.CountAsync(d => d.OrdenId == id),
                Aplicado = aplicar,
            };

            foreach (var linea in lineas)
            {
                var fila = new RecongelarImpuestosLineaDTO
                {
                    Producto = linea.Producto?.Nombre,
                    Cantidad = linea.Cantidad,
                    PrecioSinImpuestos = linea.PrecioSinImpuestos,
                    PrecioConAntes = linea.PrecioConImpuestos,
                    TotalAntes = linea.Total,
                };

                // On a missing key `configuraciones` is null. An empty result from
                // `CongelarDesdeProducto` is treated as "no configuration".
                configPorProducto.TryGetValue(linea.ProductoId, out var configuraciones);
                var congelados = CongelarDesdeProducto(linea.PrecioSinImpuestos, linea.Cantidad, configuraciones);
                fila.TieneConfiguracion = congelados.Count > 0;

                // Existing tax rows are marked for deletion only when applying. They are deleted
                // in the same `SaveChangesAsync` that inserts the replacements.
                if (aplicar && linea.ListaImpuestos != null && linea.ListaImpuestos.Count > 0)
                {
                    context.ArticuloCarritoImpuestos.RemoveRange(linea.ListaImpuestos);
                }

                if (congelados.Count > 0)
                {
                    foreach (var nuevo in congelados)
                    {
                        // Links each new tax row to its cart line so the insert below attaches it
                        // correctly.
                        nuevo.ArticuloCarritoId = linea.ArticuloCarritoId;
                    }
                    linea.ListaImpuestos = congelados;
                    // `ImporteImpuestos` is the net tax for the whole line (price times quantity).
                    // `PrecioConImpuestos` is the per-unit price.
                    linea.ImporteImpuestos = ImporteNetoLinea(linea.PrecioSinImpuestos, linea.Cantidad, congelados);
                    linea.PrecioConImpuestos = PrecioUnitarioConImpuestos(linea.PrecioSinImpuestos, congelados);
                }
                else
                {
                    // Without configuration the line loses its tax list and amount, and its price
                    // with taxes is recomputed by `CorregirPrecioConImpuestos`.
                    resultado.LineasSinConfiguracion++;
                    linea.ListaImpuestos = null;
                    linea.ImporteImpuestos = null;
                    CorregirPrecioConImpuestos(linea);
                }

                fila.PrecioConDespues = linea.PrecioConImpuestos;
                // `Total` is read after the line was rewritten, so it reflects the new taxes.
                fila.TotalDespues = linea.Total;
                resultado.Lineas.Add(fila);
                resultado.TotalAntes += fila.TotalAntes;
                resultado.TotalDespues += fila.TotalDespues;
            }

            if (facturada)
            {
                // Prefers the invoice total that equals the new total, otherwise the first one.
                // Example: totals [1160, 500] with a new total of 500 gives 500, and with 1200
                // gives 1160.
                resultado.TotalFacturaVigente = totalesIngresosVigentes.Count == 0
                    ? null
                    : (totalesIngresosVigentes.Contains(resultado.TotalDespues)
                        ? resultado.TotalDespues
                        : totalesIngresosVigentes[0]);
                // Exact decimal comparison: a new total of 1160.01 against an invoice of 1160.00
                // does not match. An unchanged order total always passes, even if individual lines
                // changed.
                var cuadra = resultado.TotalDespues == resultado.TotalAntes
                             || totalesIngresosVigentes.Contains(resultado.TotalDespues);
                if (!cuadra)
                {
                    resultado.BloqueoAplicar = totalesIngresosVigentes.Count == 0
                        ? "La orden tiene factura ligada pero no se encontró el CFDI para verificar que el nuevo total cuadre. Cancela la factura antes de re-tasar."
                        : $"El nuevo total {resultado.TotalDespues:C2} no cuadra con la factura timbrada de {resultado.TotalFacturaVigente:C2}. Cancela la factura antes de re-tasar, para que el total siga cuadrando con el CFDI.";
                }
            }

            // A preview still returns the report with `BloqueoAplicar` filled in. Only the apply
            // path is rejected.
            if (aplicar && resultado.BloqueoAplicar != null)
            {
                return BadRequest(resultado.BloqueoAplicar);
            }

            if (aplicar)
            {
                // Lines left with a null list get no inserts, so their old rows are simply
                // deleted.
                foreach (var linea in lineas)
                {
                    if (linea.ListaImpuestos != null)
                    {
                        context.ArticuloCarritoImpuestos.AddRange(linea.ListaImpuestos);
                    }
                }
                await context.SaveChangesAsync();
                // Accounting sync runs after saving so it works from the persisted taxes.
                await SincronizarOrdenContabilidad(usercontodo.Inquilino.InquilinoId, id);
            }

            return resultado;
        }
    }
}
