/*
 * Serves a company's chart of accounts over HTTP to admin users who are authenticated with a
 * bearer token. Every action first resolves the caller's company through InquilinoActualAsync and
 * scopes its queries to that id. The read actions return accounts ordered by Numero. Activacion
 * loads the whole company tree, switches the chosen account and its ancestors on, or the account
 * and its descendants off, and saves all of them with one SaveChangesAsync. Post works out a new
 * account's number, type and nature from its parent before inserting it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Configuraciones;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresCuentasBancarias
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CuentasContablesController : ControllerBase
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ApplicationDbContext context;
        public CuentasContablesController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Reloads the signed-in user with the Inquilino navigation included and returns that
        /// company's id. It returns null when there is no signed-in user or the user has no linked
        /// company.
        /// </summary>
        private async Task<Guid?> InquilinoActualAsync()
        {
            ApplicationUser? user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null) return null as Guid?;

            ApplicationUser? usuarioConInquilino = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();

            return usuarioConInquilino?.Inquilino?.InquilinoId as Guid?;
        }

        [Route("ListaCuentasContables")]
        [HttpGet]
        public async Task<ActionResult<List<CuentasContables>>> GetContable()
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            // A caller without a company gets an empty list instead of an error, whereas the POST
            // actions answer 400.
            if (inquilinoId is null) return new List<CuentasContables>();

            // Returns only switched-on accounts at levels 2 and 3.
            return await context.CuentasContables
                .Where(x => x.InquilinoId == inquilinoId && x.Es_requerido == true && (x.Nivel == 2 || x.Nivel == 3))
                .OrderBy(x => x.Numero).ToListAsync();
        }

        [Route("catalogo")]
        [HttpGet]
        public async Task<ActionResult<List<CuentasContables>>> GetCatalogo()
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            if (inquilinoId is null) return new List<CuentasContables>();

            return await context.CuentasContables
                .Where(x => x.InquilinoId == inquilinoId)
                .OrderBy(x => x.Numero).ToListAsync();
        }

        [Route("activacion")]
        [HttpPost]
        public async Task<ActionResult<ActivacionCuentaContableResultadoDTO>> Activacion(ActivacionCuentaContableDTO dto)
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            if (inquilinoId is null) return BadRequest("Este usuario no pertenece a ninguna empresa");

            // Loads all of the company's accounts once, so both tree walks below run in memory.
            // The entities stay tracked, so the Es_requerido changes made on them are what
            // SaveChangesAsync writes.
            List<CuentasContables> cuentasEmpresa = await context.CuentasContables
                .Where(x => x.InquilinoId == inquilinoId)
                .ToListAsync();

            // The account is searched for only in this company's list, so an id that belongs to
            // another company gets a 404.
            CuentasContables? seleccionada = cuentasEmpresa.FirstOrDefault(x => x.CuentasContablesId == dto.CuentasContablesId);
            if (seleccionada is null) return NotFound("No se encontró la cuenta contable");

            List<CuentasContables> afectadas = new() { seleccionada };

            if (dto.Activa)
            {
                // The dictionary keyed by account id gives a direct lookup for each step up the
                // parent chain.
                Dictionary<Guid, CuentasContables> cuentasLookup = cuentasEmpresa.ToDictionary(x => x.CuentasContablesId);
                Guid padreId = seleccionada.SubId;
                int pasosActivacion = 0;
                // Climbs the SubId links until it reaches Guid.Empty, reaches a parent that is not
                // in this company, or has taken 10 steps. The step count limits the walk even if
                // the SubId links form a loop. Example: an account whose parent P has a SubId of
                // Guid.Empty ends with afectadas = [account, P].
                while (padreId != Guid.Empty && pasosActivacion++ < 10 && cuentasLookup.TryGetValue(padreId, out CuentasContables? padre))
                {
                    afectadas.Add(padre);
                    padreId = padre.SubId;
                }
            }
            else
            {
                // Walks the descendants breadth-first. Each dequeued id adds its direct children
                // (accounts whose SubId equals it) and queues them, so descendants at every depth
                // are switched off. Each step scans the whole company list.
                Queue<Guid> cola = new();
                cola.Enqueue(seleccionada.CuentasContablesId);

                while (cola.Count > 0)
                {
                    Guid actual = cola.Dequeue();
                    foreach (CuentasContables hija in cuentasEmpresa.Where(x => x.SubId == actual))
                    {
                        afectadas.Add(hija);
                        cola.Enqueue(hija.CuentasContablesId);
                    }
                }
            }

            // The selected account is always the first entry, so it is updated along with its
            // ancestors or descendants.
            foreach (CuentasContables cuentaAfectada in afectadas)
            {
                cuentaAfectada.Es_requerido = dto.Activa;
            }

            await context.SaveChangesAsync();

            // Returns the ids of every account whose flag was set, starting with the selected one,
            // so the client can refresh just those.
            return new ActivacionCuentaContableResultadoDTO
            {
                Activa = dto.Activa,
                CuentasAfectadas = afectadas.Select(x => x.CuentasContablesId).ToList()
            };
        }

        [Route("Contable")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(CuentasContables cuentasContables)
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            if (inquilinoId is null) return BadRequest("Este usuario no pertenece a ninguna empresa");

            // Replaces any InquilinoId sent by the client, so the new account belongs to the
            // caller's company.
            cuentasContables.InquilinoId = inquilinoId.Value;

            // A level-2 account is numbered 0.01 above its highest sibling, or 0.01 above its
            // parent if it is the first child. Example: a parent numbered 1.00 with children 1.01
            // and 1.02 gives 1.03. Type and nature are copied from the parent.
            if (cuentasContables.Nivel == 2)
            {
                var cuentaPadre = context.CuentasContables.Where(x => x.CuentasContablesId == cuentasContables.SubId && x.InquilinoId == inquilinoId).FirstOrDefault();
                var ultimoPadreHijo2 = context.CuentasContables.Where(x => x.SubId == cuentasContables.SubId && x.InquilinoId == inquilinoId).OrderBy(x => x.Numero).LastOrDefault();
                var numeroNuevo = (ultimoPadreHijo2?.Numero ?? cuentaPadre.Numero) + 0.01m;
                cuentasContables.Numero = numeroNuevo;
                cuentasContables.TipodeCuenta = cuentaPadre.TipodeCuenta;
                cuentasContables.Naturaleza = cuentaPadre.Naturaleza;
            }

            // A level-3 account starts at the parent's number plus 0.001. If the parent already
            // has children, that is replaced by the highest child number plus 0.001. Example:
            // parent 1.01 with existing child 1.011 gives 1.012.
            if (cuentasContables.Nivel == 3)
            {
                var cuentaPadre = context.CuentasContables.Where(x => x.CuentasContablesId == cuentasContables.SubId && x.InquilinoId == inquilinoId).FirstOrDefault();
                var numeroNuevo = cuentaPadre.Numero + 0.001m;
                cuentasContables.Numero = numeroNuevo;

                cuentasContables.TipodeCuenta = cuentaPadre.TipodeCuenta;
                cuentasContables.Naturaleza = cuentaPadre.Naturaleza;

                var TieneCuentasHijas = context.CuentasContables.Any(x => x.SubId == cuentasContables.SubId && x.InquilinoId == inquilinoId);
                if (TieneCuentasHijas == true)
                {
                    var cuentaPadreDeTres = context.CuentasContables.Where(x => x.CuentasContablesId == cuentasContables.SubId && x.InquilinoId == inquilinoId).FirstOrDefault();
                    var ultimoHijoCuentaTres = context.CuentasContables.Where(x => x.SubId == cuentasContables.SubId && x.InquilinoId == inquilinoId).OrderBy(x => x.Numero).LastOrDefault();
                    var numeroNuevo1 = ultimoHijoCuentaTres.Numero + 0.001m;
                    cuentasContables.Numero = numeroNuevo1;

                    cuentasContables.TipodeCuenta = cuentaPadre.TipodeCuenta;
                    cuentasContables.Naturaleza = cuentaPadre.Naturaleza;
                }
            }
            // Accounts at any level other than 2 or 3 keep the number, type and nature the client
            // sent.
            context.Add(cuentasContables);
            await context.SaveChangesAsync();
            return cuentasContables.CuentasContablesId;
        }

        /// <summary>
        /// Maps the active accounts to DTOs in Numero order, with Es_seleccionado set to false on
        /// every item.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<CuentasContablesDTO>>> Get()
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            if (inquilinoId is null) return new List<CuentasContablesDTO>();

            List<CuentasContables> cuentas = await context.CuentasContables
                .Where(x => x.InquilinoId == inquilinoId && x.Es_requerido == true)
                .OrderBy(x => x.Numero).ToListAsync();
            List<CuentasContablesDTO> lista = new();
            foreach (CuentasContables item in cuentas)
            {
                CuentasContablesDTO objeto = new CuentasContablesDTO()
                {
                    CuentasContablesId = item.CuentasContablesId,
                    Nombre = item.Nombre,
                    SubId = item.SubId,
                    Nivel = item.Nivel,
                    Es_seleccionado = false,
                    Numero = item.Numero,
                };
                lista.Add(objeto);
            }
            return lista;
        }
        /// <summary>
        /// Matches the account only when id, level and company all agree. If nothing matches, the
        /// action returns a null value, not NotFound; NotFound is used only when the caller has no
        /// company.
        /// </summary>
        [HttpGet("{id}/{nivel}")]
        public async Task<ActionResult<CuentasContables>> Get(Guid id, int nivel)
        {
            Guid? inquilinoId = await InquilinoActualAsync();
            if (inquilinoId is null) return NotFound();

            return await context.CuentasContables.FirstOrDefaultAsync(x => x.CuentasContablesId == id && x.Nivel == nivel && x.InquilinoId == inquilinoId);
        }
    }
}
