/*
 * Serves the create, read, update and delete endpoints for product types owned by the caller's
 * tenant (Inquilino), open only to Bearer-authenticated users in the admin or adminHotel roles.
 * Most actions first load the signed-in user with its Inquilino. Creation stamps that tenant's id
 * onto the new record, listing filters by it, and update and delete check it before changing
 * anything. PutGet reuses Get(id) to build an edit model. That model holds the linked categories
 * and the top-level categories not yet linked.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.Models.ConfigProducto;


namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin,adminHotel")]
    public class TipodeProductoController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly IMapper mapper;

        public TipodeProductoController (ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper)
        {
            this.context = context;
            this.userManager = userManager;
            this.mapper = mapper;
        }
        /// <summary>
        /// Resolves the identity user from the request claims, then reloads it from the context
        /// with Inquilino included, because callers dereference usuario.Inquilino.InquilinoId.
        /// </summary>
        private async Task<ApplicationUser> ObtenerUsuario()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            return await context.Users.Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino).FirstOrDefaultAsync();
        }
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(TipodeProducto tipodeproducto)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            var userDB = context.Users.Where(x => x.Id == user.Id)
            .Include(x=> x.Cliente)
            .Include(x=> x.Inquilino).FirstOrDefault();

            // The tenant id always comes from the caller's own record, so any InquilinoId sent in
            // the body is overwritten.
            tipodeproducto.InquilinoId = userDB.Inquilino.InquilinoId;

            context.Add(tipodeproducto);
            await context.SaveChangesAsync();
            return tipodeproducto.TipodeProductoId;
        }
        [HttpGet]
        public async Task<ActionResult<List<TipodeProducto>>> Get()
        {
            var usuario = await ObtenerUsuario();
            return await context.TipodeProducto.Where(x => x.InquilinoId == usuario.Inquilino.InquilinoId).ToListAsync();
        }
        /// <summary>
        /// Returns the category links of one product type, with each Categoria loaded and the
        /// results ordered by category name, one page at a time.
        /// </summary>
        [Route("Categoria/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<CategoriaTipodeProducto>>> GetCategoria([FromQuery] Brimezo.Shared.DTOs.PaginacionDTO paginacion, Guid id)
        {
            var queryable = context.CategoriaTipodeProductos.AsQueryable()
            .Where(x=> x.TipodeProductoId == id)
            .Include(x=> x.Categoria)
            .OrderBy(x=> x.Categoria.Nombre);

            // The helper receives the whole filtered query before Paginar slices it, so the
            // pagination data it writes to the response covers every match, not just this page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }
        [HttpGet("{id}")]
        public async Task<ActionResult<TipodeProductoDTO>> Get(Guid id)
        {
            var tipodeproducto = await context.TipodeProducto
            .Where(x => x.TipodeProductoId == id)
            .Include(x => x.CategoriaTipodeProducto)
            .ThenInclude(x => x.Categoria)
            .FirstOrDefaultAsync();
            if (tipodeproducto is null)
            {
                return NotFound();
            }
            var model = new TipodeProductoDTO();
            model.TipodeProducto = tipodeproducto;
            // Flattens the join rows into their categories; a type with no links yields an empty
            // list, not null.
            model.Categoria = tipodeproducto.CategoriaTipodeProducto.Select(x =>x.Categoria).ToList();
            return model;
        }
        [Route("Actualizar/{id}")]
        [HttpGet]
        public async Task<ActionResult<TipodeProductoActualizacionDTO>> PutGet(Guid id)
        {
            // When Get finds the record, Result is null and Value carries the DTO, so only the
            // NotFoundResult case needs checking here.
            var tipodeproductoActionResult = await Get(id);
            if (tipodeproductoActionResult.Result is NotFoundResult)
            {
                return NotFound();
            }

            var tipodeproductoVisualizarDTO = tipodeproductoActionResult.Value;
            var categoriaSeleccionadosIds = tipodeproductoVisualizarDTO.Categoria.Select(x=> x.CategoriaId).ToList();
            // Offers only level-0 categories that are not already linked; for example, with {A}
            // linked and level-0 categories {A, B, C}, this yields {B, C}.
            var categoriaNoSeleccionados = await context.Categorias.Where(x=> x.Nivel == 0)
            .Where(x=> !categoriaSeleccionadosIds.Contains(x.CategoriaId)).ToListAsync();

            var model = new TipodeProductoActualizacionDTO();
            model.TipodeProducto = tipodeproductoVisualizarDTO.TipodeProducto;
            model.CategoriaNoSeleccionados = categoriaNoSeleccionados;
            model.CategoriaSeleccionados = tipodeproductoVisualizarDTO.Categoria;
            
            return model;
        }

        [HttpPut]
        public async Task<ActionResult> Put(TipodeProducto tipodeproducto)
        {
            var tipodeproductoDB = await context.TipodeProducto.FirstOrDefaultAsync(x => x.TipodeProductoId == tipodeproducto.TipodeProductoId);
            if (tipodeproductoDB is null) { return NotFound(); }
            var usuario = await ObtenerUsuario();
            // A record belonging to another tenant gets the same NotFound as a missing one.
            if (tipodeproductoDB.InquilinoId != usuario.Inquilino.InquilinoId) { return NotFound(); }
            // AutoMapper copies the request values onto the tracked entity, so SaveChanges writes
            // them as an update.
            tipodeproductoDB = mapper.Map(tipodeproducto, tipodeproductoDB);
            // The raw DELETE runs immediately, before SaveChanges, clearing every existing link.
            // The links assigned on the next line are then inserted as new rows when the changes
            // are saved.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM CategoriaTipodeProductos WHERE TipodeProductoId = {tipodeproducto.TipodeProductoId};");
            tipodeproductoDB.CategoriaTipodeProducto = tipodeproducto.CategoriaTipodeProducto;
            await context.SaveChangesAsync();
            return NoContent();
        }

       
        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
           var usuario = await ObtenerUsuario();
           var existe = await context.TipodeProducto.AnyAsync(x=> x.TipodeProductoId == id && x.InquilinoId == usuario.Inquilino.InquilinoId);
            if (!existe)
            {
                return NotFound();
            }
            // A stub holding only the key is enough for EF to issue the delete without loading the
            // row; the AnyAsync check above has already confirmed it exists for this tenant.
            context.Remove(new TipodeProducto() {TipodeProductoId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
