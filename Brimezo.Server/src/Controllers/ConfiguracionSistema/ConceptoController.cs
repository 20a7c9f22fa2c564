/*
 * Serves an admin-only, bearer-authenticated API for concept records that are scoped to the
 * caller's tenant. Each action resolves the signed-in user through UserManager and reloads that
 * user with its Inquilino. The resulting InquilinoId filters every read and stamps the writes.
 * Listing filters, searches and pages in memory after loading the tenant's rows. Other actions
 * return single records, lists by type, or the concepts linked to a client through
 * ConfiguracionAjustes, and GuardarNuevoAjuste replaces the adjustment held for a configuration
 * and type.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Controllers.ConfiguracionSistema
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ConceptoController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public ConceptoController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Concepto concepto)
        {
            // GetUserAsync looks up the user from the identifier claim of the bearer principal;
            // the row it returns is used only for its Id.
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            // The user is queried again with Include so the Inquilino navigation is loaded,
            // because its InquilinoId is what ties the new concept to the caller's tenant.
            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            concepto.InquilinoId = usercontodo.Inquilino.InquilinoId;

            // The count covers every row in the Conceptos set, loaded into memory. With 4 rows
            // stored, the new concept gets Ordenar 5.
            concepto.Ordenar = context.Conceptos.ToList().Count() + 1;

            context.Add(concepto);
            await context.SaveChangesAsync();

            return concepto.ConceptoId;
        }

        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Concepto>>> Get(string buscar, bool filtro, int pagina, int registros_por_pagina = 15)
        {

            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            List<Concepto> listaRegresar;
            // When filtro is true, only active concepts are returned. Either branch materializes
            // the tenant's whole list, so the search and paging below run in memory.
            if (filtro)
            {
                listaRegresar = context.Conceptos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).Where(x => x.Activo == true).ToList();
            }
            else
            {
                listaRegresar = await context.Conceptos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToListAsync();
            }


            if (!string.IsNullOrEmpty(buscar))
            {
                var palabras = buscar.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in palabras)
                {
                    // Each word narrows the previous result, so a row must contain every word. For
                    // example, "iva 16" keeps only rows where both "iva" and "16" appear in the
                    // enum name of Tipo, in Descripcion or in Valor. Contains is case-sensitive
                    // here.
                    listaRegresar = listaRegresar.Where(x => x.Tipo.ToString().Contains(item) || x.Descripcion.Contains(item) || x.Valor.Contains(item)).ToList();
                }
            }

            int totalregistros = 0;
            int paginastotales = 0;

            // The total is taken before paging, so it counts every match and not just the current
            // page.
            totalregistros = listaRegresar.Count();

            // Pages start at 1. With pagina 2 and 15 per page, 15 rows are skipped and the next 15
            // are taken. A negative skip count skips nothing.
            listaRegresar = listaRegresar.Skip((pagina - 1) * registros_por_pagina).Take(registros_por_pagina).ToList();

            // Rounding up counts a partial last page. For example, 31 records at 15 per page gives
            // 3 pages, and 0 records gives 0 pages.
            paginastotales = (int)Math.Ceiling((double)totalregistros / registros_por_pagina);

            var repuesta = new PaginadorGenerico<Concepto>()
            {
                RegistrosPorPagina = registros_por_pagina,
                TotalRegistros = totalregistros,
                TotalPaginas = paginastotales,
                PaginaActual = pagina,
                BusquedaActual = buscar,
                FiltroRFC = filtro,
                Resultado = listaRegresar
            };


            return repuesta;
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Concepto>> Get(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // Matching on both id and tenant means an id owned by another tenant yields null,
            // exactly like an id that does not exist.
            return await context.Conceptos
          .FirstOrDefaultAsync(x => x.ConceptoId == id && x.InquilinoId == inquilinoId);
        }

        [HttpPut]
        public async Task<ActionResult> Put(Concepto concepto)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // The existence check is limited to the caller's tenant, so an id from another tenant
            // gets NotFound instead of being overwritten.
            bool existe = await context.Conceptos.AnyAsync(x => x.ConceptoId == concepto.ConceptoId && x.InquilinoId == inquilinoId);
            if (!existe)
            {
                return NotFound();
            }

            // The tenant is forced to the caller's, whatever the body sent, so an update cannot
            // move a concept to another tenant.
            concepto.InquilinoId = inquilinoId;

            // Marking the attached entity as Modified updates every mapped column from the posted
            // body, not only the ones that changed.
            context.Attach(concepto).State = EntityState.Modified;
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            bool registro = await context.Conceptos.AnyAsync(x => x.ConceptoId == id && x.InquilinoId == inquilinoId);
            if (!registro)
            {
                return NotFound();
            }
            // A stub that carries only the key lets EF issue the DELETE without loading the row.
            // AnyAsync above does not track entities, so no tracked instance conflicts with the
            // stub.
            context.Remove(new Concepto { ConceptoId = id });
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpGet("ListaMatriz/{tipo}")]
        public async Task<ActionResult<List<Concepto>>> GetList(TipoDeConcepto tipo)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            // Returns the caller's concepts of one type; an empty list comes back when none match.
            var lista = context.Conceptos.Where(x => x.Tipo == tipo && x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();

            if (lista == null)
            {
                return NotFound();
            }

            return lista;
        }

        [Route("ListaConceptos")]
        [HttpGet]
        public async Task<ActionResult<List<Concepto>>> Get()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            return await context.Conceptos.Where(x => x.InquilinoId == inquilinoId).ToListAsync();
        }


        [HttpGet("{clienteId}/{tipo}")]
        public async Task<ActionResult<List<Concepto>>> Get(Guid clienteId, TipoDeConcepto tipo)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // Configurations are selected by client alone. The tenant restriction is applied below
            // through each adjustment's Concepto.InquilinoId.
            var configuracion = context.ConfiguraciondelSistema.Where(x => x.ClienteId == clienteId).ToList();

            List<ConfiguracionAjustes> listaconceptos = new List<ConfiguracionAjustes>();

            foreach (var item in configuracion)
            {
                // One query runs per configuration of the client. Include loads Concepto both for
                // the tenant filter and for the values returned.
                var consulta = context.ConfiguracionAjustes.Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistemaId == item.ConfiguraciondelSistemaId && x.TipoConcepto == tipo && x.Concepto.InquilinoId == inquilinoId).ToList();

                listaconceptos.AddRange(consulta);
            }

            List<Concepto> regresar = new List<Concepto>();

            foreach (ConfiguracionAjustes ajuste in listaconceptos)
            {
                // A concept linked by adjustments in several of the client's configurations
                // appears once for each adjustment.
                regresar.Add(ajuste.Concepto);
            }

            return regresar;
        }

        [Route("GuardarNuevoAjuste")]
        [HttpPost]
        public async Task<ActionResult> Post(ConfiguracionAjustes ajuste)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User!);

            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();

            // The target configuration must belong to the caller's tenant before any adjustment
            // under it is removed or added.
            var configuracionPropia = await context.ConfiguraciondelSistema
                .AnyAsync(x => x.ConfiguraciondelSistemaId == ajuste.ConfiguraciondelSistemaId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (!configuracionPropia) return NotFound();

            ConfiguracionAjustes ajustenuevo = new ConfiguracionAjustes();
            // Only the first adjustment with the same configuration and concept type is found and
            // removed.
            var resultado = context.ConfiguracionAjustes.Include(x => x.Concepto)
                    .Where(x => x.ConfiguraciondelSistemaId == ajuste.ConfiguraciondelSistemaId && x.TipoConcepto == ajuste.TipoConcepto).FirstOrDefault();

            ajustenuevo = resultado;

            if (ajustenuevo != null)
            {
                context.Remove(ajustenuevo);
            }

            // This save commits the removal on its own, before the posted adjustment is added and
            // saved in a second call.
            await context.SaveChangesAsync();

            context.Add(ajuste);

            await context.SaveChangesAsync();
            return Ok();
        }
    }
}
