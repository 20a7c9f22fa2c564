/*
 * Serves files stored in MongoDB over HTTP: single files looked up by Guid through
 * ArchivosRepositorio.ObtenerArchivo, and a metadata list scoped to the caller's company. The list
 * path resolves the signed-in user with UserManager, reloads them from the EF Core
 * ApplicationDbContext to get their Inquilino, then queries the Mongo Archivos collection by that
 * tenant id. List results are copied into ArchivoMongoDTO objects, so file bytes are not returned
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;

namespace Brimezo.Server.Controllers.UploadArchivos
{
    [Route("api/[controller]")]
    [ApiController]
    public class ImagenesController : ControllerBase
    {
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ApplicationDbContext context;

        /// <summary>
        /// Created with each controller instance rather than injected; only GetList reads the
        /// Archivos collection through it.
        /// </summary>
        private MongoDbContext db = new MongoDbContext();

        public ImagenesController(UserManager<ApplicationUser> userManager, ApplicationDbContext context)
        {
            this.userManager = userManager;
            this.context = context;
        }

        [Route("DercargarArchivoMongo/{id}")]
        [HttpGet]
        public async Task<ActionResult<ArchivoMongo>> GetArchivoMongo(Guid id)
        {
            // The whole stored record, bytes included, is returned as the response body; an
            // unknown id gives 400 rather than 404.
            var resultado = Contexts.ArchivosRepositorio.ObtenerArchivo(id);

            if (resultado != null)
            {
                return resultado;
            }
            
            return BadRequest();
        }



        [HttpGet("{Tamaño}/{id}")]
        public IActionResult Get(Shared.Models.TamañoImagen Tamaño, Guid id)
        {
            Tamaño = Shared.Models.TamañoImagen.thumb;

            var resultado = Contexts.ArchivosRepositorio.ObtenerArchivo(id);

            if (resultado != null)
            {
                if (Tamaño == Shared.Models.TamañoImagen.original)
                {
                    return File(resultado.ArchivoEnBytes, "image/jpg");
                }
                else
                {
                    // A record stored without a thumbnail falls back to its full bytes, so a found
                    // record always yields an image body.
                    if (resultado.Thumbnail == null)
                    {
                        return File(resultado.ArchivoEnBytes, "image/jpg");

                    }
                    else
                    {
                        return File(resultado.Thumbnail, "image/jpg");
                    }
                }
            }
            else
            {
                // Unknown ids redirect to a static placeholder image instead of an error status,
                // so image tags still render something.
                return Redirect("/Img/img_notfound.png");
            }

        }


        [Route("List")]
        [HttpGet]
        public async Task<ActionResult<List<ArchivoMongoDTO>>> GetList()
        {
          
          
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            // The user from UserManager carries no loaded navigation; this query with Include
            // fills Inquilino, which scopes the Mongo lookup.
            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                 .Include(x => x.Inquilino)
                .FirstOrDefault();
            // The null-conditional also covers a user row that is not found, so both cases return
            // this 400.
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var archivos = await db.Archivos.Find(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToListAsync();

            List<ArchivoMongoDTO> archivosDTO = new List<ArchivoMongoDTO>();

            // Only id, upload date, tenant and name are copied; file bytes and thumbnail stay on
            // the server.
            foreach (var item in archivos)
            {
                ArchivoMongoDTO archivoMongoDTO = new ArchivoMongoDTO();

                archivoMongoDTO.ArchivoId = item.ArchivoId;
                archivoMongoDTO.FechaDeSubida = item.FechaDeSubida;
                archivoMongoDTO.InquilinoId = item.InquilinoId;
                archivoMongoDTO.NombreArchivo = item.NombreArchivo;

                archivosDTO.Add(archivoMongoDTO);
            }
       
            return archivosDTO;
        }


        [HttpGet("Bytes/{id}/{ext}")]
        public IActionResult GetBytes(Guid id, string ext)
        {
            var resultado = Contexts.ArchivosRepositorio.ObtenerArchivo(id);

            if (resultado != null)
            {
                // The match is exact and case-sensitive, so "PDF" falls through to 204 No Content;
                // png is also sent as image/jpg.
                if (ext == "pdf")
                {
                    return File(resultado.ArchivoEnBytes, "application/pdf");
                }
                else if (ext == "jpg" || ext == "jpeg" || ext == "png")
                {
                    return File(resultado.ArchivoEnBytes, "image/jpg");
                }
                else if (ext == "xml")
                {
                    return File(resultado.ArchivoEnBytes, "application/xml");
                }
                else
                {
                    return NoContent();
                }
            }

            // Reached only when no record exists for the id.
            return BadRequest();
        }

    }

}
