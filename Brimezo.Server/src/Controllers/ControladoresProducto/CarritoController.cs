/*
 * Admin-only endpoints for shopping carts backed by the EF Core context. POST saves each item and
 * then the cart, GET lists all carts, and GET by id loads one cart with its items and their
 * products.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.ConfigProducto;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CarritoController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        public CarritoController(ApplicationDbContext context)
        {
            this.context = context;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Carrito carrito)
        {
            foreach (var articulo in carrito.Articulos)
            {
                // Each item's foreign key is copied from its nested product, and the navigation is
                // cleared so EF Core inserts only the link and not the product. Changes are saved
                // once per item, before the cart itself is added.
                articulo.ProductoId = articulo.Producto.ProductoId;
                articulo.Producto = null;
                context.ArticuloCarritos.Add(articulo);
                context.SaveChanges();
            }

            context.Add(carrito);
            context.SaveChanges();
            return carrito.CarritoId;
        }

        [HttpGet]
        public async Task<ActionResult<List<Carrito>>> Get()
        {
            return await context.Carritos.ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Carrito>> Get(Guid id)
        {
            var carrito = await context.Carritos.Where(x => x.CarritoId == id)
                .Include(x => x.Articulos).ThenInclude(x => x.Carrito)
                .Include(x => x.Articulos).ThenInclude(x => x.Producto)
                .FirstOrDefaultAsync();

            if (carrito is null)
            {
                return NotFound();
            }

            // Items are re-sorted by their id so the response lists them in a stable order.
            carrito.Articulos = carrito.Articulos.OrderBy(x => x.ArticuloCarritoId).ToList();
            return carrito;
        }
    }
}
