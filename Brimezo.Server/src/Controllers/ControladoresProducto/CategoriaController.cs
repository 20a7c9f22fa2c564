/*
 * Manages product categories arranged by Nivel. Level 0 categories form the public top list, and
 * level 1 categories point to a parent through SubId. Categories can also be linked to products. A
 * new category is stamped with the Inquilino of the signed-in user, read through UserManager and
 * then the context. Subcategory lists are paged by helper extensions that also write paging data
 * to the response. Every action except the top-level list needs an admin bearer token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CategoriaController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ILogger<CategoriaController> logger;
        public CategoriaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, ILogger<CategoriaController> logger)
        {
            this.context = context;
            this.userManager = userManager;
            this.logger = logger;
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<ActionResult<List<Categoria>>> Get()
        {
            // Only root categories (Nivel 0) are listed here; children come from GetSubcategoria.
            return await context.Categorias.Where(x=>x.Nivel == 0).ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Categoria>> Get(Guid id)
        {
            return await context.Categorias.FirstOrDefaultAsync(x => x.CategoriaId == id);
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Categoria categoria)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if(user is null)
            {
                return NotFound("Usuario no encontrado, favor de iniciar sesión");
            }

            // The user is reloaded from the context with Cliente and Inquilino included, because
            // the InquilinoId set on the category comes from that navigation.
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x=>x.Cliente).Include(x=>x.Inquilino).FirstOrDefault();

            categoria.InquilinoId = usercontodo.Inquilino.InquilinoId;
            categoria.Activo = true;
            context.Add(categoria);
            await context.SaveChangesAsync();
            return categoria.CategoriaId;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Categoria categoria)
        {
            // Attach with Modified marks every column as changed, so the whole entity sent by the
            // client overwrites the stored row.
            context.Attach(categoria).State = EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var existe = await context.Categorias.AnyAsync(x => x.CategoriaId == id);

            if (!existe)
            {
                return NotFound();
            }

            // A stub holding only the key is removed, so the entity never has to be loaded. The
            // AnyAsync check above turns a missing id into a 404 instead of an error on save.
            context.Remove(new Categoria() { CategoriaId= id });
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpGet]
        [Route("Sub/{id}/{nivel}")]
        public async Task<ActionResult<Categoria>> GetSub(Guid id, int nivel)
        {
            return await context.Categorias.FirstOrDefaultAsync(x => x.CategoriaId == id && x.Nivel == nivel); 
        }

        [HttpGet]
        [Route("Subcategoria/{id}")]
        public async Task<ActionResult<List<Categoria>>> GetSubcategoria([FromQuery] PaginacionDTO paginacion, Guid id)
        {
            // Paging data is computed from the full filtered query before Paginar narrows it to
            // the requested page.
            var queryable = context.Categorias.AsQueryable().Where(x => x.Nivel == 1 && x.SubId == id);
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [HttpPost]
        [Route("TipodeProducto")]
        public async Task<ActionResult> Post(CategoriaProducto categoriaproducto)
        {
            // As with cart items, the keys come from the nested Producto and Categoria, and the
            // navigations are nulled so only the link row is inserted.
            categoriaproducto.ProductoId = categoriaproducto.Producto.ProductoId;
            categoriaproducto.CategoriaId = categoriaproducto.Categoria.CategoriaId;
            categoriaproducto.Producto = null!;
            categoriaproducto.Categoria = null!;
            context.Add(categoriaproducto);
            await context.SaveChangesAsync();
            return Ok();
        }
    }
}
