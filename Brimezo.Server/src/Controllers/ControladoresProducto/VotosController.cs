/*
 * Receives the star vote that the product detail page posts (api/Votos). Each user keeps one vote per
 * product: a new vote replaces the previous one. ProductoController reads them back as the average and
 * the caller's own vote.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class VotosController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;

        public VotosController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            this.userManager = userManager;
        }

        [HttpPost]
        public async Task<ActionResult> Post(VotoProducto voto)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (!await context.Productos.AnyAsync(x => x.ProductoId == voto.ProductoId))
            {
                return NotFound();
            }

            var votoActual = await context.VotoProductos.FirstOrDefaultAsync(x => x.ProductoId == voto.ProductoId && x.UserId == user.Id);
            if (votoActual == null)
            {
                votoActual = new VotoProducto { ProductoId = voto.ProductoId, UserId = user.Id };
                context.Add(votoActual);
            }
            votoActual.Voto = voto.Voto;
            votoActual.Fecha_voto = DateTime.Now;
            await context.SaveChangesAsync();
            return Ok();
        }
    }
}
