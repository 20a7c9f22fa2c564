/*
 * Serves an admin-only REST API over the Herramientas table, scoped per tenant. Every action first
 * resolves the caller's tenant id through InquilinoActualAsync, then filters or stamps rows with
 * it, so one tenant's requests never read, edit or remove another tenant's tools. Reads return the
 * entities directly, and each write is committed with a single SaveChangesAsync per request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Proyectos;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.Proyectos
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
    public class HerramientaController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;        

        public HerramientaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Finds the signed-in user, then reloads that user with the Inquilino navigation included
        /// so the tenant id can be read; every action depends on this value.
        /// </summary>
        private async Task<Guid> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            var u = await context.Users.Include(x => x.Inquilino).Where(x => x.Id == user.Id).FirstOrDefaultAsync();
            return u.Inquilino.InquilinoId;            
        }

        [HttpGet]
        public async Task<ActionResult<List<Herramienta>>> Get(bool soloDisponibles = false)
        {
            var inquilinoId = await InquilinoActualAsync();
            // The tenant filter is always applied, and the optional availability filter is
            // composed onto it, so both run in the database as one query.
            var query = context.Herramientas.Where(x => x.InquilinoId == inquilinoId);

            if (soloDisponibles)
            {
                query = query.Where(x => x.Estado == EstadoHerramienta.Disponible);
            }

            return await query.OrderBy(x => x.Nombre).ToListAsync();
        }        

        [HttpGet("{id}")]
        public async Task<ActionResult<Herramienta>> Get(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            // Matching on both id and tenant means a tool belonging to another tenant looks
            // missing, and the caller gets 404 instead of the record.
            var item = await context.Herramientas.FirstOrDefaultAsync(x => x.HerramientaId == id && x.InquilinoId == inquilinoId);

            if (item == null)
            {
                return NotFound();
            }

            return item;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Herramienta herramienta)
        {
            var inquilinoId = await InquilinoActualAsync();
            // The tenant is taken from the session, overwriting any value the client sent.
            herramienta.InquilinoId = inquilinoId;
            
            // A client may supply its own id; an empty Guid is replaced with a fresh one.
            if(herramienta.HerramientaId == Guid.Empty)
                herramienta.HerramientaId = Guid.NewGuid();
                
            if(herramienta.FechaAlta == default)
                herramienta.FechaAlta = DateTime.Now;

            // Clearing these navigations keeps EF Core from inserting an attached order or
            // movement graph along with the tool; a supplied OrdenCompraId still links an existing
            // order.
            herramienta.OrdenCompra = null; // Evitar crear nueva orden
            herramienta.Movimientos = null; // Evitar movimientos
            
            context.Herramientas.Add(herramienta);
            await context.SaveChangesAsync();

            return herramienta.HerramientaId;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Herramienta herramienta)
        {
            var inquilinoId = await InquilinoActualAsync();
            var item = await context.Herramientas.FirstOrDefaultAsync(x => x.HerramientaId == herramienta.HerramientaId && x.InquilinoId == inquilinoId);

            if (item == null)
            {
                return NotFound();
            }

            // Only these fields are copied onto the tracked entity; id, tenant and FechaAlta keep
            // their stored values.
            item.Nombre = herramienta.Nombre;
            item.CodigoActivo = herramienta.CodigoActivo;
            item.Categoria = herramienta.Categoria;
            item.Estado = herramienta.Estado;
            item.CostoReposicion = herramienta.CostoReposicion;
            item.OrdenCompraId = herramienta.OrdenCompraId;
            item.FechaCompra = herramienta.FechaCompra;
            item.CostoCompra = herramienta.CostoCompra;

            await context.SaveChangesAsync();

            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            var item = await context.Herramientas.FirstOrDefaultAsync(x => x.HerramientaId == id && x.InquilinoId == inquilinoId);

            if (item == null)
            {
                return NotFound();
            }

            // A tool in the EnUso state is refused with 400; a tool in any other state is deleted.
            if(item.Estado == EstadoHerramienta.EnUso)
            {
                return BadRequest("No se puede borrar una herramienta que esta en uso.");
            }   

            context.Remove(item);
            await context.SaveChangesAsync();

            return NoContent();
        }
    }
}
