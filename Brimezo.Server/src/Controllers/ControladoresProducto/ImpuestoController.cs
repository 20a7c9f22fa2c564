/*
 * Provides admin-only REST endpoints over the Impuesto table: a paged list of all taxes or only
 * active ones, lookup by id, description search, full replace, delete, and a validated create.
 * Both paged GETs follow the same steps. They build a query, pass it unpaged to
 * InsertarParametrosPaginacionEnRespuesta, then apply Paginar and load the results. Post checks
 * the rate against the largest ValorMaximo among matching Tasaocuota rows. It then sets the
 * Local/Federal flag from the tax key, marks the row active and saves it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.DTOs;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;


namespace Brimezo.Server.Controllers.ControladoresProducto
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ImpuestoController : ControllerBase

    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;

        public ImpuestoController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            this.userManager = userManager;

        }

        [HttpGet]
        public async Task<ActionResult<List<Impuesto>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var queryable = context.Impuesto.AsQueryable();
            // The helper gets the query before Paginar narrows it, so whatever it writes into the
            // response covers every matching row, not just the current page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [Route("Impuestosparaproducto")]
        [HttpGet]
        public async Task<ActionResult<List<Impuesto>>> GetImpuestoparaProducto([FromQuery] PaginacionDTO paginacion)
        {
            // Only rows with Activo set are offered here; Post sets Activo to true on each new
            // tax, so newly created taxes appear in this list.
            var queryable = context.Impuesto.Where(x => x.Activo == true).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [HttpPost]

        public async Task<ActionResult<Guid>> Post(Impuesto impuesto)
        {
            // Rate validation runs when the incoming flag is not Local or the key is "1", "2" or
            // "3"; a Local tax with any other key skips every check in this block.
            if (impuesto.LocalOFederal != LocalOFederal.Local || impuesto.ClaveImpuesto == "1" || impuesto.ClaveImpuesto == "2" || impuesto.ClaveImpuesto == "3")
            {
                // The matching Tasaocuota rows are those with the same key whose RangoOfijo text
                // equals the enum name from ToString(). They are loaded with ToList, the maximum
                // ValorMaximo is taken in memory, and the result goes through a string to become a
                // decimal.
                var valor = Convert.ToString(
                   context.Tasaocuota.Where(x => x.ClaveImpuesto == impuesto.ClaveImpuesto && x.RangoOfijo == impuesto.RangoOFijo.ToString())
                  .ToList().Max(x => x.ValorMaximo)
                    );
                decimal valorMaximo = Convert.ToDecimal(valor);
                // A maximum of zero turns off both checks below. For example, with a maximum of
                // 0.16, a Tasa of 0.20 is rejected and 0.16 is quoted in the message.
                if (valorMaximo > 0.000m)
                {
                    if (impuesto.Tasa > valorMaximo)
                    {
                        var mensaje = "La tasa no puede ser mayor al valor máximo del rango: " + valorMaximo.ToString();
                        return BadRequest(mensaje);
                    }
                    if (impuesto.RangoOFijo == RangoOFijo.Rango)
                    {

                        // In range mode the tax's own ValorMaximo must also be nonzero.
                        if (Convert.ToDecimal(impuesto.ValorMaximo) == 0.000m)
                        {
                            string mensaje = "Si selecciono rango el valor máximo no puede ser 0";
                            return BadRequest(mensaje);
                        }

                    }

                }


            }
           


            // The client's flag is overwritten here, after the block above has already used it:
            // keys "1" to "3" become Federal and any other key becomes Local.
            if (impuesto.ClaveImpuesto == "1" || impuesto.ClaveImpuesto == "2" || impuesto.ClaveImpuesto == "3")
            {
                impuesto.LocalOFederal = LocalOFederal.Federal;
            }
            else
            {
                impuesto.LocalOFederal = LocalOFederal.Local;
            }

            // Because this check comes after the rate checks, a request that fails both gets the
            // rate message first.
            if (impuesto.Traslado == false && impuesto.Retención == false)
            {
                string mensaje = "Debes seleccionar al menos un tipo de impuesto, Retención o Traslado";
                return BadRequest(mensaje);
            }

            // Federal taxes get a fixed end-of-validity date parsed from a string literal; Local
            // taxes keep the value the client sent.
            if (impuesto.LocalOFederal == LocalOFederal.Federal)
            {
                var fecha = "01/01/2017"
                    ;
                impuesto.FechaFinDeVigencia = Convert.ToDateTime(fecha);
            }
            impuesto.Activo = true;
            context.Add(impuesto);
            await context.SaveChangesAsync();

            return impuesto.ImpuestoId;
        }

        [HttpGet("{id}")]

        public async Task<ActionResult<Impuesto>> Get(Guid id)
        {
            var item = await context.Impuesto.FirstOrDefaultAsync(x => x.ImpuestoId == id);
            if (item is null)
            {
                return NotFound();
            }

            return item;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Impuesto impuesto)
        {
            // Attach with Modified writes every column from the client's object, including Activo
            // and LocalOFederal, without the checks Post applies.
            context.Attach(impuesto).State = EntityState.Modified;
            await context.SaveChangesAsync();

            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var existe = await context.Impuesto.AnyAsync(x => x.ImpuestoId == id);
            if (!existe)
            {
                return NotFound();
            }

            // A stub holding only the key is enough for the delete, so the full row is never
            // loaded; the AnyAsync check before it turns an unknown id into 404.
            context.Remove(new Impuesto() { ImpuestoId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpGet("buscar/{textoBusqueda}")]
        public async Task<ActionResult<List<Impuesto>>> Get(string textoBusqueda)
        {
            // Blank or whitespace-only text returns an empty list instead of matching every row.
            if (string.IsNullOrWhiteSpace(textoBusqueda)) { return new List<Impuesto>(); }
            // Both sides are lowercased so the Contains match ignores case.
            textoBusqueda = textoBusqueda.ToLower();
            return await context.Impuesto
                .Where(x => x.Descripcion.ToLower().Contains(textoBusqueda))
                .ToListAsync();
        }

    }
}
