/*
 * Serves tenant-scoped create, list, page, view, update and delete endpoints for branches
 * (Sucursal) to bearer-authenticated admins. Each action resolves the calling user through
 * UserManager and reloads that user with its Inquilino. It uses that tenant id both to stamp
 * written data and to filter every query, so a branch of another tenant behaves as missing. Update
 * reconciles the submitted address and contact lists against the stored ones, and a single
 * SaveChangesAsync commits everything.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers.ControladoresNomina;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class SucursalController : ControllerBase
{
    /// <summary>
    /// Entity states set during a method are written only when SaveChangesAsync runs.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;

    public SucursalController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        this.context = context;
        _userManager = userManager;

    }

    [HttpPost]
    public async Task<ActionResult<Guid>> Post(Sucursal sucursal)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        // The tenant comes from the stored user, never from the request body, and overwrites any
        // InquilinoId the client sent.
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        sucursal.InquilinoId = usercontodo.Inquilino.InquilinoId;

        foreach (var contacto in sucursal.Contacto)
        {
            // Each new contact gets server local time before the branch and its contacts are added
            // together as one graph.
            contacto.Fecha_Registro = DateTime.Now;
        }        

        context.Add(sucursal);
        await context.SaveChangesAsync();
        return sucursal.SucursalId;
        
    }

    [HttpGet]
    public async Task<ActionResult<List<Sucursal>>> Get([FromQuery] PaginacionDTO paginacion)
    {
        
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

        var queryable = context.Sucursales.Where(x=>x.InquilinoId== usercontodo.Inquilino.InquilinoId).AsQueryable();
        // The helper receives the full tenant-filtered query and the page size before Paginar
        // narrows it to one page.
        await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable,paginacion.CantidadRegistros);
        return await queryable.Paginar(paginacion).ToListAsync();
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<Sucursal>> Get(Guid id)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        var inquilinoId = usercontodo.Inquilino.InquilinoId;

        // Matching on both id and tenant makes another tenant's branch return NotFound like an
        // unknown id; Direccion, Contacto and Almacenes are loaded for the detail view.
        var sucursal = await context.Sucursales
                                .Where(x=>x.SucursalId == id && x.InquilinoId == inquilinoId)
                                .Include(x => x.Direccion)
                                .Include(x=>x.Contacto)
                                .Include(x => x.Almacenes)
                                .FirstOrDefaultAsync();


        if (sucursal is null)
        {
            return NotFound();
        }
        return sucursal;
    }

    [HttpGet("Actualizar/{id}")]
    public async Task<ActionResult<Sucursal>> PutGet(Guid id)
    {
        // Reuses Get(id), so the same tenant check applies: a found branch arrives in Value,
        // NotFound in Result.
        var proveedorActionResult = await Get(id);
        if (proveedorActionResult.Result is NotFoundResult)
        {
            return NotFound();
        }
        var sucursal = proveedorActionResult.Value;
        return sucursal!;
    }

    [HttpPut]
    public async Task<ActionResult> Put(Sucursal sucursal)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        var inquilinoId = usercontodo.Inquilino.InquilinoId;

        // Ownership is confirmed before any submitted child id is trusted.
        var existe = await context.Sucursales.AnyAsync(x => x.SucursalId == sucursal.SucursalId && x.InquilinoId == inquilinoId);
        if (!existe)
        {
            return NotFound();
        }

        var direccionesIdsActuales = await context.Direcciones
                                   .Where(x => x.Sucursal.SucursalId == sucursal.SucursalId)
                                   .Select(x => x.DireccionId)
                                   .ToListAsync();
        // A submitted address whose id is not already one of this branch's addresses rejects the
        // whole request, so another branch's records cannot be attached or overwritten. Addresses
        // without an id count as new. Direccion must be non-null.
        if (sucursal.Direccion!.Any(x => x.DireccionId is not null && !direccionesIdsActuales.Contains(x.DireccionId)))
        {
            return NotFound();
        }

        var contactosIdsActuales = await context.Contactos
                                 .Where(x => x.Sucursal.SucursalId == sucursal.SucursalId)
                                 .Select(x => x.ContactoId)
                                 .ToListAsync();
        // The same guard applies to contacts.
        if (sucursal.Contacto!.Any(x => x.ContactoId is not null && !contactosIdsActuales.Contains(x.ContactoId)))
        {
            return NotFound();
        }

        // Reasserts the server-side tenant before the branch is marked modified.
        sucursal.InquilinoId = inquilinoId;
        context.Entry(sucursal).State = EntityState.Modified;
        
        //guardar Direccion Sucursal
        foreach (var direccion in sucursal.Direccion!)
        {
            // An id marks an update of an existing row; a null id marks an insert.
            if (direccion.DireccionId is not null)
            {
                context.Entry(direccion).State = EntityState.Modified;
            }
            else
            {
                context.Entry(direccion).State = EntityState.Added;
            }
        }
        // Stored addresses absent from the submitted list are deleted. For example, stored {A, B}
        // with submitted {A, new} updates A, inserts the new address and removes B.
        var listadoDireccionesIds = sucursal.Direccion!.Select(x => x.DireccionId).ToList();
        var sucursalesDireccionesBorrar = await context.Direcciones
                                   .Where(x => !listadoDireccionesIds.Contains(x.DireccionId) &&  x.Sucursal.SucursalId==sucursal.SucursalId)
                                   .ToListAsync();
        context.RemoveRange(sucursalesDireccionesBorrar);
        
        //guardar Contacto Sucursal
        context.Entry(sucursal).State = EntityState.Modified;
        // The principal count covers the whole submitted list, so with two or more principals the
        // first loop iteration returns BadRequest before any save and nothing is written. Zero
        // principals is accepted.
        var sucursalesContactosPrincipal = sucursal.Contacto!.Where(x => x.Contacto_Principal).ToList();

        foreach (var contacto in sucursal.Contacto!)
        {
            if (contacto.ContactoId is not null)
            {
                if (sucursalesContactosPrincipal.Count>1)
                {
                    var message = "No puede haber más de un contacto principal!!";
                    return BadRequest(message);
                }
                
                context.Entry(contacto).State = EntityState.Modified;
            }
            else
            {
                if (sucursalesContactosPrincipal.Count>1)
                {
                    var message = "No puede haber más de un contacto principal!!";
                    return BadRequest(message);
                }
                context.Entry(contacto).State = EntityState.Added;
            }
        }
        var listadoContactoIds = sucursal.Contacto!.Select(x => x.ContactoId).ToList();
        // Contacts are reconciled like addresses: those missing from the submitted list are
        // removed.
        var sucursalesContactosBorrar = await context.Contactos
                                 .Where(x => !listadoContactoIds.Contains(x.ContactoId) && x.Sucursal.SucursalId==sucursal.SucursalId)
                                 .ToListAsync();
        context.RemoveRange(sucursalesContactosBorrar);
        
        // The branch update and all child inserts, updates and deletes are committed in this one
        // call.
        await context.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("{id}")]
    public async Task<ActionResult> Delete(Guid id)
    {   
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        var inquilinoId = usercontodo.Inquilino.InquilinoId;

        var existe = await context.Sucursales.AnyAsync(x => x.SucursalId == id && x.InquilinoId == inquilinoId);
        if (!existe)
        {
            return NotFound();
        }

        // Once ownership is confirmed, a stub carrying only the key lets EF Core delete the row
        // without loading it.
        context.Remove(new Sucursal() { SucursalId = id });
        await context.SaveChangesAsync();
        return NoContent();
    }
    
    
    [HttpGet]
    [Route("SucursalSimple")]
    public async Task<ActionResult<List<Sucursal>>> Get()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        // Returns an unpaged, tenant-filtered list with no related data loaded.
        return context.Sucursales.Where(x=>x.InquilinoId== usercontodo.Inquilino.InquilinoId).ToList();
    }

}
