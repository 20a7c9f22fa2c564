/*
 * An ASP.NET Core API controller that serves, lists, searches, zips and deletes files kept per
 * tenant (Inquilino) in a MongoDB collection. The actions other than the by-name Get resolve the
 * signed-in user through UserManager and reload that user with its Inquilino from the EF Core
 * context. They then use that InquilinoId to scope the Mongo queries. When a requested PDF is not
 * stored, it is built on demand from a CFDI 4 XML and the tenant logo, saved through
 * ArchivosRepositorio, and read back. Listing and search load only file metadata and do filtering,
 * sorting and paging in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Reportes;
using Brimezo.Server.Services.Assets;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.UploadArchivos
{
    [Route("api/[controller]")]
    [ApiController]
    public class ArchivosController : ControllerBase
    {
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ApplicationDbContext context;


        /// <summary>
        /// Created with each controller instance rather than injected, and ASP.NET Core makes a
        /// controller per request, so every request opens its own Mongo context.
        /// </summary>
        private MongoDbContext db = new MongoDbContext();

        private readonly IInquilinoAssetStore assetStore;

        public ArchivosController(UserManager<ApplicationUser> userManager, ApplicationDbContext context, IInquilinoAssetStore assetStore)
        {
            this.userManager = userManager;
            this.context = context;
            this.assetStore = assetStore;
        }


        [HttpGet("{nombreArchivo}")]
        public async Task<ActionResult<ArchivoMongo>> Get(string nombreArchivo)
        {

            // The exact stored name is tried first, and PDF regeneration is considered only when
            // this lookup returns null.
            var result = Contexts.ArchivosRepositorio.ObtenerArchivoPorNombre(nombreArchivo ?? "");

            if (result != null)
            {
                return result;

            }
            else if (nombreArchivo.Split(Convert.ToChar(".")).Last().ToUpper() == "PDF")
            {
                // The id is the text before the first dot, lowercased: "ABC.pdf" gives "abc". It
                // is matched against the stamp UUID and later parsed as a Guid, which throws a
                // FormatException if it is not one.
                string id = nombreArchivo.Split(Convert.ToChar(".")).First().ToLower();


                // Looks for a CFDI 4 XML whose first Complemento has a TimbreFiscalDigital UUID
                // containing the id.
                var xml = db.XML4.Find(x => x.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID.Contains(id)).FirstOrDefault();
                if (xml != null)
                {


                    // The invoice-to-order link is what ties the XML to an order, and through it
                    // to the tenant and comment the PDF needs.
                    var facturaOrdenId = context.FacturaOrden.Where(x => x.FacturaId == Guid.Parse(id)).FirstOrDefault();
                    Orden ordenOriginal = null;
                    if (facturaOrdenId != null)
                    {
                        ordenOriginal = context.Ordenes.Where(x => x.OrdenId == facturaOrdenId.OrdenId).FirstOrDefault();
                    }

                    // The PDF is built only when both the link and the order exist; otherwise
                    // control falls through to the null return.
                    if (ordenOriginal != null)
                    {
                        // The logo is taken from the order's tenant, not the caller's, so the PDF
                        // carries the issuer's branding.
                        byte[] logo = await assetStore.GetBytesAsync(
                            ordenOriginal.InquilinoId, TipoActivo.Logotipo);

                        byte[] archivo4 = ComprobanteAPDF.ConvertCFDi4(xml, "", ordenOriginal.Comentario, logo);

                        // Saved under the lowercased id plus ".pdf" and the order's InquilinoId,
                        // so later requests for that name hit the first lookup.
                        ArchivosRepositorio.GuardarArchivo(archivo4, id + ".pdf", ordenOriginal.InquilinoId);

                        // The file is read back through the repository so the response carries the
                        // stored record rather than the raw bytes built here.
                        result = Contexts.ArchivosRepositorio.ObtenerArchivoPorNombre(nombreArchivo ?? "");
                        return result;
                    }
                }

                // A null value, which the framework's default output formatters send as 204 No
                // Content.
                return null;

            }
            else
            {
                // A missing name that does not end in PDF is answered with 400, not 404.
                var badresult = $"No se encontro el archivo";
                return BadRequest(badresult);
            }


        }


        [HttpGet("{ext}/{inquilino}")]
        public async Task<ActionResult<ArchivoMongo>> Get(string ext, Guid inquilino)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                 .Include(x => x.Inquilino)
                .FirstOrDefault();
            // The route's tenant must equal the caller's tenant. A user with no tenant compares
            // null to a Guid and also gets 403.
            if (usercontodo?.Inquilino?.InquilinoId != inquilino)
            {
                return StatusCode(403);
            }

            // A null list gives 400, while an empty list still produces a zip with no entries.
            List<ArchivoMongo> archivos = Contexts.ArchivosRepositorio.GenerarZIP(inquilino);

            if (archivos != null)
            {

                using (ZipFile zip = new ZipFile())
                {
                    foreach (var item in archivos)
                    {
                        zip.AddEntry(item.NombreArchivo, item.ArchivoEnBytes);
                    }

                    string zipName = "archivosEnZip.zip";

                    using (MemoryStream mstream = new MemoryStream())
                    {
                        // The whole archive is built in memory and returned inside an ArchivoMongo
                        // with a fresh ArchivoId. This object is not stored anywhere.
                        zip.Save(mstream);
                        return new ArchivoMongo
                        {
                            ArchivoEnBytes = mstream.ToArray(),
                            NombreArchivo = zipName,
                            ArchivoId = Guid.NewGuid(),
                            InquilinoId = inquilino
                        };
                    }
                }
            }
            else
            {
                var badresult = $"No hay archivos";
                return BadRequest(badresult);
            }

        }




        #region [consultaArchivosMongoDb] 

        /// <summary>
        /// filtro affects nothing here and is only echoed back as FiltroRFC.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<ArchivoMongoDTO>>> Get(bool filtro, string buscar, int pagina, string orden = "FechaDeSubida", string tipo_orden = "desc", int registros_por_pagina = 10)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                 .Include(x => x.Inquilino)
                .FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            // Excluding the byte content and thumbnail keeps the tenant-wide fetch down to
            // metadata.
            var proyeccion = MongoDB.Driver.Builders<ArchivoMongo>.Projection.
                  Exclude(d => d.ArchivoEnBytes).
                  Exclude(d => d.Thumbnail);

            // Every file of the tenant is fetched, so search, sort and paging below work on the
            // full list in memory.
            var listaarchivos = (await db.Archivos.Find(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).Project<ArchivoMongo>(proyeccion).ToListAsync());
            var archivos = new List<ArchivoMongoDTO>();

            foreach (var ar in listaarchivos)
            {
                var arch = new ArchivoMongoDTO();

                arch.ArchivoId = ar.ArchivoId;
                arch.FechaDeSubida = ar.FechaDeSubida;
                arch.InquilinoId = ar.InquilinoId;
                arch.NombreArchivo = ar.NombreArchivo;

                archivos.Add(arch);
            }
            var archivos2 = archivos;



            if (!string.IsNullOrEmpty(buscar))
            {
                // Each space-separated term narrows the list further, so every term must appear in
                // the name. The match is case-sensitive here, unlike in GetSearch: "Factura enero"
                // keeps only names containing both "Factura" and "enero".
                string[] buscarSeparado = buscar.Split(" ", StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in buscarSeparado)
                {
                    archivos2 = archivos2.Where(x => x.NombreArchivo.Contains(item)).ToList();
                }
            }




            //orden

            if (orden == "FechaDeSubida")
            {
                // A tipo_orden other than asc or desc leaves the list unsorted. Any orden other
                // than FechaDeSubida sorts by name.
                if (tipo_orden.ToLower() == "desc")
                {
                    archivos2 = archivos2.OrderByDescending(x => x.FechaDeSubida).ToList();
                }
                else if (tipo_orden.ToLower() == "asc")
                {
                    archivos2 = archivos2.OrderBy(x => x.FechaDeSubida).ToList();
                }
            }
            else
            {
                if (tipo_orden.ToLower() == "desc")
                {
                    archivos2 = archivos2.OrderByDescending(x => x.NombreArchivo).ToList();
                }
                else if (tipo_orden.ToLower() == "asc")
                {
                    archivos2 = archivos2.OrderBy(x => x.NombreArchivo).ToList();
                }
            }








            //paginado
            int totalderegistros = 0;
            int totaldepaginas = 0;

            // The total is counted after filtering but before slicing, so it reflects every match
            // and not just the page.
            totalderegistros = archivos2.Count();
            // Pages are 1-based. With pagina 2 and 10 per page, Skip(10) returns items 11 to 20,
            // and pagina 0 gives a negative skip that LINQ treats as 0.
            archivos2 = archivos2.Skip((pagina - 1) * registros_por_pagina).Take(registros_por_pagina).ToList();



            // For example, 25 matches at 10 per page gives 25 / 10 = 2.5, which rounds up to 3
            // pages.
            totaldepaginas = (int)Math.Ceiling(((double)totalderegistros / (double)registros_por_pagina));


            PaginadorGenerico<ArchivoMongoDTO> paginadorGenerico = new()
            {
                RegistrosPorPagina = registros_por_pagina,
                TotalRegistros = totalderegistros,
                TotalPaginas = totaldepaginas,
                PaginaActual = pagina,
                BusquedaActual = buscar,
                OrdenActual = orden,
                TipoOrdenActual = tipo_orden,
                FiltroRFC = filtro,
                Resultado = archivos2
            };

            return paginadorGenerico;
        }



        [HttpGet("buscar/{textoBusqueda}")]
        public async Task<ActionResult<List<ArchivoMongoDTO>>> GetSearch(string textoBusqueda)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                 .Include(x => x.Inquilino)
                .FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            // Both the text and each name are lowercased, so this search ignores case.
            textoBusqueda = textoBusqueda.ToLower();
            var proyeccion = MongoDB.Driver.Builders<ArchivoMongo>.Projection.
                 Exclude(d => d.ArchivoEnBytes).
                 Exclude(d => d.Thumbnail);

            var listaarchivos = (await db.Archivos.Find(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).Project<ArchivoMongo>(proyeccion).ToListAsync());
            var archivos = new List<ArchivoMongoDTO>();

            foreach (var ar in listaarchivos)
            {
                var arch = new ArchivoMongoDTO();

                arch.ArchivoId = ar.ArchivoId;
                arch.FechaDeSubida = ar.FechaDeSubida;
                arch.InquilinoId = ar.InquilinoId;
                arch.NombreArchivo = ar.NombreArchivo;

                archivos.Add(arch);
            }


            var archivos2 = archivos;


            // A text made only of spaces is not empty but splits into no terms, so it returns all
            // of the tenant's files.
            if (!string.IsNullOrEmpty(textoBusqueda))
            {
                string[] buscarSeparado = textoBusqueda.Split(" ", StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in buscarSeparado)
                {
                    archivos2 = archivos2.Where(x => x.NombreArchivo.ToLower().Contains(item)).ToList();
                }

            }
            else
            {
                // An empty search gives an empty list rather than the whole catalogue.
                return new List<ArchivoMongoDTO>();
            }

            return archivos2;
        }

        #endregion




        [HttpDelete("{idImagen}")]
        public async Task<ActionResult> Delete(Guid idImagen)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                 .Include(x => x.Inquilino)
                .FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return StatusCode(403);
            }

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // The file must belong to the caller's tenant. A match on id alone is not enough, so
            // another tenant's file gives 404, the same as a file that does not exist.
            var existe = await db.Archivos.CountDocumentsAsync(x => x.ArchivoId == idImagen && x.InquilinoId == inquilinoId);
            if (existe == 0)
            {
                return NotFound();
            }

            // Deletion is by id alone, which is why the tenant ownership check must come first.
            Contexts.ArchivosRepositorio.EliminarArchivoPorId(idImagen);

            return NoContent();
        }




    }

}
