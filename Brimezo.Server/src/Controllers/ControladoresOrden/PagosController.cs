/*
 * Records and reports customer payments against orders and the invoices tied to them, scoped to
 * the signed-in user's company. Requests first resolve the company, and where needed its tax ID,
 * from the user's records. Stored invoice XML is then looked up in MongoDB by fiscal UUID, and
 * only income invoices are kept. Each order or invoice becomes a pending-payment document whose
 * paid amount is summed from the order's payment details. Accounting sync runs last, and its
 * failures become a response header instead of failing the request.
 */
using Brimezo.Server.Helpers;
using AutoMapper;
using Hangfire;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Ordenes;
using System;

#nullable disable

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public partial class PagosController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IMapper mapper;
        private readonly IFolioService folios;
        private readonly IPolizaOrdenService polizas;
        /// <summary>
        /// Built with the controller instead of injected; every stored invoice XML lookup in this
        /// class reads its XML4 collection.
        /// </summary>
        private readonly MongoDbContext db = new MongoDbContext();

        public PagosController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper, IFolioService folios, IPolizaOrdenService polizas)
        {
            this.context = context;
            _userManager = userManager;
            this.mapper = mapper;
            this.folios = folios;
            this.polizas = polizas;
        }

        private async Task SincronizarPagoContabilidad(Guid inquilinoId, Guid pagoId)
        {
            // Any exception from the accounting sync is swallowed, so a payment that was already
            // saved still returns its normal response.
            try
            {
                await polizas.SincronizarPagoAsync(inquilinoId, pagoId, _userManager.GetUserId(HttpContext.User));
            }
            catch (Exception ex)
            {
                // The error text goes into a response header for the client to show as a warning;
                // if both sync helpers fail in one request, the later message overwrites the
                // earlier one.
                HttpContext.Response.Headers["X-Contabilidad-Warning"] = HttpContextExtensions.ValorEncabezado(ex.Message);
            }
        }

        private async Task SincronizarOrdenContabilidad(Guid inquilinoId, Guid ordenId)
        {
            try
            {
                await polizas.SincronizarOrdenAsync(inquilinoId, ordenId, _userManager.GetUserId(HttpContext.User));
            }
            catch (Exception ex)
            {
                HttpContext.Response.Headers["X-Contabilidad-Warning"] = HttpContextExtensions.ValorEncabezado(ex.Message);
            }
        }

        /// <summary>
        /// Sums ImportePagado over the order's payment details, with a null ListaDePagos counting
        /// as no payments and every detail of excludePagoId left out. For an invoice, a detail
        /// counts when it names that invoice, or when it names no invoice but this order and the
        /// order has at most one invoice relation. Example: details (F1, 100) and (no invoice, 50)
        /// give 150 for F1 when relacionesOrden is 1, and 100 when it is 2. Without an invoice,
        /// only the 50 counts.
        /// </summary>
        private static decimal CalcularPagado(Orden orden, Guid? facturaOrdenId, int relacionesOrden, Guid? excludePagoId = null)
        {
            var detallesOrden = (orden.ListaDePagos ?? new List<DetallePago>())
                .Where(x => !excludePagoId.HasValue || x.PagoId != excludePagoId.Value)
                .ToList();

            if (facturaOrdenId.HasValue)
            {
                return detallesOrden
                    .Where(x =>
                        x.FacturaOrdenId == facturaOrdenId.Value ||
                        (x.FacturaOrdenId == null && x.OrdenId == orden.OrdenId && relacionesOrden <= 1))
                    .Sum(x => x.ImportePagado);
            }

            return detallesOrden
                .Where(x => x.OrdenId == orden.OrdenId && x.FacturaOrdenId == null)
                .Sum(x => x.ImportePagado);
        }

        /// <summary>
        /// Loads the user with its company to get the company id; when the session or company is
        /// missing it returns Guid.Empty plus a message for the caller to send back.
        /// </summary>
        private async Task<(Guid InquilinoId, bool EsAutorizacion, string Error)> ObtenerInquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return (Guid.Empty, true, "Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            if (usercontodo?.Inquilino == null)
            {
                return (Guid.Empty, false, "Este usuario no pertenece a ninguna empresa");
            }

            return (usercontodo.Inquilino.InquilinoId, false, null);
        }

        /// <summary>
        /// Like the company lookup, but also yields the issuer tax ID, taken from the user's linked
        /// client or else from the company's first RFC concept. A blank result stops with a
        /// message, and a found value is returned trimmed.
        /// </summary>
        private async Task<(ApplicationUser User, Guid InquilinoId, string RfcEmpresa, bool EsAutorizacion, string Error)> ObtenerContextoEmpresaAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return (null, Guid.Empty, null, true, "Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = await context.Users
                .Include(x => x.Cliente)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            if (usercontodo?.Inquilino == null)
            {
                return (null, Guid.Empty, null, false, "Este usuario no pertenece a ninguna empresa");
            }

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var rfcEmisor = usercontodo.Cliente?.Rfc;

            if (string.IsNullOrWhiteSpace(rfcEmisor))
            {
                // Used only when the client has no RFC; FirstOrDefaultAsync has no ordering, so
                // with several RFC concepts the one picked is not fixed.
                rfcEmisor = await context.Conceptos
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId && x.Tipo == TipoDeConcepto.RFC_EMISOR)
                    .Select(x => x.Valor)
                    .FirstOrDefaultAsync();
            }

            if (string.IsNullOrWhiteSpace(rfcEmisor))
            {
                return (usercontodo, inquilinoId, null, false, "No está configurado el RFC de la empresa actual");
            }

            return (usercontodo, inquilinoId, rfcEmisor.Trim(), false, null);
        }

        /// <summary>
        /// Matching is an exact string compare against the lowercased Guid text, so a stored UUID
        /// in uppercase is not found.
        /// </summary>
        private Comprobante BuscarXmlFactura(Guid facturaId)
        {
            var uuid = facturaId.ToString().ToLowerInvariant();
            var filtro = new BsonDocument("Complemento.TimbreFiscalDigital.UUID", uuid);

            return db.XML4.Find(filtro).FirstOrDefault();
        }

        private Dictionary<Guid, Comprobante> BuscarXmlFacturas(IEnumerable<Guid> facturaIds)
            => BuscarXmlFacturas(db, facturaIds);

        /// <summary>
        /// Drops empty and duplicate ids and skips the query entirely when none remain. Results are
        /// keyed by the UUID parsed back from each document, so the key does not depend on how the
        /// stored text is cased. When several documents share a UUID, the first one returned is
        /// kept.
        /// </summary>
        internal static Dictionary<Guid, Comprobante> BuscarXmlFacturas(MongoDbContext db, IEnumerable<Guid> facturaIds)
        {
            var uuids = facturaIds
                .Where(x => x != Guid.Empty)
                .Distinct()
                .Select(x => x.ToString().ToLowerInvariant())
                .ToList();

            if (!uuids.Any())
            {
                return new Dictionary<Guid, Comprobante>();
            }

            var filtro = Builders<Comprobante>.Filter.In("Complemento.TimbreFiscalDigital.UUID", uuids);

            return db.XML4.Find(filtro)
                .ToList()
                .Select(x => new { FacturaId = ObtenerUuidFactura(x), Xml = x })
                .Where(x => x.FacturaId.HasValue)
                .GroupBy(x => x.FacturaId!.Value)
                .ToDictionary(x => x.Key, x => x.First().Xml);
        }

        /// <summary>
        /// Reads only the first complement's stamp; a missing stamp or unparseable text gives null,
        /// and BuscarXmlFacturas then drops that document.
        /// </summary>
        private static Guid? ObtenerUuidFactura(Comprobante xml)
        {
            var uuidText = xml?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;

            return Guid.TryParse(uuidText, out var uuid) ? uuid : (Guid?)null;
        }

        /// <summary>
        /// Blank or null becomes an empty string, so MismoRfc treats two missing RFCs as equal.
        /// </summary>
        private static string NormalizarRfc(string rfc)
            => string.IsNullOrWhiteSpace(rfc) ? string.Empty : rfc.Trim().ToUpperInvariant();

        private static bool MismoRfc(string primero, string segundo)
            => NormalizarRfc(primero) == NormalizarRfc(segundo);

        /// <summary>
        /// Serie "A" and folio "12" give "A-12". With only one of them present, that one is
        /// returned, and with neither the result is null or empty, so callers fall back to the
        /// order's folio.
        /// </summary>
        private static string ObtenerFolioXml(Comprobante xml)
        {
            var serie = xml?.Serie?.Trim();
            var folio = xml?.Folio?.Trim();

            if (!string.IsNullOrWhiteSpace(serie) && !string.IsNullOrWhiteSpace(folio))
            {
                return $"{serie}-{folio}";
            }

            return string.IsNullOrWhiteSpace(folio) ? serie : folio;
        }

        /// <summary>
        /// A blank filter matches every invoice; otherwise any case-insensitive substring hit on
        /// folio, serie, issuer or receiver RFC and name, or the first stamp UUID is enough.
        /// </summary>
        private static bool FacturaCoincide(Comprobante xml, string filtro)
        {
            if (string.IsNullOrWhiteSpace(filtro))
            {
                return true;
            }

            return xml?.Folio?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Serie?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Emisor?.Rfc?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Emisor?.Nombre?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Receptor?.Rfc?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Receptor?.Nombre?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true ||
                   xml?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Drops only relations whose XML was found and whose type is set to something other than
        /// "I". Relations without XML or without a type stay in the list, and a null input gives an
        /// empty list.
        /// </summary>
        private static List<FacturaOrden> FiltrarRelacionesIngreso(IEnumerable<FacturaOrden> relaciones, Dictionary<Guid, Comprobante> xmlsPorFactura)
            => (relaciones ?? Enumerable.Empty<FacturaOrden>())
                .Where(r =>
                {
                    if (xmlsPorFactura.TryGetValue(r.FacturaId, out var xml) && !string.IsNullOrWhiteSpace(xml?.TipoDeComprobante))
                    {
                        return xml.TipoDeComprobante == "I";
                    }

                    return true;
                })
                .ToList();

        private static DocumentoPendientePagoDTO CrearDocumentoPendiente(
            Orden orden,
            FacturaOrden relacion,
            int relacionesOrden,
            Comprobante facturaXml = null,
            Guid? excludePagoId = null)
        {
            // The invoice's own total is used only when both the relation and its XML exist;
            // otherwise the order total is converted to decimal.
            var total = relacion != null && facturaXml != null
                ? facturaXml.Total
                : Convert.ToDecimal(orden.Total);

            var pagado = CalcularPagado(orden, relacion?.FacturaOrdenId, relacionesOrden, excludePagoId);

            // Pendiente is not clamped, so overpayment shows as a negative amount. FacturaId comes
            // from the relation when there is one and from the order otherwise.
            return new DocumentoPendientePagoDTO
            {
                OrdenId = orden.OrdenId,
                FacturaOrdenId = relacion?.FacturaOrdenId,
                FacturaId = relacion != null ? relacion.FacturaId : orden.FacturaId,
                FolioOrden = orden.FolioOrden,
                FacturaFolio = relacion == null ? orden.FacturaFolio : (ObtenerFolioXml(facturaXml) ?? orden.FacturaFolio),
                ClienteId = orden.ClienteId,
                ClienteNombre = orden.Cliente?.Nombre,
                Total = total,
                Pagado = pagado,
                Pendiente = total - pagado
            };
        }
    }
}
