/*
 * Returns, for the caller's tenant, a combined list of contacts: one contact per branch found for
 * the route id, followed by every contact whose client has that id. The tenant is resolved from
 * the signed-in user and its loaded Inquilino, and each query is also filtered by that tenant id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ContactoController : Controller
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        public ContactoController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        [Route("ContactSucursales/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<Contacto>>> GetContacto(Guid id)
        {
            List<Contacto> ListaARegresar = new List<Contacto>();
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            var usercontodo = context.Users
             .Where(x => x.Id == user.Id)
             .Include(x => x.Inquilino)
             .FirstOrDefault();
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // The route id is matched against the branch's tenant id and must also equal the
            // caller's tenant, so branches are found only when the id is the caller's own tenant
            // id.
            List<Sucursal> listasucursales = context.Sucursales.Where(x => x.InquilinoId == id && x.InquilinoId == inquilinoId).ToList();            
            List<Guid> listadeguid = new List<Guid>();
            foreach (var item in listasucursales)
            {
                if(item.Contacto.Count>0)
                    listadeguid.Add(item.SucursalId);
            }            
            foreach (Guid GuidSucursal in listadeguid)
            {
                // Takes just the first contact of each branch, so a branch with three contacts
                // adds one entry to the result.
                ListaARegresar.Add(context.Contactos.Where(x => x.Sucursal.SucursalId == GuidSucursal).FirstOrDefault());
            }
            // Here the same route id is read as a client id, still restricted to the caller's
            // tenant; these results are appended after the branch contacts.
            var objetos = await context.Contactos.Where(x => x.Cliente.ClienteId == id && x.Cliente.InquilinoId == inquilinoId).ToListAsync();
            if (objetos != null)
            {
                foreach (var item in objetos)
                {
                    ListaARegresar.Add(item);
                }
            }
            return ListaARegresar;
        }
    }
}
