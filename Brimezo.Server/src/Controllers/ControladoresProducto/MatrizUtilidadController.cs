/*
 * Serves admin-only REST endpoints for MatrizdeUtilidades rows, each holding a Utilidad for one
 * price type and specialty pair, scoped to the calling user's tenant. Every action first resolves
 * the signed-in user through UserManager. It then reloads that user from context.Users with
 * Inquilino included to get InquilinoId, which it uses to filter or stamp rows. Post works as an
 * upsert keyed by tenant, price type and specialty. Put overwrites a row only if it already
 * belongs to the caller's tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
   
    public class MatrizUtilidadController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public MatrizUtilidadController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(MatrizdeUtilidades matrizdeutilidades)
        {
          
               // Obtener el inquilino del usuario actual
                var user = await _userManager.GetUserAsync(HttpContext.User);
                // The user is reloaded from context.Users so the Inquilino navigation can be
                // included; the tenant id comes from this reload.
                var usuario =     context.Users
                   .Include(x => x.Inquilino)
                   .Where(x => x.Id == user.Id).FirstOrDefault();         
                // The tenant always comes from the caller, replacing any InquilinoId the client
                // sent.
                matrizdeutilidades.InquilinoId = usuario.Inquilino.InquilinoId;      
        
            //Verificar si ya existe ese mismo tipo de precio y especialidad
            var anterior =  context.MatrizdeUtilidades.Where(x => x.InquilinoId == matrizdeutilidades.InquilinoId && x.TipoPrecioId == matrizdeutilidades.TipoPrecio.ConceptoId && x.TipoEspecialidadId == matrizdeutilidades.TipoEspecialidad.ConceptoId).FirstOrDefault();
            // An existing row for the same tenant, price type and specialty is updated in place.
            // Only Utilidad changes and the existing id is returned, so posting the same pair
            // twice leaves one row.
            if (anterior != null)
            {
                anterior.Utilidad = matrizdeutilidades.Utilidad;
                context.Update(anterior);
                await context.SaveChangesAsync();
                return anterior.MatrizdeUtilidadesId;
            }
            else
            {
                // The navigation objects are swapped for their foreign-key ids and set to null
                // before Add, so the new row links to existing rows instead of EF inserting the
                // client-sent copies.
                matrizdeutilidades.TipoPrecioId = matrizdeutilidades.TipoPrecio.ConceptoId;
                matrizdeutilidades.TipoPrecio = null;
                matrizdeutilidades.TipoEspecialidadId = matrizdeutilidades.TipoEspecialidad.ConceptoId;
                matrizdeutilidades.TipoEspecialidad = null;
                context.Add(matrizdeutilidades);
                await context.SaveChangesAsync();
                return matrizdeutilidades.MatrizdeUtilidadesId;
            }


        }
        [HttpGet]

        public async Task<ActionResult<List<MatrizdeUtilidades>>> Get()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usuario = await context.Users
               .Include(x => x.Inquilino)
               .Where(x => x.Id == user.Id).FirstOrDefaultAsync();
            var inquilinoId = usuario.Inquilino.InquilinoId;
            // Both navigations are included so each row carries its price type and specialty
            // details; only the caller's tenant's rows are returned.
            return await context.MatrizdeUtilidades.Include(x => x.TipoEspecialidad).Include(x => x.TipoPrecio)
                .Where(x => x.InquilinoId == inquilinoId)
                .ToListAsync();
        }

        [HttpGet("{id}")]

        public async Task<ActionResult<MatrizdeUtilidades>> Get(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usuario = await context.Users
               .Include(x => x.Inquilino)
               .Where(x => x.Id == user.Id).FirstOrDefaultAsync();
            var inquilinoId = usuario.Inquilino.InquilinoId;
            // Filtering by tenant as well as id means another tenant's id gives the same null
            // result as an unknown one.
            return await context.MatrizdeUtilidades.FirstOrDefaultAsync(x => x.MatrizdeUtilidadesId == id && x.InquilinoId == inquilinoId);
        }

        [HttpPut]
        public async Task<ActionResult> Put(MatrizdeUtilidades matrizdeutilidades)
        {
            // Obtener el inquilino del usuario actual
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usuario = await context.Users
               .Include(x => x.Inquilino)
               .Where(x => x.Id == user.Id).FirstOrDefaultAsync();
            var inquilinoId = usuario.Inquilino.InquilinoId;

            // Existence is checked within the caller's tenant, so an id belonging to another
            // tenant answers 404, just like a missing one.
            var existe = await context.MatrizdeUtilidades
                .AsNoTracking()
                .AnyAsync(x => x.MatrizdeUtilidadesId == matrizdeutilidades.MatrizdeUtilidadesId && x.InquilinoId == inquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            // The tenant is reset before the full overwrite, so an update cannot move the row to
            // another tenant.
            matrizdeutilidades.InquilinoId = inquilinoId;

            // Every property is marked modified, so all columns, including TipoPrecioId and
            // TipoEspecialidadId, take the client's values.
            context.Attach(matrizdeutilidades).State = EntityState.Modified;
            await context.SaveChangesAsync();

            return NoContent();
        }
    }
}
