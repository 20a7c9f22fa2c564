/*
 * Serves PDF and XML downloads for payments and quotations, plus stored PDFs looked up by GUID.
 * Both payment endpoints first call ObtenerPagoTimbrado, which finds the signed-in user's tenant
 * and loads the payment only if its client belongs to that tenant and it has a fiscal folio. They
 * then call ObtenerXmlPago, which reads the stamped XML from the file repository or, failing that,
 * from a MongoDB collection. The quotation endpoint does its own tenant check and loads a full
 * order graph for the report.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Reportes.PagosPdf;
using Brimezo.Server.Services.Assets;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.UploadArchivos
{
    //URL api/PDF
    [Route("api/[controller]")]
    [ApiController]
    public class PDFController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        private readonly IWebHostEnvironment env;
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Handed to the quotation report together with the database context.
        /// </summary>
        private readonly IInquilinoAssetStore _assetStore;


        public PDFController(IWebHostEnvironment env, ApplicationDbContext context, UserManager<ApplicationUser> userManager, IInquilinoAssetStore assetStore)
        {
            this.env = env;
            this.context = context;
            _userManager = userManager;
            _assetStore = assetStore;
        }
        /// <summary>
        /// Returns the payment receipt PDF by parsing the stamped XML into a CfdiPagoComprobante
        /// and rendering it. A missing XML gives 404, while unreadable XML or XML without a payment
        /// complement gives 400.
        /// </summary>
        [HttpGet("Pago/{pagoId:guid}")]
        [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
        public async Task<IActionResult> GetPago(Guid pagoId)
        {
            (Pago pago, IActionResult error) = await ObtenerPagoTimbrado(pagoId);
            if (error != null)
            {
                return error;
            }

            // The null-forgiving access holds because ObtenerPagoTimbrado returns a null error
            // only after checking FolioFiscal.HasValue.
            var uuid = pago.FolioFiscal!.Value;
            var xml = ObtenerXmlPago(uuid);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return NotFound("No se encontró el XML timbrado del pago.");
            }

            CfdiPagoComprobante comprobante;
            // Any exception thrown by the parser becomes a 400 instead of propagating.
            try
            {
                comprobante = new CfdiPagoPdfParser().Parse(xml);
            }
            catch
            {
                return BadRequest("No fue posible leer el XML timbrado del pago.");
            }

            // A missing complement and an empty payment list are both rejected before the
            // generator runs.
            if (comprobante.Pagos == null || comprobante.Pagos.Pagos.Count == 0)
            {
                return BadRequest("El XML encontrado no contiene complemento de pago.");
            }

            var pdf = new CfdiPagoPdfGenerator().Generate(comprobante);
            // The Guid is formatted in its default lowercase hyphenated form, the same one the XML
            // lookup tries first.
            var fileName = $"pago-{pago.FolioPago}-{pago.FolioFiscal.Value}.pdf";
            return File(pdf, "application/pdf", fileName);
        }

        /// <summary>
        /// Runs the same checks and lookup as GetPago but returns the XML text as UTF-8 bytes
        /// without parsing it, so it still works for XML the PDF parser cannot read.
        /// </summary>
        [HttpGet("Pago/{pagoId:guid}/xml")]
        [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
        public async Task<IActionResult> GetPagoXml(Guid pagoId)
        {
            (Pago pago, IActionResult error) = await ObtenerPagoTimbrado(pagoId);
            if (error != null)
            {
                return error;
            }

            var uuid = pago.FolioFiscal!.Value;
            var xml = ObtenerXmlPago(uuid);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return NotFound("No se encontró el XML timbrado del pago.");
            }

            var fileName = $"pago-{pago.FolioPago}-{uuid}.xml";
            return File(Encoding.UTF8.GetBytes(xml), "application/xml", fileName);
        }

        /// <summary>
        /// Returns exactly one of a payment or an error result, and callers must check the error
        /// first. The checks run in order: session, tenant, payment ownership, then stamp.
        /// </summary>
        private async Task<(Pago pago, IActionResult error)> ObtenerPagoTimbrado(Guid pagoId)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return (null, Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo"));
            }

            // The user is reloaded with Include so Inquilino is populated. A missing user or a
            // user without a tenant both get 400.
            var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            if (usercontodo?.Inquilino == null)
            {
                return (null, BadRequest("Este usuario no pertenece a ninguna empresa"));
            }

            var empresaId = usercontodo.Inquilino.InquilinoId;
            // Filtering on the client's tenant means a payment from another tenant gets the same
            // 404 as one that does not exist. AsNoTracking fits because the entity is only read.
            var pago = await context.Pagos
                .AsNoTracking()
                .Include(x => x.Cliente)
                .Where(x => x.PagoId == pagoId)
                .Where(x => x.Cliente.InquilinoId == empresaId)
                .FirstOrDefaultAsync();

            if (pago == null)
            {
                return (null, NotFound("No se encontró el pago."));
            }

            // Without a fiscal folio there is no UUID to locate the stamped XML by.
            if (!pago.FolioFiscal.HasValue)
            {
                return (null, BadRequest("Este pago todavía no tiene complemento timbrado."));
            }

            return (pago, null);
        }



        // GET api/<PDFController>/5
        [HttpGet("{id}")]
        [AllowAnonymous]
        public IActionResult Get(Guid id)
        {
            // Intentar buscar por ID
            var archivo = ArchivosRepositorio.ObtenerArchivo(id);

            // Si no se encuentra por ID, buscar por nombre "guid.pdf"
            if (archivo == null)
            {
                // The fallback looks for a file named after the GUID in its default lowercase form
                // plus ".pdf".
                archivo = ArchivosRepositorio.ObtenerArchivoPorNombre(id.ToString() + ".pdf");
            }

            if (archivo != null)
            {
                return this.File(archivo.ArchivoEnBytes, "application/pdf");
            }

            // Not finding the file by either id or name gives 400, not 404.
            return BadRequest();
        }


        [HttpGet("Cotizacion/{id}")]
        [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
        public async Task<IActionResult> GetAsync(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
            }
            // Same tenant resolution as ObtenerPagoTimbrado, done inline here.
            var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x=>x.Inquilino).FirstOrDefaultAsync();
            if (usercontodo == null || usercontodo.Inquilino==null)
            {
                return BadRequest("Este usuario no pertenece a ninguna empresa");
            }

            // The order must match both the id and the user's tenant. The Include chains load the
            // client, address, contact, buyer, payment method, payments with bank accounts and
            // details, cart items with products, and article transactions with their details for
            // the report.
            var orden = await context.Ordenes.Where(x => x.OrdenId == id).Where(x=>x.InquilinoId==usercontodo.Inquilino.InquilinoId)
                .Include(x => x.Cliente)
                .Include(x=>x.Direccion)                
                .Include(x=>x.Contacto)
                .Include(x=>x.Comprador)
                .Include(x=>x.MetododePago) 
                .Include(x => x.ListaDePagos).ThenInclude(x => x.Pago).ThenInclude(x => x.CuentasBancarias)
                .Include(x=>x.ListaDePagos).ThenInclude(x=>x.Pago).ThenInclude(x=>x.DetalledePagos)
                .Include(x=>x.Carrito).ThenInclude(x=>x.Articulos).ThenInclude(x=>x.Producto)
                .Include(x => x.ListaTransaccionesArticulos).ThenInclude(x => x.TransaccionArticulos).ThenInclude(x => x.DetalleDeTransaccionArticulos)
                .FirstOrDefaultAsync();
            if (orden != null)
            {
                // The report is built per request from the loaded order and returned as raw PDF
                // bytes.
                var cotizacion = new Reportes.PDF_Cotizacion(context, _assetStore);
                var pdf = cotizacion.Report(orden);

                return this.File(pdf, "application/pdf");
            }
            else
            {
                string message = "No se encontro la cotización";
                // A missing order or one from another tenant gives 400 with this message.
                return BadRequest(message);
            }
        }

        private string GetContentType(string path)
        {
            var types = GetMimeTypes();
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return types[ext];
        }

        private Dictionary<string, string> GetMimeTypes()
        {
            return new Dictionary<string, string>
            {
                {".txt", "text/plain"},
                        {".pdf", "application/pdf"},
                        {".doc", "application/vnd.ms-word"},
                        {".docx", "application/vnd.ms-word"},
                        {".xls", "application/vnd.ms-excel"},
                        {".png", "image/png"},
                        {".jpg", "image/jpeg"},
                        {".jpeg", "image/jpeg"},
                        {".gif", "image/gif"},
                        {".csv", "text/csv"},
                        {".xml", "application/xml"}
            };
        }

        /// <summary>
        /// Tries the repository by "&lt;uuid&gt;.xml" in lowercase, then in uppercase. A file that
        /// is found but has null or empty bytes counts as absent and falls through to MongoDB.
        /// Returns null when nothing matches, which both callers turn into a 404.
        /// </summary>
        private static string ObtenerXmlPago(Guid uuid)
        {
            var xmlName = $"{uuid}.xml";
            var xmlArchivo = ArchivosRepositorio.ObtenerArchivoPorNombre(xmlName)
                             ?? ArchivosRepositorio.ObtenerArchivoPorNombre(uuid.ToString().ToUpperInvariant() + ".xml");
            if (xmlArchivo?.ArchivoEnBytes != null && xmlArchivo.ArchivoEnBytes.Length > 0)
            {
                return Encoding.UTF8.GetString(xmlArchivo.ArchivoEnBytes);
            }

            // A new MongoDbContext is created on every call that reaches this point.
            var mongo = new MongoDbContext();
            // The default Guid format is already lowercase, so this array holds only two distinct
            // values.
            var possibleIds = new[]
            {
                uuid.ToString().ToLowerInvariant(),
                uuid.ToString().ToUpperInvariant(),
                uuid.ToString()
            };

            // Matches the stamp UUID stored at this nested path in any of the listed casings. The
            // first match is serialized back to CFDI 4.0 XML text.
            var filter = Builders<Comprobante>.Filter.In<string>("Complemento.TimbreFiscalDigital.UUID", possibleIds);
            var comprobante = mongo.XML4.Find(filter).FirstOrDefault();
            return comprobante == null ? null : SerializerCfdi40.SerializeDocument(comprobante);
        }
    }
}
