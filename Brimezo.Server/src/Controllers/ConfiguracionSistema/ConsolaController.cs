/*
 * Admin-only API for storing and reading per-tenant system configurations and their adjustment
 * rows. Each action first resolves the signed-in user through the user manager, then reloads that
 * user with its Inquilino, and scopes every query by that InquilinoId. POST stores a configuration
 * graph and fills in each adjustment's concept type. The GET actions read the stored adjustments
 * back, either across the tenant or for one ClienteId, or build unsaved adjustments from the
 * tenant's concepts. The DELETE actions check tenant ownership before issuing raw SQL deletes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using System.Security.Claims;


namespace Brimezo.Server.Controllers.ConfiguracionSistema
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller in the admin role, and the base route
    /// resolves to api/Consola.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ConsolaController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;


        public ConsolaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager) 
        {
            this.context = context;
            _userManager = userManager;

        }

        /// <summary>
        /// Before inserting, the InquilinoId is overwritten from the caller's tenant, so any tenant
        /// value sent by the client is ignored.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Brimezo.Shared.Models.Configuraciones.ConfiguraciondelSistema ajustes)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            
            var usercontodo = context.Users.Where(x=>x.Id==user.Id).Include(x=>x.Inquilino).FirstOrDefault();

            ajustes.InquilinoId = usercontodo.Inquilino.InquilinoId;

            // Add marks every untracked entity reachable from the graph for insertion, so the
            // Cliente object is swapped for its key only and is never inserted as a new row.
            if (ajustes.Cliente != null)
            {
                ajustes.ClienteId = ajustes.Cliente.ClienteId;
                ajustes.Cliente = null!;
            }

            // For each adjustment, the type is copied from the concept whose ConceptoId matches.
            // With no match, TipoConcepto keeps the value that was posted. If two concepts
            // matched, the last one returned would win. The GET filters below rely on this stored
            // copy.
            foreach (var item in  ajustes.ConfiguracionAjustes)
            {
                var conceptoencontrado = context.Conceptos.Where(x => x.ConceptoId == item.ConceptoId).ToList();

                foreach(var concepto in conceptoencontrado)
                {
                    item.TipoConcepto = concepto.Tipo;
                }
            }
            
            // The configuration and its ConfiguracionAjustes children are inserted by one
            // SaveChangesAsync, and the key is read back after saving.
            context.Add(ajustes);
            await context.SaveChangesAsync();
            return ajustes.ConfiguraciondelSistemaId;
        }

        /// <summary>
        /// Covers all of the tenant's configurations for any client, but keeps only adjustments
        /// whose Concepto has Jerarquia Menor. Include loads Concepto so the filter can use it and
        /// the response carries it.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>>> Get()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var listaconfiguracion = context.ConfiguraciondelSistema.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).ToList();
            var ListaAjustes = new List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>();

            foreach (var configuracion in listaconfiguracion)
            {
                var ajustesConfigurables = context.ConfiguracionAjustes.Include(x=>x.Concepto).Where(x => x.ConfiguraciondelSistemaId == configuracion.ConfiguraciondelSistemaId && x.Concepto.Jerarquia == Brimezo.Shared.Models.Configuraciones.Jerarquia.Menor).ToList();

                ListaAjustes.AddRange(ajustesConfigurables);
            }

            return ListaAjustes;
        }

        /// <summary>
        /// Same lookup as Get, but limited to configurations whose ClienteId equals id, and with no
        /// Jerarquia filter.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>>> GetTdoslosAjustes (Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var listaconfiguracion = context.ConfiguraciondelSistema.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.ClienteId==id).ToList();
            var ListaAjustes = new List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>();

            foreach (var configuracion in listaconfiguracion)
            {
                var Ajustes = context.ConfiguracionAjustes.Include(x => x.Concepto).Where(x => x.ConfiguraciondelSistemaId == configuracion.ConfiguraciondelSistemaId).ToList();

                ListaAjustes.AddRange(Ajustes);
            }

            return ListaAjustes;
        }

        /// <summary>
        /// Loads the same rows as GetTdoslosAjustes, then keeps the four billing-related types in
        /// memory.
        /// </summary>
        [HttpGet("AjustesparaFacturar/{id}")]
        public async Task<ActionResult<List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>>> GetAjustesparaFacturar(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var listaconfiguracion = context.ConfiguraciondelSistema.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.ClienteId == id).ToList();
            var ListaAjustes = new List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>();

            foreach (var configuracion in listaconfiguracion)
            {
                var Ajustes = context.ConfiguracionAjustes.Include(x => x.Concepto).Where(x => x.ConfiguraciondelSistemaId == configuracion.ConfiguraciondelSistemaId).ToList();

                ListaAjustes.AddRange(Ajustes);
            }

            // Filtering and sorting use the stored TipoConcepto, not Concepto.Tipo, and the order
            // follows the enum's numeric values.
            return ListaAjustes.Where(x => x.TipoConcepto == Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.MetodoPago || x.TipoConcepto == Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.FormaPago || x.TipoConcepto == Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.UsoCFDI || x.TipoConcepto== Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.RegimenFiscal).OrderBy(x=>x.TipoConcepto).ToList();
        }

        /// <summary>
        /// The Route attribute combined with HttpGet maps this action to
        /// api/Consola/AjustesConceptos. The objects returned are new and are never saved.
        /// </summary>
        [Route("AjustesConceptos")]
        [HttpGet]
        public async Task<ActionResult<List<Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes>>> GetAjustesConceptos()
        {
            // Obtener el inquilino del usuario actual
            var user = await _userManager.GetUserAsync(HttpContext.User);
            // Returns 401 when the token does not resolve to a stored user.
            if (user == null) return Unauthorized();

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // Tipos requeridos
            var tiposRequeridos = new[]
            {
                Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.MetodoPago,
                Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.FormaPago,
                Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.UsoCFDI,
                Brimezo.Shared.Models.Configuraciones.TipoDeConcepto.RegimenFiscal
            };

            // Traer conceptos filtrados y proyectar a ConfiguracionAjustes en memoria, uno por tipo
            // (el formulario del cliente muestra una lista de conceptos por cada uno)
            var conceptos = await context.Conceptos
                .Where(x => x.InquilinoId == inquilinoId && tiposRequeridos.Contains(x.Tipo))
                .ToListAsync();

            // Only one concept is kept per type. For example, three FormaPago concepts and one
            // UsoCFDI concept give two items, and a type with no concepts is absent. The query has
            // no ordering, so which concept counts as first is the order the rows come back in.
            var ajustes = conceptos.GroupBy(c => c.Tipo).OrderBy(g => g.Key).Select(g => g.First())
                .Select(c => new Brimezo.Shared.Models.Configuraciones.ConfiguracionAjustes
                {
                    Concepto = c,
                    TipoConcepto = c.Tipo
                })
                .ToList();

            return ajustes;
        }

        /// <summary>
        /// Here id is a ClienteId, not a configuration key: every configuration that client has
        /// within the tenant is removed.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> DeleteConfiguracion(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) return Unauthorized();

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // The existence check makes an unmatched id return 404 instead of a 204 for a delete
            // that removed nothing.
            var existe = await context.ConfiguraciondelSistema.AnyAsync(x => x.ClienteId == id && x.InquilinoId == inquilinoId);
            if (!existe) return NotFound();

            // The interpolated values are sent as SQL parameters. The raw delete runs straight
            // against the database and bypasses the change tracker.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM ConfiguraciondelSistema WHERE ClienteId = {id} AND InquilinoId = {inquilinoId}");
            await context.SaveChangesAsync();
            return NoContent();
        }

        //Borra si esta cargada por error
        [HttpDelete("{configuracionid}/{conceptoid}")]
        public async Task<ActionResult> Delete(Guid configuracionid, Guid conceptoid)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) return Unauthorized();

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            var inquilinoId = usercontodo.Inquilino.InquilinoId;

            // ConfiguracionAjustes is not filtered by tenant, so this ownership check on the
            // parent configuration is what keeps the delete within the caller's tenant.
            var configuracionPropia = await context.ConfiguraciondelSistema
                .AnyAsync(x => x.ConfiguraciondelSistemaId == configuracionid && x.InquilinoId == inquilinoId);
            if (!configuracionPropia) return NotFound();

            var existe = await context.ConfiguracionAjustes
                .AnyAsync(x => x.ConfiguraciondelSistemaId == configuracionid && x.ConceptoId == conceptoid);
            if (!existe) return NotFound();

            // Removes every adjustment row with this configuration and concept pair, so duplicates
            // are all deleted together.
            await context.Database.ExecuteSqlInterpolatedAsync(
                    $"DELETE FROM ConfiguracionAjustes WHERE ConfiguraciondelSistemaId = {configuracionid} AND ConceptoId = {conceptoid};");
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
