/*
 * Create, read, update and delete endpoints for Turnos records, each limited to the signed-in
 * user's tenant. Every action loads the user with its Inquilino to get the tenant id, sets that id
 * on writes and adds it to every lookup, so records of other tenants behave as missing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class TurnosController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        public TurnosController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Turnos turno)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();
            // The tenant id from the request body is replaced with the caller's, so a client
            // cannot create a record for another tenant.
            turno.InquilinoId = usercontodo.Inquilino.InquilinoId;
            context.Add(turno);
            await context.SaveChangesAsync();
            return turno.TurnosId;
        }


        [HttpGet]
        public async Task<ActionResult<List<Turnos>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
            .Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino)
            .FirstOrDefault();
            var queryable = context.Turnos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).AsQueryable();
            // Pagination headers are computed from the whole tenant query before the requested
            // page is fetched.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Turnos>> Get(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
            .Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino)
            .FirstOrDefault();
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // Returns 404 both for an unknown id and for an id that belongs to another tenant.
            var vendedor = await context.Turnos.FirstOrDefaultAsync(x => x.TurnosId == id && x.InquilinoId == inquilinoId);
            if (vendedor == null)
            {
                return NotFound();
            }
            return vendedor;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Turnos turno)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
            .Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino)
            .FirstOrDefault();
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // Existence is checked with the tenant filter before the untracked entity is attached,
            // so an update cannot reach another tenant's row.
            var existe = await context.Turnos.AnyAsync(x => x.TurnosId == turno.TurnosId && x.InquilinoId == inquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            // Forcing the caller's tenant keeps the row in the same tenant even if the body
            // carries a different InquilinoId.
            turno.InquilinoId = inquilinoId;
            // Marking the whole entity Modified writes every mapped column from the body, so
            // fields the client leaves out are stored as their default values.
            context.Attach(turno).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users
            .Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino)
            .FirstOrDefault();
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var existe = await context.Turnos.AnyAsync(x => x.TurnosId == id && x.InquilinoId == inquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            // Deletes by key with a stub holding only the id, avoiding a load of the full row; the
            // tenant check above is what guards it.
            context.Remove(new Turnos() { TurnosId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
