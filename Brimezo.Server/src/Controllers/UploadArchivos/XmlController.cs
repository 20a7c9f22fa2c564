/*
 * Serves CFDI comprobantes stored in the MongoDB XML4 collection, using the relational context for
 * users, tenants, orders and links between invoices and orders. Read and delete requests first
 * find the document by its lowercased UUID and then pass it through ComprobanteDelUsuario, which
 * grants access by RFC or by an order of the caller's tenant. The paged listing builds a Mongo
 * filter from either an order id or the user's RFC, adds search tokens and sorting, and returns
 * slimmed copies. GetGenerarOrden turns a comprobante into cliente, productos, carrito, orden and
 * CFDImetadata rows and saves them in one call. ExportarFacturasMensuales zips one month of
 * serialized XMLs into a download.
 */
using Brimezo.Server.Helpers;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ImpuestoCatalogo = Brimezo.Shared.Models.ConfigProducto.Impuesto;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimezo.Client.Helpers;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Server.Controllers.UploadArchivos
{

    /// <summary>
    /// API controller at api/Xml. The routes here combine the relational ApplicationDbContext and
    /// the MongoDbContext held in db.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class XmlController : ControllerBase
    {
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ApplicationDbContext context;

        private readonly IAjustesdelSistema _ajustesdelSistema;
        private readonly IInventarioService _inventario;
        private readonly IFolioService _folios;

        /// <summary>
        /// A fresh MongoDbContext is created with each controller instance rather than injected,
        /// and every Mongo query and delete in the class goes through it.
        /// </summary>
        MongoDbContext db = new MongoDbContext();


        /// <summary>
        /// Dependencies come from ASP.NET Core dependency injection. The identity manager resolves
        /// the caller, and the services handle system settings, inventory movements and folio
        /// sequences.
        /// </summary>
        public XmlController(UserManager<ApplicationUser> userManager,
            ApplicationDbContext context, IAjustesdelSistema ajustesdelSistema,
            IInventarioService inventario, IFolioService folios)
        {
            this.userManager = userManager;
            this.context = context;
            _ajustesdelSistema = ajustesdelSistema;
            _inventario = inventario;
            _folios = folios;

        }
        [HttpGet("{UUID}")]
        public async Task<ActionResult<Comprobante>> Get(string UUID)
        {

            // The Mongo filter compares the UUID string exactly, so the route value is lowercased
            // first; a stored UUID in any other case would not be found.
            string uuidLower = UUID.ToLower();
            var filter = new BsonDocument("Complemento.TimbreFiscalDigital.UUID", uuidLower);

            var xmldata = await db.XML4
          .Find(filter)
          .FirstOrDefaultAsync();
            // A missing document and a document the caller may not see both return 404, so the
            // response does not show whether the UUID exists.
            if (xmldata == null || !await ComprobanteDelUsuario(xmldata))
            {
                return NotFound();
            }
            else
            {


                return xmldata;
            }

        }
        [HttpDelete("{UUID}")]
        public async Task<IActionResult> EliminarFacturaPruebas(string UUID)
        {
            // Only invoices whose Serie is exactly PRUEBA can be removed. Deletion clears the
            // relational links first and then the Mongo comprobante and its stored .xml and .pdf
            // files.
            if (string.IsNullOrWhiteSpace(UUID))
            {
                return BadRequest("UUID inválido.");
            }

            string uuidStr = UUID.ToLower();

            // Validar que la factura sea de serie PRUEBA
            var xmlFilter = new BsonDocument("Complemento.TimbreFiscalDigital.UUID", uuidStr);
            // The same lookup and ownership check used by Get by UUID is applied before anything
            // is removed.
            var factura = await db.XML4.Find(xmlFilter).FirstOrDefaultAsync();
            if (factura == null || !await ComprobanteDelUsuario(factura))
            {
                return NotFound();
            }

            var serie = factura.Serie ?? string.Empty;
            // Ordinal comparison: "prueba" or "Prueba " are rejected.
            if (!serie.Equals("PRUEBA", StringComparison.Ordinal))
            {
                return BadRequest("Solo se pueden eliminar facturas con serie 'PRUEBA'.");
            }

            // The relational tables key invoices by Guid, so a UUID that matched in Mongo but does
            // not parse as a Guid stops here, before any row is touched.
            if (!Guid.TryParse(UUID, out var facturaGuid))
            {
                return BadRequest("UUID con formato inválido.");
            }

            // Registros relacionados en la base de datos relacional
            var relFacturaOrden = context.FacturaOrden.Where(x => x.FacturaId == facturaGuid).ToList();
            if (relFacturaOrden.Any())
            {
                context.FacturaOrden.RemoveRange(relFacturaOrden);
            }

            var metadatos = context.CFDImetadata.Where(x => x.ComprobanteId == facturaGuid).ToList();
            if (metadatos.Any())
            {
                context.CFDImetadata.RemoveRange(metadatos);
            }

            // The relational removals are committed here. The Mongo deletions that follow are
            // separate operations and are not part of this save.
            await context.SaveChangesAsync();

            // Eliminar XML en MongoDB
            db.XML4.DeleteOne(xmlFilter);

            // Eliminar archivos XML y PDF relacionados en MongoDB (Archivos)
            string nombreXml = uuidStr + ".xml";
            string nombrePdf = uuidStr + ".pdf";

            // Stored files are found by name, so only entries named exactly "<lowercase uuid>.xml"
            // or "<lowercase uuid>.pdf" are removed.
            db.Archivos.DeleteMany(a => a.NombreArchivo == nombreXml || a.NombreArchivo == nombrePdf);

            return NoContent();
        }
        /// <summary>
        /// Paged listing. With filtro set and buscar holding a Guid, buscar is read as an order id
        /// and the page shows that order's invoices. Otherwise filtro=true lists invoices the
        /// user's RFC issued and filtro=false lists those it received, narrowed by the words in
        /// buscar.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Comprobante>>> Get(bool filtro, string buscar, int pagina, string orden = "Rfc", string tipo_orden = "desc", int registros_por_pagina = 100)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return Unauthorized();
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Cliente)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            if (usercontodo == null)
            {
                return Unauthorized();
            }

            // Out-of-range paging input is corrected rather than rejected. For example, pagina=0
            // becomes 1 and registros_por_pagina=-5 becomes 100.
            if (pagina < 1)
            {
                pagina = 1;
            }

            if (registros_por_pagina < 1)
            {
                registros_por_pagina = 100;
            }

            var builder = Builders<Comprobante>.Filter;

            // Set when buscar was used as an order id, so the same text is not also applied as a
            // search term later.
            bool excluirPorUuidNoUtilizado = false;

            FilterDefinition<Comprobante> filtroMongo;

            if (filtro && !string.IsNullOrEmpty(buscar) && Guid.TryParse(buscar, out var ordenId))
            {
                excluirPorUuidNoUtilizado = true;

                // FacturaId values are Guids, but Mongo stores UUIDs as strings. Each id is
                // formatted and lowercased to match the stored form. ToList runs the SQL query
                // before the string conversion happens in memory.
                var comprobanteIds = context.FacturaOrden
                    .Where(x => x.OrdenId == ordenId)
                    .Select(x => x.FacturaId)
                    .ToList()
                    .Select(x => x.ToString().ToLower())
                    .ToList();

                if (comprobanteIds.Count == 0)
                {
                    // An order with no linked invoices returns an empty page without querying
                    // Mongo. An empty In list would match nothing anyway.
                    return PaginadorVacio(pagina, registros_por_pagina, buscar, orden, tipo_orden, filtro);
                }

                filtroMongo = builder.In(
                    "Complemento.TimbreFiscalDigital.UUID",
                    comprobanteIds
                );
            }
            else
            {
                // Without an RFC on the user's cliente there is nothing to filter by, so an empty
                // page is returned instead of querying every comprobante.
                var rfc = usercontodo.Cliente?.Rfc;

                if (string.IsNullOrEmpty(rfc))
                {
                    return PaginadorVacio(pagina, registros_por_pagina, buscar, orden, tipo_orden, filtro);
                }

                filtroMongo = filtro
                    ? builder.Eq(x => x.Emisor.Rfc, rfc)
                    : builder.Eq(x => x.Receptor.Rfc, rfc);
            }

            if (!excluirPorUuidNoUtilizado && !string.IsNullOrWhiteSpace(buscar))
            {
                // Each space-separated word adds its own AND clause, and each clause is an OR over
                // seven fields. "ACME 2023" returns only documents where ACME matches some field
                // and 2023 matches some field, not necessarily the same one.
                var tokens = buscar.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                foreach (var token in tokens)
                {
                    // Regex.Escape makes user text match literally, so a dot or parenthesis in a
                    // folio is not read as a pattern. The "i" option makes the match
                    // case-insensitive.
                    var regex = new BsonRegularExpression(Regex.Escape(token), "i");

                    filtroMongo = builder.And(
                        filtroMongo,
                        builder.Or(
                            builder.Regex(x => x.Serie, regex),
                            builder.Regex(x => x.Folio, regex),
                            builder.Regex(x => x.Emisor.Rfc, regex),
                            builder.Regex(x => x.Emisor.Nombre, regex),
                            builder.Regex(x => x.Emisor.RegimenFiscal, regex),
                            builder.Regex(x => x.Receptor.Rfc, regex),
                            builder.Regex(x => x.Receptor.Nombre, regex)
                        )
                    );
                }
            }

            var sort = Builders<Comprobante>.Sort;
            // Only "asc" in any letter case sorts ascending. Every other value, including null,
            // sorts descending.
            var ascending = string.Equals(tipo_orden, "asc", StringComparison.OrdinalIgnoreCase);

            SortDefinition<Comprobante> sortOrder;

            switch (orden)
            {
                case "Nombre":
                    sortOrder = ascending
                        ? sort.Ascending(x => x.Emisor.Nombre)
                        : sort.Descending(x => x.Emisor.Nombre);
                    break;

                case "RegimenFiscal":
                    sortOrder = ascending
                        ? sort.Ascending(x => x.Emisor.RegimenFiscal)
                        : sort.Descending(x => x.Emisor.RegimenFiscal);
                    break;

                case "Rfc":
                    sortOrder = ascending
                        ? sort.Ascending(x => x.Emisor.Rfc)
                        : sort.Descending(x => x.Fecha);
                    break;

                // Unknown orden values fall back to sorting by emisor RFC.
                default:
                    sortOrder = ascending
                        ? sort.Ascending(x => x.Emisor.Rfc)
                        : sort.Descending(x => x.Emisor.Rfc);
                    break;
            }

            // The count runs with the same filter as the page query, so TotalRegistros and
            // TotalPaginas describe all matching documents, not only this page.
            var totalRegistros = (int)await db.XML4.CountDocumentsAsync(filtroMongo);

            // Rounds up so a partial last page counts. For example, 250 matches at 100 per page
            // gives 2.5, which becomes 3 pages.
            var totalPaginas = (int)Math.Ceiling((double)totalRegistros / registros_por_pagina);

            // Skip is based on the corrected page number. Page 3 at 100 per page skips 200
            // documents and takes up to 100.
            var lista = await db.XML4
                .Find(filtroMongo)
                .Sort(sortOrder)
                .Skip((pagina - 1) * registros_por_pagina)
                .Limit(registros_por_pagina)
                .ToListAsync();

            // Documents without a UUID are dropped after paging, so Resultado can hold fewer items
            // than the page size while TotalRegistros still counts them.
            var resultado = lista
                .Select(ComprobanteListado)
                .Where(x => x != null)
                .ToList();

            var paginador = new PaginadorGenerico<Comprobante>
            {
                RegistrosPorPagina = registros_por_pagina,
                TotalRegistros = totalRegistros,
                TotalPaginas = totalPaginas,
                PaginaActual = pagina,
                BusquedaActual = buscar,
                OrdenActual = orden,
                TipoOrdenActual = tipo_orden,
                FiltroRFC = filtro,
                Resultado = resultado
            };

            return paginador;
        }

        /// <summary>
        /// Builds a lighter copy for list views with only header fields, emisor and receptor
        /// identity, and the UUID. Returns null when the first complemento has no UUID, and the
        /// caller filters those out.
        /// </summary>
        private static Comprobante ComprobanteListado(Comprobante full)
        {
            var uuid = full?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;
            if (string.IsNullOrEmpty(uuid))
            {
                return null;
            }

            return new Comprobante
            {
                Serie = full.Serie,
                Folio = full.Folio,
                Fecha = full.Fecha,
                Total = full.Total,
                SubTotal = full.SubTotal,
                Moneda = full.Moneda,
                TipoDeComprobante = full.TipoDeComprobante,
                Emisor = full.Emisor == null ? null : new ComprobanteEmisor
                {
                    Rfc = full.Emisor.Rfc,
                    Nombre = full.Emisor.Nombre,
                    RegimenFiscal = full.Emisor.RegimenFiscal
                },
                Receptor = full.Receptor == null ? null : new ComprobanteReceptor
                {
                    Rfc = full.Receptor.Rfc,
                    Nombre = full.Receptor.Nombre
                },
                Complemento = new[]
                {
                    new ComprobanteComplemento
                    {
                        // Only the UUID of the first complemento is carried over. Other
                        // complemento data in the stored document is left out of the listing.
                        TimbreFiscalDigital = new TimbreFiscalDigital
                        {
                            UUID = uuid
                        }
                    }
                }
            };
        }
        /// <summary>
        /// Builds the response for a query that can have no results. It echoes the caller's paging
        /// and search parameters so the client keeps its state, with zero totals and an empty
        /// non-null list.
        /// </summary>
        private static PaginadorGenerico<Comprobante> PaginadorVacio(
            int pagina,
            int registrosPorPagina,
            string buscar,
            string orden,
            string tipoOrden,
            bool filtro)
        {
            return new PaginadorGenerico<Comprobante>
            {
                RegistrosPorPagina = registrosPorPagina,
                TotalRegistros = 0,
                TotalPaginas = 0,
                PaginaActual = pagina,
                BusquedaActual = buscar,
                OrdenActual = orden,
                TipoOrdenActual = tipoOrden,
                FiltroRFC = filtro,
                Resultado = new List<Comprobante>()
            };
        }

        /// <summary>
        /// Search by folio or UUID fragment. Every comprobante where the user's cliente RFC is
        /// emisor or receptor is loaded into memory first, and then each word narrows the list in
        /// turn.
        /// </summary>
        [HttpGet("buscar/{textoBusqueda}")]
        public async Task<ActionResult<List<Comprobante>>> GetSearch(string textoBusqueda)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id)
                .Include(x => x.Cliente)
                .Include(x => x.Inquilino).FirstOrDefault();

            // The search text is lowercased, but Contains below is a case-sensitive ordinal match.
            // A word therefore matches stored folios or UUIDs only where they hold the same
            // lowercase characters.
            textoBusqueda = textoBusqueda.ToLower();

            var xmldata = db.XML4.Find(x => x.Receptor.Rfc == usercontodo.Cliente.Rfc || x.Emisor.Rfc == usercontodo.Cliente.Rfc).ToList();
            if (!String.IsNullOrEmpty(textoBusqueda))
            {
                string[] array = textoBusqueda.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < array.Length; i++)
                {
                    string item = array[i];
                    // Each pass keeps only documents whose Folio or first UUID contains the
                    // current word, so all words must match. Null folios or complementos count as
                    // no match instead of throwing.
                    xmldata = xmldata.Where(x => ((x.Folio?.Contains(item) ?? false) || (x.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID?.Contains(item) ?? false))).ToList();
                }
            }
            else
            {
                return new List<Comprobante>();
            }

            return xmldata;

        }

        /// <summary>
        /// Turns a posted comprobante into a sales order. It finds or creates the emisor as a
        /// cliente, creates one new producto and cart line per concepto, and opens a carrito and an
        /// orden with folios. It then links the invoice UUID to the orden through CFDImetadata and,
        /// for clientes, registers an inventory sale.
        /// </summary>
        [Route("GenerarOrden")]
        [HttpPost]
        public async Task<ActionResult<Orden>> GetGenerarOrden(Comprobante Comp)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id)
                 .Include(x => x.Cliente)
                 .Include(x => x.Inquilino).FirstOrDefault();
            var orden = new Orden();
            var cliente = new Cliente();

            var clienteEmisor = new Cliente();
            var carrito = new Carrito();

            // Cart quantities are stored as int through Convert.ToInt32, so a concepto such as 2.5
            // units is rejected here rather than rounded.
            if (Comp.Conceptos.Any(x => x.Cantidad != decimal.Truncate(x.Cantidad)))
                return BadRequest("La orden solo admite cantidades enteras; la factura tiene conceptos con cantidad fraccionaria.");

            // The first complemento's UUID must parse as a Guid, because it keys the metadata row
            // that links this invoice to an order.
            var idmetadataexitente = context.CFDImetadata.FirstOrDefault(x => x.ComprobanteId == Guid.Parse(Comp.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID));

            // Generating again for the same invoice replaces the earlier result. The previous
            // orden and its metadata are deleted and saved before any new rows are built.
            if (idmetadataexitente != null)
            {
                var orden_temporal = context.Ordenes.First(x => x.OrdenId == idmetadataexitente.OrdenVentaId);
                context.Ordenes.Remove(orden_temporal);
                context.CFDImetadata.Remove(idmetadataexitente);
                context.SaveChanges();
            }

            // A cliente is matched only by exact emisor RFC. When none exists, a new one is built
            // and attached to the caller's tenant.
            var clienteexiste = context.Clientes.Any(x => x.Rfc == Comp.Emisor.Rfc);

            if (clienteexiste)
            {
                clienteEmisor = context.Clientes.Where(x => x.Rfc == Comp.Emisor.Rfc).FirstOrDefault();
            }
            else
            {
                var categoriaCliente = context.Clientes.Where(x => x.ClienteId == usercontodo.Cliente.ClienteId).FirstOrDefault();

                ClienteProveedor tipo;

                // The new record is typed Cliente when the emisor RFC equals the user's own
                // cliente RFC, and Proveedor otherwise.
                if (Comp.Emisor.Rfc == categoriaCliente.Rfc)
                {
                    tipo = ClienteProveedor.Cliente;
                }
                else
                {
                    tipo = ClienteProveedor.Proveedor;
                }

                int largo_de_rfc = Comp.Emisor.Rfc.Length;
                bool fisico;
                // A 13-character RFC sets FisicoMoral to false; any other length sets it to true.
                if (largo_de_rfc == 13)
                    fisico = false;
                else
                    fisico = true;

                cliente.ClienteId = Guid.NewGuid();
                cliente.Nombre = Comp.Emisor.Nombre;
                cliente.Rfc = Comp.Emisor.Rfc;
                cliente.Razon_social = Comp.Emisor.Nombre;
                cliente.Activo = true;
                cliente.FechadeAlta = DateTime.Now;
                cliente.ClienteProveedor = tipo;
                cliente.FisicoMoral = fisico;
                cliente.InquilinoId = usercontodo.Inquilino.InquilinoId;
                context.Clientes.Add(cliente);

            }
            // Every concepto creates a new Producto with its own Guid, even when an earlier order
            // already created one for the same description or SKU.
            var articulocarritoeslista = new List<ArticuloCarrito>();
            foreach (ComprobanteConcepto item in Comp.Conceptos)
            {
                var unidadmedida = context.Claveunidad.Where(x => x.ClaveUnidad == item.ClaveUnidad).FirstOrDefault();
                var clvprodserv = context.Claveprodserv.Where(x => x.ClaveProdServ == item.ClaveProdServ).FirstOrDefault();
                var listaimpuestos = new List<ImpuestoProducto>();
                ImpuestoCatalogo impuesto = null;
                var productoid = Guid.NewGuid();


                // Conceptos without traslados get no tax rows, and their sale price later equals
                // the price without tax.
                if (item.Impuestos?.Traslados != null)
                {

                    foreach (var impuestos in item.Impuestos.Traslados)
                    {
                        var impuestoesita = impuestos.Impuesto;
                        string clave = " ";
                        // The enum value's name is mapped to a catalog clave: Item001, Item002 and
                        // Item003 become "1", "2" and "3", and any other value becomes "4". A
                        // clave with no Impuesto row is skipped silently.
                        if (impuestoesita.ToString() == "Item002")
                        {
                            clave = "2";

                        }
                        else if (impuestoesita.ToString() == "Item001")
                        {
                            clave = "1";
                        }
                        else if (impuestoesita.ToString() == "Item003")
                        {
                            clave = "3";
                        }
                        else
                        {
                            clave = "4";
                        }
                        impuesto= context.Impuesto.Where(x => x.ClaveImpuesto == clave).FirstOrDefault();
                        if (impuesto != null)
                        {
                            var impuestositos = new ImpuestoProducto
                            {
                                ImpuestoId = impuesto.ImpuestoId,
                                ProductoId = productoid,
                                Impuesto = impuesto
                            };
                            listaimpuestos.Add(impuestositos);
                            // Each tax link is added both to the product's list and to the
                            // context, pointing at the new ProductoId.
                            context.ImpuestoProducto.Add(impuestositos);
                        }

                    }
                }
            
                    // Costo and both prices start from the invoice's ValorUnitario, so the
                    // product's cost and base sale price are the same.
                    var producto = new Producto
                    {
                        ProductoId = productoid,
                        Nombre = item.Descripcion,
                        Descripcion = item.Descripcion,
                        CodigoSKU = item.NoIdentificacion,
                        Fecha_publicacion = DateTime.Now,
                        Activo = true,
                        Claveunidad = unidadmedida,
                        ClaveProdServ = clvprodserv,
                        Impuestos = listaimpuestos,
                        InquilinoId = usercontodo.Inquilino.InquilinoId,
                        Img_Producto = Guid.Parse("f2485852-9539-4af8-84e5-cb14f432c41e"),
                        ClavedeAlmacenaje = "Sin Almacen",
                        Costo = item.ValorUnitario,
                        Descuento = item.Descuento,
                        Precio_de_Venta_SinImpuesto = item.ValorUnitario
                    };
                    var impuestosProducto = listaimpuestos
                        .Where(ip => ip.Impuesto != null)
                        .ToList();

                    if (impuestosProducto.Count > 0)
                    {
                        // Taxes are worked out for a quantity of 1, so PrecioUnitarioConImpuestos
                        // gives a per-unit price with taxes that is stored as Precio_de_Venta.
                        var impuestosArticulo = CalculadoraImpuestos
                            .CongelarDesdeProducto(producto.Precio_de_Venta_SinImpuesto,1, impuestosProducto);
                        producto.Precio_de_Venta = CalculadoraImpuestos.PrecioUnitarioConImpuestos(producto.Precio_de_Venta_SinImpuesto, impuestosArticulo);
                    }
                    else
                    {

                        producto.Precio_de_Venta = producto.Precio_de_Venta_SinImpuesto;
                    }

                    context.Productos.Add(producto);

                    var listaajustes = context.ConfiguraciondelSistema.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

                    var ajustessolobools = new List<ConfiguracionAjustes>();

                    // The query inside the loop does not depend on configuracion. ajustessolobools
                    // becomes every boolean-type ajuste when the tenant has at least one
                    // configuración row, and stays empty when it has none.
                    foreach (var configuracion in listaajustes)
                    {
                        var AjustesBool = context.ConfiguracionAjustes
                       .Include(x => x.Concepto)
                       .Where(x => x.Concepto.Jerarquia == Jerarquia.Ajuste_Booleano)
                       .ToList();

                        ajustessolobools = AjustesBool;
                    }

                    // The price-display flag comes from the boolean ajustes gathered above.
                    // Cantidad is safe to convert to int because fractional quantities were
                    // rejected at the start.
                    var articuloCarrito = new ArticuloCarrito
                    {
                        ArticuloCarritoId = Guid.NewGuid(),
                        Cantidad = Convert.ToInt32(item.Cantidad),
                        Producto = producto,
                        PrecioSinImpuestos = producto.Precio_de_Venta_SinImpuesto,
                        PrecioConImpuestos = producto.Precio_de_Venta,
                        VerPrecioConImpuestos = _ajustesdelSistema.ObtenerAjustesGlobalesBoolPrecioConImpuestos(ajustessolobools)
                    };

                    articulocarritoeslista.Add(articuloCarrito);

                    context.ArticuloCarritos.Add(articuloCarrito);




                
            }

            // One carrito holds all lines of this order, with its last access set to now.
            carrito.CarritoId = Guid.NewGuid();
            carrito.Articulos = articulocarritoeslista;
            carrito.UltimoAcceso = DateTime.Now;
            carrito.TiempoDeVidaEnSegundos = 100;

            context.Carritos.Add(carrito);

            // The payment method is matched by its clave from the invoice. An unknown clave leaves
            // MetododePago null without failing.
            var metododepago = context.MetodosdePago.Where(x => x.ClaveMetodoPago == Comp.MetodoPago).FirstOrDefault();
            orden.OrdenId = Guid.NewGuid();
            orden.InquilinoId = usercontodo.Inquilino.InquilinoId;
            // Links the existing cliente found earlier, or the one created above, which is saved
            // together with the order.
            if (clienteexiste)
            {
                orden.Cliente = clienteEmisor;
            }
            else
            {
                orden.Cliente = cliente;
            }


            orden.Carrito = carrito;
            // The quotation, order and authorization dates all take the invoice date, and the
            // order is recorded as already accepted.
            orden.FechaCotizacion = Comp.Fecha;
            orden.FechaCreacion = DateTime.Now;
            orden.MetododePago = metododepago;
            orden.Comentario = null;
            orden.Aceptada = true;

            orden.DiasHabilesdeEntrega = 7;
            orden.FechaOrden = Comp.Fecha;
            orden.FechaAutorizacion = Comp.Fecha;
            // The promised delivery counts 7 business days from the invoice date. A default date,
            // meaning none was given, counts from now instead.
            orden.FechaEntrega = FlujoOrden.CalcularFechaPrometida(
                Comp.Fecha == default ? DateTime.Now : Comp.Fecha,
                orden.DiasHabilesdeEntrega);

            orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoIniciada;

            // Two folios are drawn in turn from the tenant's concept sequences. If either sequence
            // is missing, the method returns 400 before the order, carrito, productos or cliente
            // added in this request are saved.
            var folioCotizacion = await _folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
            if (folioCotizacion == null)
                return BadRequest("No está configurado el folio de cotizaciones (Conceptos)");
            orden.FolioCotizacion = folioCotizacion.Value;

            var folioOrden = await _folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioOrdenes);
            if (folioOrden == null)
                return BadRequest("No está configurado el folio de órdenes (Conceptos)");
            orden.FolioOrden = folioOrden.Value;

            context.Ordenes.Add(orden);

            // This row records which order was generated from which invoice UUID, with its type
            // and both RFCs. The replacement check at the start of the method finds it on a later
            // call.
            var idmetadata = new CFDImetadata();

            idmetadata.ComprobanteId = Guid.Parse(Comp.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID);
            idmetadata.TipoDeComprobante = Comp.TipoDeComprobante.ToString();
            idmetadata.RFCEmisor = Comp.Emisor.Rfc;
            idmetadata.RFCReceptor = Comp.Receptor.Rfc;
            idmetadata.OrdenVentaId = orden.OrdenId;
            context.CFDImetadata.Add(idmetadata);
            // One save commits the new cliente, productos, tax links, cart lines, carrito, orden
            // and metadata together.
            await context.SaveChangesAsync();

            // Inventory is moved only for orders whose cliente is typed Cliente. A failed or
            // throwing movement does not undo the saved order and is reported in the
            // X-Inventario-Warning header instead.
            if (orden.Cliente?.ClienteProveedor == ClienteProveedor.Cliente)
            {
                try
                {
                    var mov = await _inventario.RegistrarVentaDesdeOrden(orden.OrdenId, usercontodo?.Id);
                    if (!mov.Exito)
                        Response.Headers["X-Inventario-Warning"] = HttpContextExtensions.ValorEncabezado(mov.Mensaje);
                }
                catch (Exception e)
                {
                    Response.Headers["X-Inventario-Warning"] = HttpContextExtensions.ValorEncabezado(e.Message);
                }
            }

            return orden;
        }

        /// <summary>
        /// Downloads a ZIP of one month's invoices. filtro=true picks those the user's RFC issued,
        /// and false picks those it received.
        /// </summary>
        [HttpGet("export-mensual")]
        public async Task<IActionResult> ExportarFacturasMensuales([FromQuery] int month, [FromQuery] int year, [FromQuery] bool filtro = true)
        {
            if (month < 1 || month > 12)
            {
                return BadRequest("El mes debe estar en un rango de 1 a 12.");
            }

            // Years before 2000 or later than next year are rejected before any query runs.
            if (year < 2000 || year > DateTime.Now.Year + 1)
            {
                return BadRequest("El año proporcionado no es válido.");
            }

            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var userContext = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync();

            if (userContext?.Cliente == null || string.IsNullOrWhiteSpace(userContext.Cliente.Rfc))
            {
                return BadRequest("No se encontró un RFC asociado al cliente.");
            }

            // Half-open month range. For month=12 and year=2024, monthEnd is 1 January 2025, and
            // the query below keeps Fecha >= monthStart and Fecha < monthEnd.
            var monthStart = new DateTime(year, month, 1);
            var monthEnd = monthStart.AddMonths(1);
            var rfc = userContext.Cliente.Rfc;

            List<Comprobante> comprobantes;

            try
            {
                if (filtro == true)
                {
                    comprobantes = await db.XML4.Find(x =>
                            x.Emisor.Rfc == rfc &&
                            x.Fecha >= monthStart &&
                            x.Fecha < monthEnd)
                        .ToListAsync();
                }
                else
                {
                    comprobantes = await db.XML4.Find(x =>
                            x.Receptor.Rfc == rfc &&
                            x.Fecha >= monthStart &&
                            x.Fecha < monthEnd)
                        .ToListAsync();
                }
            }
            catch (MongoConnectionException)
            {
                return StatusCode(StatusCodes.Status503ServiceUnavailable, "No fue posible conectarse a la base de datos de facturas para generar la descarga solicitada.");
            }
            catch (MongoException ex)
            {
                return StatusCode(StatusCodes.Status503ServiceUnavailable, $"No fue posible recuperar las facturas del periodo solicitado. Detalle: {ex.Message}");
            }

            if (comprobantes is null || comprobantes.Count == 0)
            {
                return NotFound("No se encontraron facturas para el periodo seleccionado.");
            }

            await using var memoryStream = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays usable after the archive is disposed.
            // Disposing the archive at the end of this block writes the ZIP directory, which must
            // happen before the bytes are read.
            using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                var nombresUsados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var factura in comprobantes)
                {
                    var xml = SerializerCfdi40.SerializeDocument(factura);
                    // Comprobantes that serialize to empty text are left out of the archive
                    // without an error.
                    if (string.IsNullOrWhiteSpace(xml))
                    {
                        continue;
                    }

                    var baseName = ConstruirNombreArchivo(factura);
                    var fileName = baseName + ".xml";
                    var intento = 1;

                    // Names are compared ignoring case. A repeated base name gets a counter, so a
                    // second "A-1-x.xml" becomes "A-1-x_1.xml" and a third becomes "A-1-x_2.xml".
                    while (!nombresUsados.Add(fileName))
                    {
                        fileName = $"{baseName}_{intento++}.xml";
                    }

                    var entry = zip.CreateEntry(fileName, CompressionLevel.Optimal);
                    // Each entry's stream and writer are disposed at the end of the loop body,
                    // which completes the entry before the next CreateEntry call.
                    await using var entryStream = entry.Open();
                    await using var writer = new StreamWriter(entryStream, Encoding.UTF8);
                    await writer.WriteAsync(xml);
                }
            }

            if (memoryStream.Length == 0)
            {
                return BadRequest("No fue posible generar los archivos XML para el periodo seleccionado.");
            }

            memoryStream.Position = 0;
            var tipoRelacion = filtro ? "emitidas" : "recibidas";
            // The name reflects direction and period, with the month padded to two digits, such as
            // facturas-emitidas-2024-03.zip.
            var zipName = $"facturas-{tipoRelacion}-{year}-{month:00}.zip";

            // ToArray copies the whole buffer, so the result no longer depends on the position set
            // above.
            return File(memoryStream.ToArray(), "application/zip", zipName);
        }

        /// <summary>
        /// Builds an entry name of the form "serie-folio-uuid". Missing parts become SIN_SERIE or
        /// SIN_FOLIO, and a missing UUID is replaced by a random Guid so the name stays distinct.
        /// </summary>
        private static string ConstruirNombreArchivo(Comprobante? factura)
        {
            var serie = string.IsNullOrWhiteSpace(factura?.Serie) ? "SIN_SERIE" : factura.Serie;
            var folio = string.IsNullOrWhiteSpace(factura?.Folio) ? "SIN_FOLIO" : factura.Folio;
            var uuid = factura?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;

            if (string.IsNullOrWhiteSpace(uuid))
            {
                uuid = Guid.NewGuid().ToString();
            }

            var archivoBase = $"{serie}-{folio}-{uuid}";
            return SanitizarNombreArchivo(archivoBase);
        }

        /// <summary>
        /// Replaces every character the platform does not allow in a file name with '_', then trims
        /// leading and trailing underscores. "A/1-..." becomes "A_1-...". A result that is empty or
        /// all underscores falls back to "factura".
        /// </summary>
        private static string SanitizarNombreArchivo(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "factura";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(valor.Length);

            foreach (var character in valor)
            {
                builder.Append(Array.IndexOf(invalidChars, character) >= 0
                    ? '_'
                    : character);
            }

            var resultado = builder.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(resultado) ? "factura" : resultado;
        }

        /// <summary>
        /// Grants access when the comprobante's emisor or receptor RFC matches one of the tenant's
        /// RFC_EMISOR concepts or the user's own cliente RFC. Failing that, it grants access when
        /// the comprobante's UUID is linked through FacturaOrden to an order of the same tenant. A
        /// user without an identity or tenant is always refused.
        /// </summary>
        private async Task<bool> ComprobanteDelUsuario(Comprobante comprobante)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return false;
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id)
                .Include(x => x.Cliente)
                .Include(x => x.Inquilino)
                .FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return false;
            }

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var rfcs = context.Conceptos
                .Where(x => x.InquilinoId == inquilinoId && x.Tipo == TipoDeConcepto.RFC_EMISOR)
                .Select(x => x.Valor)
                .ToList();
            // The user's own RFC is added to the list even when it is null, and the blank check
            // below ignores it in that case.
            rfcs.Add(usercontodo.Cliente?.Rfc);
            // Stored RFCs are trimmed before the exact, case-sensitive comparison. The
            // comprobante's RFCs are compared as stored.
            if (rfcs.Any(rfc => !string.IsNullOrWhiteSpace(rfc)
                && (rfc.Trim() == comprobante.Emisor?.Rfc || rfc.Trim() == comprobante.Receptor?.Rfc)))
            {
                return true;
            }

            // Second route to access: the UUID must parse as a Guid and match a FacturaOrden row
            // whose order belongs to the caller's tenant.
            return Guid.TryParse(comprobante.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID, out var uuid)
                && context.FacturaOrden.Any(x => x.FacturaId == uuid
                    && context.Ordenes.Any(o => o.OrdenId == x.OrdenId && o.InquilinoId == inquilinoId));
        }

        /// <summary>
        /// StringWriter reports UTF-16 by default, which an XmlWriter writes into the XML
        /// declaration. Overriding Encoding makes XML written through this writer declare UTF-8.
        /// </summary>
        public class StringWriterUtf8 : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

    }


}
