/*
 * Serves admin-only, tenant-scoped HTTP endpoints for accounting vouchers (PolizaContable) and for
 * the movements (MovimientoPoliza) that are tied to them through PolizaconMovimiento link rows.
 * Each action resolves the signed-in user through UserManager, reloads that user with their
 * Inquilino, and then filters or stamps records with that tenant id. Movements are created one per
 * request with a folio from IFolioService and start out unused. Creating a voucher takes its own
 * folio, saves the header first, then attaches the movements and flags them as used, so
 * ListaMovimientos stops offering them. Edits and deletes are refused for vouchers whose Origen is
 * not Manual.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class PolizaContableController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IMapper mapper;
        /// <summary>
        /// Supplies the next number per tenant and concept type; a null result means that numbering
        /// is not configured, and every caller turns that into a BadRequest.
        /// </summary>
        private readonly IFolioService folios;

        public PolizaContableController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper, IFolioService folios)
        {
            this.context = context;
            this._userManager = userManager;
            this.mapper = mapper;
            this.folios = folios;
        }

        /// <summary>
        /// Returns one page of the tenant's vouchers; the pagination headers are written from the
        /// filtered query before Paginar cuts it down to the requested page.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<PolizaContable>>> GetPolizas([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.PolizaContable.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Creates a manual voucher in two saves: the header first, then the link rows and the used
        /// flags of the attached movements.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<PolizaContable>> Post(PolizaContable poliza)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            // Client-sent tenant, origin, reversal links and creation stamp are overwritten, so a
            // posted voucher is always Manual, belongs to the caller's tenant and is linked to no
            // reversal.
            poliza.InquilinoId = usercontodo.Inquilino.InquilinoId;
            poliza.Origen = OrigenPoliza.Manual;
            poliza.OrigenId = null;
            poliza.ReversaDePolizaId = null;
            poliza.ReversadaPorPolizaId = null;
            poliza.CreadaUtc = DateTime.UtcNow;
            poliza.CreadaPorUserId = user.Id;

            if (poliza.Movimientos != null)
            {
                // Ownership check: distinct ids are compared with how many of them exist for this
                // tenant. For example, links to A, A and B give 2 distinct ids; if only A belongs
                // to the tenant the count is 1, not 2, and the request is rejected before anything
                // is saved.
                var idsMovimientos = poliza.Movimientos.Select(x => x.MovimientoPoliza.MovimientoPolizaId).Distinct().ToList();
                var movimientosPropios = await context.MovimientoPoliza
                    .CountAsync(x => idsMovimientos.Contains(x.MovimientoPolizaId) && x.InquilinoId == poliza.InquilinoId);
                if (movimientosPropios != idsMovimientos.Count)
                    return BadRequest("Uno o más movimientos no pertenecen a esta Empresa");
            }

            // Si no hay configuración en Conceptos, manda error
            var folioPoliza = await folios.SiguienteDesdeConceptoAsync(poliza.InquilinoId, TipoDeConcepto.FolioPoliza);
            // The folio is requested before any insert, so a missing configuration leaves the
            // database unchanged.
            if (!folioPoliza.HasValue)
                return BadRequest("No está configurado el folio de pólizas (Conceptos)");
            
            poliza.NumeroPoliza = folioPoliza.Value;

            // Guardas los movimientos temporalmente y desacoplas para primero generar la cabecera SQL
            var movimientos = poliza.Movimientos ?? new List<PolizaconMovimiento>();
            poliza.Movimientos = null;

            // After this save the header has its PolizaContableId, which the loop below writes
            // into every link row.
            context.Add(poliza);
            await context.SaveChangesAsync();

            // Ahora de vuelta inyectas la relación con su cabecera ya existente
            foreach (var x in movimientos)
            {
                // Concepto is overwritten on each pass, so the voucher ends with the Concepto of
                // the last movement in the list; with an empty list it keeps the value the client
                // sent.
                poliza.Concepto = x.MovimientoPoliza.Concepto;
                x.MovimientoPolizaId = x.MovimientoPoliza.MovimientoPolizaId;
                x.PolizaContableId = poliza.PolizaContableId;
                // Clearing both navigations leaves only the foreign keys, so the link rows point
                // at the existing voucher and movement records.
                x.MovimientoPoliza = null;
                x.PolizaContable = null;
            }

            // ForEachAsync loads the linked movements as tracked entities; their MovimientoYaUsado
            // changes are written by the SaveChangesAsync below together with the links.
            var idsUsados = movimientos.Select(x => x.MovimientoPolizaId).ToList();
            await context.MovimientoPoliza.Where(x => idsUsados.Contains(x.MovimientoPolizaId))
                .ForEachAsync(x => x.MovimientoYaUsado = true);

            // The voucher is already tracked by this context, so this tracking query hands back
            // that same instance.
            var polizaDB = await context.PolizaContable.FirstOrDefaultAsync(x => x.PolizaContableId == poliza.PolizaContableId);
            if (polizaDB == null)
                return NotFound();

            polizaDB = mapper.Map(poliza, polizaDB);
            // Assigning the list to the tracked voucher makes the next SaveChangesAsync insert the
            // link rows.
            polizaDB.Movimientos = movimientos; // Restauras para el objeto en memoria (y el retornado)
            await context.SaveChangesAsync();
            return poliza;
        }

        /// <summary>
        /// Loads one voucher of the caller's tenant and rebuilds its links with fully loaded
        /// movements, including their CuentasContables. For a manual voucher, any linked movement
        /// not yet flagged as used is flagged and saved during this read.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<PolizaContableDetallesDTO>> Get(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var poliza = await context.PolizaContable.Include(x => x.Movimientos).ThenInclude(x => x.MovimientoPoliza)
                .FirstOrDefaultAsync(x => x.PolizaContableId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (poliza == null)
                return NotFound();
            var listademovimientos = new List<MovimientoPoliza>();
            foreach (var item in poliza.Movimientos)
            {
                // One query per link, because the voucher's Include does not load each movement's
                // CuentasContables.
                var mov = context.MovimientoPoliza.Where(x => x.MovimientoPolizaId == item.MovimientoPolizaId)
                .Include(x => x.CuentasContables).FirstOrDefault();
                if (poliza.Origen == OrigenPoliza.Manual && !mov.MovimientoYaUsado)
                {
                    mov.MovimientoYaUsado = true;
                    // Marks the whole movement as modified, and the save runs inside the loop,
                    // once for each movement that gets flagged.
                    context.Attach(mov).State = EntityState.Modified;
                    await context.SaveChangesAsync();
                }
                listademovimientos.Add(mov);
            }
            // The rebuilt links carry only navigations, with the loaded movement and this voucher,
            // and the DTO also exposes the movements as a flat list.
            var listadetalle = new List<PolizaconMovimiento>();
            foreach (var item in listademovimientos)
            {
                PolizaconMovimiento pmov = new PolizaconMovimiento() { MovimientoPoliza = item, PolizaContable = poliza };
                listadetalle.Add(pmov);
            }
            poliza.Movimientos = listadetalle;
            var modelo = new PolizaContableDetallesDTO();
            modelo.PolizaContable = poliza;
            modelo.MovimientoPoliza = poliza.Movimientos.Select(x => x.MovimientoPoliza).ToList();
            return modelo;
        }

        /// <summary>
        /// Reuses Get so the same tenant filter and loading apply. A NotFound passes straight
        /// through, and any other result without a value, such as the BadRequest for a user without
        /// a tenant, is returned unchanged.
        /// </summary>
        [HttpGet("Actualizar/{id}")]
        public async Task<ActionResult<PolizaContableActualizacionDTO>> PutGet(Guid id)
        {
            var detallesDTO = await Get(id);
            if (detallesDTO.Result is NotFoundResult) { return NotFound(); }
            if (detallesDTO.Value == null) { return detallesDTO.Result; }
            var polizaDTO = detallesDTO.Value;
            var modeloactu = new PolizaContableActualizacionDTO();
            modeloactu.PolizaContable = polizaDTO.PolizaContable;
            modeloactu.MovimientoPoliza = polizaDTO.MovimientoPoliza;
            return modeloactu;
        }

        /// <summary>
        /// Replaces the editable header fields and the full link set of a manual voucher in the
        /// caller's tenant.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Put(PolizaContable poliza)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            // Filtering by tenant makes a voucher id from another tenant answer 404 instead of
            // being edited.
            var polizaDB = await context.PolizaContable.FirstOrDefaultAsync(x => x.PolizaContableId == poliza.PolizaContableId
                && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (polizaDB == null)
                return NotFound();
            if (polizaDB.Origen != OrigenPoliza.Manual)
                return BadRequest("Esta póliza la genera el sistema; se corrige con una contrapóliza, no editándola.");

            if (poliza.Movimientos != null)
            {
                var inquilinoId = usercontodo.Inquilino.InquilinoId;
                var idsMovimientos = poliza.Movimientos
                    .Select(x => x.MovimientoPoliza?.MovimientoPolizaId ?? x.MovimientoPolizaId).Distinct().ToList();
                var movimientosPropios = await context.MovimientoPoliza
                    .CountAsync(x => idsMovimientos.Contains(x.MovimientoPolizaId) && x.InquilinoId == inquilinoId);
                if (movimientosPropios != idsMovimientos.Count)
                    return BadRequest("Uno o más movimientos no pertenecen a esta Empresa");
            }

            // The creation stamp is kept before mapping because Map copies the client's values
            // over it; it is restored below together with the other server-controlled fields.
            var fechaCreacionOriginal = polizaDB.CreadaUtc;
            var usuarioCreacionOriginal = polizaDB.CreadaPorUserId;

            // Del mapper directo tomas los cabeceros editables del action
            polizaDB = mapper.Map(poliza, polizaDB);
            
            polizaDB.InquilinoId = usercontodo.Inquilino.InquilinoId;
            polizaDB.Origen = OrigenPoliza.Manual;
            polizaDB.OrigenId = null;
            polizaDB.ReversaDePolizaId = null;
            polizaDB.ReversadaPorPolizaId = null;
            polizaDB.CreadaUtc = fechaCreacionOriginal;
            polizaDB.CreadaPorUserId = usuarioCreacionOriginal;
            
            // Runs at once, outside SaveChanges, and removes every existing link of the voucher;
            // the interpolated id is sent as a SQL parameter. The list assigned next is inserted
            // by the following save.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM PolizaconMovimiento WHERE PolizaContableId = {poliza.PolizaContableId};");
            polizaDB.Movimientos = poliza.Movimientos;
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Deletes a voucher only when it belongs to the caller's tenant and its Origen is Manual;
        /// vouchers generated by the system must be corrected with a reversing voucher instead.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var poliza = await context.PolizaContable
                .FirstOrDefaultAsync(x => x.PolizaContableId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (poliza == null)
                return NotFound();
            if (poliza.Origen != OrigenPoliza.Manual)
                return BadRequest("Esta póliza la genera el sistema; se corrige con una contrapóliza, no borrándola.");

            context.Remove(poliza);
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Creates one movement for the caller's tenant, numbered from the concept folio, and
        /// returns its new id.
        /// </summary>
        [Route("Movimiento")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(MovimientoPoliza movimiento)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            movimiento.InquilinoId = usercontodo.Inquilino.InquilinoId;
            
            // Si no hay folio válido, error (BadRequest)
            var folioMov = await folios.SiguienteDesdeConceptoAsync(movimiento.InquilinoId, TipoDeConcepto.NumerodeMovimientoPoliza);
            if (!folioMov.HasValue)
                return BadRequest("No está configurado el número de movimiento de póliza (Conceptos)");
            
            movimiento.NumeroMoviemiento = folioMov.Value;
            if (movimiento.Orden != null)
            {
                // With ImportesManulaes set and a cart on the order, the client's amounts are
                // replaced: a subtotal of 100 and a total of 116 give Cargo 100 and Abono 116.
                // Otherwise the posted Cargo and Abono stay as sent.
                if (movimiento.ImportesManulaes)
                {
                    if (movimiento.Orden.Carrito != null)
                    {
                        movimiento.Cargo = movimiento.Orden.Carrito.Subtotal;
                        movimiento.Abono = movimiento.Orden.Carrito.Total;
                    }
                }
                // Only the order's id is kept; the navigation is cleared so that the order object
                // is not saved along with the movement.
                movimiento.OrdenId = movimiento.Orden.OrdenId;
                movimiento.Orden = null;
            }
            // CuentasContables must be present in the request; only its id is stored, for the same
            // reason as the order.
            movimiento.CuentasContablesId = movimiento.CuentasContables.CuentasContablesId;
            movimiento.CuentasContables = null;
            
            // Esto es para poder u ocultar los movimientos ya utilizados en la poliza
            movimiento.MovimientoYaUsado = false;

            context.Add(movimiento);
            // After the save, MovimientoPolizaId holds the new row's key, which becomes the
            // response value.
            context.SaveChanges();
            return movimiento.MovimientoPolizaId;
        }

        /// <summary>
        /// Pages the tenant's movements that are not yet used, which are the ones a new voucher can
        /// still attach.
        /// </summary>
        [Route("ListaMovimientos")]
        [HttpGet]
        public async Task<ActionResult<List<MovimientoPoliza>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            
            var queryable = context.MovimientoPoliza.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId && x.MovimientoYaUsado == false).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            // Sorting before Paginar gives every page the same order, newest movement number
            // first.
            return await queryable.OrderByDescending(x => x.NumeroMoviemiento).Paginar(paginacion).ToListAsync();
        }
    }
}
