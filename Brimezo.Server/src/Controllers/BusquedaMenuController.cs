/*
 * Answers an administrator's quick search by resolving the caller's tenant, normalizing the query
 * once, and then running four searches in a fixed order: products, customers/suppliers and
 * orders/quotes through Entity Framework, and stored invoices through MongoDB. Each search returns
 * at most three entries, so at most twelve candidates reach the final step, which keeps the first
 * entry per Href and cuts the list to eight. Because of this, earlier sections win the limited
 * slots. The invoice step first works out the company's tax ID. A failure there is logged and
 * skipped, unless the client aborted the request. Every query uses the request's cancellation
 * token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System.Text.RegularExpressions;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class BusquedaMenuController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ILogger<BusquedaMenuController> logger;

        /// <summary>
        /// Created with each controller instance instead of being injected; only BuscarFacturas
        /// reads it.
        /// </summary>
        private readonly MongoDbContext mongo = new MongoDbContext();

        public BusquedaMenuController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<BusquedaMenuController> logger)
        {
            this.context = context;
            this.userManager = userManager;
            this.logger = logger;
        }

        [HttpGet]
        public async Task<ActionResult<List<BusquedaMenuDTO>>> Get([FromQuery] string buscar)
        {
            // Queries with fewer than two non-space characters return an empty list before any
            // database access, e.g. " a " trims to length 1.
            if (string.IsNullOrWhiteSpace(buscar) || buscar.Trim().Length < 2)
            {
                return new List<BusquedaMenuDTO>();
            }

            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user is null)
            {
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            // Reloads the user with the Inquilino and Cliente navigations, because
            // ObtenerInquilinoActualId and ObtenerRfcEmpresa read them.
            var usercontodo = await (from x in context.Users
                                     where x.Id == user.Id
                                     select x).Include(x => x.Inquilino).Include(x => x.Cliente).FirstOrDefaultAsync(HttpContext.RequestAborted);

            if (usercontodo is null)
            {
                return Unauthorized("Sesion invalida, favor de iniciar sesion de nuevo");
            }

            var inquilinoId = ObtenerInquilinoActualId(usercontodo.Inquilino?.InquilinoId);
            if (inquilinoId is null)
            {
                return BadRequest("Este usuario no pertenece a ninguna empresa");
            }

            // The length check ran on the raw text, so the filter can end up shorter than two
            // characters: "orden 5" becomes "5".
            var filtro = NormalizarBusqueda(buscar);
            var resultados = new List<BusquedaMenuDTO>();

            // Insertion order sets priority for the eight-item cap below: products first, invoices
            // last.
            resultados.AddRange(await BuscarProductos(inquilinoId.Value, filtro));
            resultados.AddRange(await BuscarClientes(inquilinoId.Value, filtro));
            resultados.AddRange(await BuscarOrdenes(inquilinoId.Value, filtro));

            try
            {
                // Resolving the tax ID is inside the try as well, so a failure there also drops
                // only the invoices.
                var rfcEmpresa = await ObtenerRfcEmpresa(inquilinoId.Value, usercontodo);
                resultados.AddRange(await BuscarFacturas(rfcEmpresa, filtro));
            }
            catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "No fue posible incluir facturas en la busqueda global del inquilino {InquilinoId}", inquilinoId.Value);
            }

            // GroupBy keeps groups in first-appearance order, and First keeps the earliest entry.
            // With three hits in every section, the result is three products, three customers and
            // two orders, and no invoices.
            return resultados
                .GroupBy(x => x.Href)
                .Select(x => x.First())
                .Take(8)
                .ToList();
        }

        private async Task<List<BusquedaMenuDTO>> BuscarOrdenes(Guid inquilinoId, string filtro)
        {
            // Numeric fields are matched as text, so the filter "12" hits folio 120 or 312. Text
            // fields are lowercased to compare with the already-lowercased filter. Newest comes
            // first, using the order date, then the quote date, then the creation date. The title
            // shows the order folio once Aceptada is set, otherwise the quote folio.
            var ordenes = await context.Ordenes
                .AsNoTracking()
                .Include(x => x.Cliente)
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x =>
                    x.OrdenId.ToString().Contains(filtro) ||
                    x.FolioOrden.ToString().Contains(filtro) ||
                    x.FolioCotizacion.ToString().Contains(filtro) ||
                    (x.FacturaFolio ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Cliente.Nombre ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Cliente.Razon_social ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Cliente.Rfc ?? string.Empty).ToLower().Contains(filtro))
                .OrderByDescending(x => x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion)
                .Take(3)
                .Select(x => new BusquedaMenuDTO
                {
                    Titulo = x.Aceptada
                        ? $"Orden #{x.FolioOrden} - {x.Cliente.Nombre}"
                        : $"Cotización #{x.FolioCotizacion} - {x.Cliente.Nombre}",
                    Href = $"orden-detalles/{x.OrdenId}",
                    Seccion = "Ordenes",
                    Icono = "fas fa-file-invoice"
                })
                .ToListAsync(HttpContext.RequestAborted);

            return ordenes;
        }

        private async Task<List<BusquedaMenuDTO>> BuscarClientes(Guid inquilinoId, string filtro)
        {
            // Matches any of five contact fields case-insensitively and takes the first three by
            // name. The section label is the ClienteProveedor value as text, so customers and
            // suppliers are listed under different sections.
            var clientes = await context.Clientes
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x =>
                    (x.Nombre ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Razon_social ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Rfc ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Email ?? string.Empty).ToLower().Contains(filtro) ||
                    (x.Celular ?? string.Empty).ToLower().Contains(filtro))
                .OrderBy(x => x.Nombre)
                .Take(3)
                .Select(x => new BusquedaMenuDTO
                {
                    Titulo = x.Nombre,
                    Href = $"detalles-cliente/{x.ClienteId}",
                    Seccion = x.ClienteProveedor.ToString(),
                    Icono = "fas fa-users"
                })
                .ToListAsync(HttpContext.RequestAborted);

            return clientes;
        }

        /// <summary>
        /// A parseable InquilinoId claim in the token wins over the stored tenant. A missing or
        /// malformed claim falls back to the stored value, which may itself be null.
        /// </summary>
        private Guid? ObtenerInquilinoActualId(Guid? inquilinoAnterior)
        {
            var inquilinoClaim = HttpContext.User.FindFirst("InquilinoId")?.Value;

            if (!Guid.TryParse(inquilinoClaim, out var inquilinoTokenId))
            {
                return inquilinoAnterior;
            }

            return inquilinoTokenId;
        }

        private async Task<string> ObtenerRfcEmpresa(Guid inquilinoId, ApplicationUser usuario)
        {
            // Tries three sources in turn: the tenant's configured RfcEmpresa concept, then the
            // Clientes row whose ClienteId equals the tenant id, then the user's own Cliente.
            var rfcConfigurado = await context.Conceptos
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.Tipo == TipoDeConcepto.RFC_EMISOR)
                .Select(x => x.Valor)
                .FirstOrDefaultAsync(HttpContext.RequestAborted);

            if (string.IsNullOrWhiteSpace(rfcConfigurado))
            {
                rfcConfigurado = await context.Clientes
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == inquilinoId)
                    .Select(x => x.Rfc)
                    .FirstOrDefaultAsync(HttpContext.RequestAborted);
            }

            // The tenant check keeps a Cliente belonging to another tenant from supplying the tax
            // ID.
            if (string.IsNullOrWhiteSpace(rfcConfigurado) && usuario.Cliente?.InquilinoId == inquilinoId)
            {
                rfcConfigurado = usuario.Cliente.Rfc;
            }

            // Returns null when no source produced a value.
            return rfcConfigurado?.Trim();
        }

        private async Task<List<BusquedaMenuDTO>> BuscarFacturas(string rfcEmpresa, string filtro)
        {
            // Having no company tax ID means no invoice results; it is not an error.
            if (string.IsNullOrWhiteSpace(rfcEmpresa))
            {
                return [];
            }

            // Uppercased because the issuer and receiver RFCs below are compared by exact
            // equality.
            var rfcEmpresaNormalizado = rfcEmpresa.Trim().ToUpperInvariant();
            // Escaping makes characters such as "." or "(" match literally, and "i" makes the
            // match case-insensitive.
            var patron = new BsonRegularExpression(Regex.Escape(filtro), "i");
            var builder = Builders<Comprobante>.Filter;

            // An invoice must involve the company as issuer or receiver, and also match the text
            // in at least one of the fields below.
            var filtroEmpresa = builder.Or(
                builder.Eq("Emisor.Rfc", rfcEmpresaNormalizado),
                builder.Eq("Receptor.Rfc", rfcEmpresaNormalizado));

            var filtroTexto = builder.Or(
                builder.Regex("Serie", patron),
                builder.Regex("Folio", patron),
                builder.Regex("Emisor.Rfc", patron),
                builder.Regex("Emisor.Nombre", patron),
                builder.Regex("Receptor.Rfc", patron),
                builder.Regex("Receptor.Nombre", patron),
                builder.Regex("Complemento.TimbreFiscalDigital.UUID", patron));

            // Returns the three most recent matches by Fecha.
            var facturas = await mongo.XML4.Find(builder.And(filtroEmpresa, filtroTexto))
                .SortByDescending(x => x.Fecha)
                .Limit(3)
                .ToListAsync(HttpContext.RequestAborted);

            // An invoice without a stamp UUID produces an Href ending in "/", which the Where
            // removes, so fewer than three entries can come back.
            return facturas
                .Select(x => new BusquedaMenuDTO
                {
                    Titulo = $"Factura {ObtenerFolioFactura(x)}",
                    Href = $"factura-detalle/{ObtenerUuidFactura(x)}",
                    Seccion = "Facturas",
                    Icono = "fas fa-file-invoice-dollar"
                })
                .Where(x => !x.Href.EndsWith("/"))
                .ToList();
        }

        private async Task<List<BusquedaMenuDTO>> BuscarProductos(Guid inquilinoId, string filtro)
        {
            // An empty token list stops the search before any query runs.
            var terminos = BusquedaProductos.Tokenizar(filtro);
            if (terminos.Count == 0)
            {
                return [];
            }

            var queryProductos = BusquedaProductos.Filtrar(
                context.Productos
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId),
                terminos);

            // Every matching candidate is loaded and ranked in memory, so the cap of three applies
            // only after Ordenar.
            var productos = await queryProductos
                .Select(x => new ProductoBusquedaCandidato
                {
                    ProductoId = x.ProductoId,
                    Nombre = x.Nombre,
                    NombreCorto = x.NombreCorto,
                    Descripcion = x.Descripcion,
                    CodigoSKU = x.CodigoSKU,
                    CodigoBarras = x.CodigoBarras
                })
                .ToListAsync(HttpContext.RequestAborted);

            if (productos.Count == 0)
            {
                return [];
            }

            // Sales figures are requested only for the loaded candidate ids and feed the ranking.
            var ventas = await BusquedaProductos.ObtenerVentasAsync(
                context,
                inquilinoId,
                productos.Select(x => x.ProductoId).ToList(),
                HttpContext.RequestAborted);

            return BusquedaProductos.Ordenar(productos, terminos, ventas)
                .Take(3)
                .Select(x => new BusquedaMenuDTO
                {
                    Titulo = x.Nombre,
                    Href = $"detalles-producto/{x.ProductoId.ToString()}",
                    Seccion = "Productos",
                    Icono = "fas fa-archive"
                })
                .ToList();
        }

        /// <summary>
        /// Strips one leading keyword that is followed by a space, a colon or "#", e.g. "folio:A12"
        /// becomes "a12". A bare keyword is kept as the search text. For "#", only the separated
        /// forms are stripped, so "# 15" becomes "15" but "#15" stays "#15". "facturas 12" fails
        /// the "factura " test at the "s" and is then stripped by "facturas".
        /// </summary>
        private static string NormalizarBusqueda(string buscar)
        {
            var normalizado = (buscar ?? string.Empty).Trim().ToLower();
            string[] prefijos =
            [
                "factura",
                "facturas",
                "orden",
                "ordenes",
                "órdenes",
                "cliente",
                "clientes",
                "cotizacion",
                "cotización",
                "cotizaciones",
                "#",
                "folio"
            ];

            foreach (var prefijo in prefijos)
            {
                if (normalizado == prefijo)
                {
                    return normalizado;
                }

                if (normalizado.StartsWith(prefijo + " "))
                {
                    return normalizado[(prefijo.Length + 1)..].Trim();
                }

                if (normalizado.StartsWith(prefijo + ":"))
                {
                    return normalizado[(prefijo.Length + 1)..].Trim();
                }

                if (normalizado.StartsWith(prefijo + "#"))
                {
                    return normalizado[(prefijo.Length + 1)..].Trim();
                }
            }

            return normalizado;
        }

        /// <summary>
        /// Gives "Serie-Folio" when both are present. Otherwise it gives the folio, then the serie,
        /// then the UUID. For example, serie "A" with a blank folio gives "A".
        /// </summary>
        private static string ObtenerFolioFactura(Comprobante factura)
        {
            var serie = factura?.Serie?.Trim();
            var folio = factura?.Folio?.Trim();

            if (!string.IsNullOrWhiteSpace(serie) && !string.IsNullOrWhiteSpace(folio))
            {
                return $"{serie}-{folio}";
            }

            return string.IsNullOrWhiteSpace(folio) ? serie ?? ObtenerUuidFactura(factura) : folio;
        }

        /// <summary>
        /// Reads only the first Complemento entry, and yields null when any link in the chain is
        /// missing.
        /// </summary>
        private static string? ObtenerUuidFactura(Comprobante? factura)
        {
            return factura?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;
        }
    }
}
