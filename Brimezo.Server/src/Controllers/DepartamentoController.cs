/*
 * Serves the admin-only department endpoints, each scoped to the tenant (Inquilino) of the
 * signed-in user. Every action first resolves that tenant by loading the Identity user together
 * with its Inquilino. It then filters Departamentos by that InquilinoId, or stamps new and updated
 * records with it. Updates and deletes confirm that the record belongs to the tenant before
 * touching it, and creation assigns the next Clave number.
 */
using Brimezo.Server.Contexts;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class DepartamentoController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IMapper mapper;

        public DepartamentoController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper)
        {
            this.context = context;
            this._userManager = userManager;
            this.mapper = mapper;
        }

        [HttpGet]
        public async Task<ActionResult<List<Departamento>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            // Only departments whose InquilinoId matches the caller's tenant are listed.
            var queryable = context.Departamentos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).AsQueryable();
            // The helper receives the filtered query before paging, so it works over the whole
            // tenant set rather than a single page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Resolves the caller's tenant id in two steps: Identity finds the user from the request
        /// principal, then the context reloads that user with Inquilino included, because the
        /// tenant id lives on that navigation.
        /// </summary>
        private async Task<Guid> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            return usercontodo.Inquilino.InquilinoId;
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Departamento>> Get(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            // Both id and tenant must match, so another company's department looks the same as a
            // missing one; a miss returns null rather than NotFound.
            return await context.Departamentos.FirstOrDefaultAsync(x => x.DepartamentoId == id && x.InquilinoId == inquilinoId);
        }

        [HttpPut]
        public async Task<ActionResult> Put(Departamento dpto)
        {
            var inquilinoId = await InquilinoActualAsync();
            // This check confines the update to the caller's tenant; without it, the Attach below
            // would overwrite any department with that id.
            var existe = await context.Departamentos.AnyAsync(x => x.DepartamentoId == dpto.DepartamentoId && x.InquilinoId == inquilinoId);

            if (!existe)
            {
                return NotFound();
            }

            // The tenant is set on the server side, so the request body cannot move the record to
            // another company.
            dpto.InquilinoId = inquilinoId;
            // Marking the attached entity Modified writes every mapped column from the body, so
            // any field the client omits is saved with its default value.
            context.Attach(dpto).State = EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Departamento dpto)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            dpto.InquilinoId = usercontodo.Inquilino.InquilinoId;

            // The next Clave is one above the highest Clave in the Departamentos table; for
            // example, a highest of 7 gives 8, and an empty table gives 1.
            var ultimoid = context.Departamentos.OrderBy(x => x.Clave).LastOrDefault();
            dpto.Clave = (ultimoid?.Clave ?? 0) + 1;

            context.Add(dpto);

            await context.SaveChangesAsync();
            return dpto.DepartamentoId;
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            var cualquiera = await context.Departamentos.AnyAsync(x => x.DepartamentoId == id && x.InquilinoId == inquilinoId);

            if (!cualquiera)
            {
                return NotFound();
            }

            // Removing a stub that holds only the key lets EF issue the delete without loading the
            // row; the tenant check above decides which ids reach this point.
            context.Remove(new Departamento() { DepartamentoId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
