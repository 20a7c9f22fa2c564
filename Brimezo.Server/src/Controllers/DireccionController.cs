/*
 * Serves admin-only address (Direccion) endpoints confined to the caller's tenant. Each action
 * resolves the tenant through InquilinoActualAsync, then filters reads or stamps writes with that
 * InquilinoId. New addresses are created for a customer that must belong to the same tenant, and
 * updates copy fields onto the tracked row one by one. Listings are returned per customer, or as a
 * combined list of branch and customer addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class DireccionController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public DireccionController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Looks up the current user through Identity, then reloads it from the context with
        /// Inquilino included, because the tenant id lives on that navigation.
        /// </summary>
        private async Task<Guid> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();
            return usercontodo.Inquilino.InquilinoId;
        }

        // -------------------------------------------------------
        // GET /api/direccion/PorCliente/{clienteId}
        // -------------------------------------------------------
        [HttpGet("PorCliente/{clienteId}")]
        public async Task<ActionResult<List<Direccion>>> GetPorCliente(Guid clienteId)
        {
            var inquilinoId = await InquilinoActualAsync();

            // An address matches only when both its tenant and its linked Cliente agree, so
            // addresses with no Cliente are left out; an unknown customer yields an empty list
            // rather than NotFound.
            return await context.Direcciones
                .Where(x => x.InquilinoId == inquilinoId && x.Cliente.ClienteId == clienteId)
                .ToListAsync();
        }

        // -------------------------------------------------------
        // POST /api/direccion/PorCliente/{clienteId}
        // -------------------------------------------------------
        [HttpPost("PorCliente/{clienteId}")]
        public async Task<ActionResult<Guid>> Post(Guid clienteId, Direccion direccion)
        {
            var inquilinoId = await InquilinoActualAsync();

            // The customer is looked up within the caller's tenant, so a customer id from another
            // company is answered with BadRequest.
            var cliente = await context.Clientes
                .FirstOrDefaultAsync(c => c.ClienteId == clienteId && c.InquilinoId == inquilinoId);

            if (cliente == null)
                return BadRequest("Cliente no encontrado");

            direccion.InquilinoId = inquilinoId;

            // DireccionId is nullable; a missing or empty key is replaced with a fresh Guid, while
            // a key sent by the client is kept as is.
            if (direccion.DireccionId == null || direccion.DireccionId == Guid.Empty)
                direccion.DireccionId = Guid.NewGuid();

            // Related objects sent in the body are cleared so EF does not try to insert or link
            // them; the address is tied only to the customer loaded above, which the context
            // already tracks.
            direccion.Banco    = null;
            direccion.Sucursal = null;
            direccion.Empleado = null;
            direccion.Cliente  = cliente;

            context.Direcciones.Add(direccion);
            await context.SaveChangesAsync();
            // Value cannot be null here, because the key was filled in above.
            return direccion.DireccionId.Value;
        }

        // -------------------------------------------------------
        // PUT /api/direccion
        // -------------------------------------------------------
        [HttpPut]
        public async Task<ActionResult> Put(Direccion direccion)
        {
            var inquilinoId = await InquilinoActualAsync();

            // The row is loaded by key and tenant together, so an id belonging to another company
            // gets NotFound.
            var dirDB = await context.Direcciones
                .FirstOrDefaultAsync(x => x.DireccionId == direccion.DireccionId && x.InquilinoId == inquilinoId);

            if (dirDB is null)
                return NotFound();

            // Only these address fields are copied onto the tracked row. Tenant, key and the links
            // to customer, branch, bank or employee keep their stored values, and EF writes just
            // the columns that changed.
            dirDB.NombreDireccion = direccion.NombreDireccion;
            dirDB.Calle           = direccion.Calle;
            dirDB.Num_int         = direccion.Num_int;
            dirDB.Num_ext         = direccion.Num_ext;
            dirDB.Colonia         = direccion.Colonia;
            dirDB.Codigo_postal   = direccion.Codigo_postal;
            dirDB.Ciudad          = direccion.Ciudad;
            dirDB.Estado          = direccion.Estado;
            dirDB.Latitud         = direccion.Latitud;
            dirDB.Longitud        = direccion.Longitud;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpGet]
        [Route("DirSucursales/{id}")]
        public async Task<ActionResult<List<Direccion>>> GetDirSucursal(Guid id)
        {

            List<Direccion> ListaARegresar = new List<Direccion>();

            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // Branches are selected only when the route id equals the caller's tenant id, because
            // both conditions compare the same InquilinoId column.
            List<Sucursal> SucursalesConDireccion = context.Sucursales.Where(x => x.InquilinoId == id && x.InquilinoId == inquilinoId).Include(x => x.Direccion).ToList();


            List<Guid> SucUtiles = new List<Guid>();


            // A branch's id is kept only when its Direccion collection, as held on the loaded
            // Sucursal, has at least one entry.
            foreach (var item in SucursalesConDireccion)
            {
                if (item.Direccion.Count>0)
                {
                    SucUtiles.Add(item.SucursalId);
                }
            }

            // For each kept branch, only the first matching address in the tenant is added, using
            // one query per branch; if none is found, a null entry is added.
            foreach (var GuidSucursal in SucUtiles)
            {
                ListaARegresar.Add(context.Direcciones.Where(x => x.Sucursal.SucursalId == GuidSucursal && x.InquilinoId == inquilinoId).FirstOrDefault());
            }

            // The same route id is then treated as a customer id, and that customer's tenant
            // addresses are appended after the branch ones, so branch addresses always come first
            // in the result.
            List<Direccion> Resultadoclientes = await context.Direcciones.Where(x => x.Cliente.ClienteId == id && x.InquilinoId == inquilinoId).ToListAsync();
            if (Resultadoclientes!=null)
            {
                foreach (Direccion item in Resultadoclientes)
                {
                    ListaARegresar.Add(item);
                }
            }

            return ListaARegresar;
        }
    }
}
