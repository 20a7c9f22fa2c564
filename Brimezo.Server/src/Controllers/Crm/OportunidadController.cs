/*
 * Serves the opportunity API for the signed-in admin's tenant. Every action first calls
 * ResolverUsuarioInquilino and filters every query by that InquilinoId, so another tenant's
 * records come back as not found or invalid. GetPipeline and GetCotizaciones read through
 * no-tracking projections that add owner names and quote totals, computed in SQL from the orders
 * linked by OportunidadId. Post and Put check the client and owner against the same tenant before
 * saving. Stage moves go only through PutEtapa, and Put refuses opportunities whose stored stage
 * is closed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Server.Controllers.Crm
{
    /// <summary>
    /// CRUD y pipeline del modulo CRM / Oportunidades.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class OportunidadController : Controller
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public OportunidadController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Returns one of two shapes: a user and tenant id with a null error, or nulls with a
        /// message that every caller turns into BadRequest. The tenant starts as the Inquilino of
        /// the user's own row. It is replaced by the InquilinoId claim whenever that claim parses
        /// as a Guid, so the claim wins over the stored link.
        /// </summary>
        private async Task<(ApplicationUser? usuario, Guid? inquilinoId, string? error)> ResolverUsuarioInquilino()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return (null, null, "Sesión inválida, favor de iniciar sesión de nuevo");
            }

            // The user is reloaded with Inquilino included because the UserManager result is used
            // only for its Id here.
            var usuario = context.Users.Include(x => x.Inquilino).FirstOrDefault(x => x.Id == user.Id);
            Guid? inquilinoId = usuario?.Inquilino?.InquilinoId;

            var claim = User.FindFirst("InquilinoId")?.Value;
            if (Guid.TryParse(claim, out Guid claimInquilinoId))
            {
                inquilinoId = claimInquilinoId;
            }

            // Reached with null only when the user row has no Inquilino and the claim is absent or
            // not a Guid.
            if (inquilinoId == null)
            {
                return (null, null, "Este usuario no pertenece a ninguna Empresa");
            }

            return (usuario!, inquilinoId, null);
        }

        /// <summary>
        /// Verifica que un UserId pertenezca al Inquilino buscado, ya sea por ser
        /// su usuario "dueno" (User.Inquilino.InquilinoId) o por membresia en
        /// <see cref="UsuarioEmpresa"/>. Se usa para validar <c>PropietarioUserId</c>
        /// antes de guardar una oportunidad.
        /// </summary>
        private async Task<bool> UsuarioPerteneceAlInquilino(string userId, Guid? inquilinoId)
        {
            // Blank ids or a missing tenant give false without a query, so callers test
            // PropietarioUserId for blank first to choose between validating and defaulting.
            if (string.IsNullOrWhiteSpace(userId) || inquilinoId == null) return false;
            bool esDueno = await context.Users.AnyAsync(u => u.Id == userId && u.Inquilino!.InquilinoId == inquilinoId.Value);
            if (esDueno) return true;
            // Only active memberships count; a user with just an inactive UsuarioEmpresa row is
            // rejected unless they are the tenant's owner user.
            return await context.UsuarioEmpresas.AnyAsync(x => x.Activo && x.UserId == userId && x.InquilinoId == inquilinoId.Value);
        }

        [HttpGet("pipeline")]
        public async Task<ActionResult<List<OportunidadPipelineDTO>>> GetPipeline()
        {
            var (_, inquilinoId, error) = await ResolverUsuarioInquilino();
            // A missing session also ends here, as 400 rather than 401.
            if (error != null) return BadRequest(error);

            // Nothing runs until ToListAsync; the filter, order, cap and projection below become
            // one query.
            var hoy = context.Oportunidades.AsNoTracking().Where(x => x.InquilinoId == inquilinoId);

            // Only the newest 300 by FechaCreacion are returned. The owner name is Nombre plus
            // ApellidoPaterno, trimmed, and null when no user matches. CantidadCotizaciones counts
            // every linked order, but MontoCotizado sums only those not cancelled. Each line adds
            // PrecioSinImpuestos × Cantidad plus ImporteImpuestos, or, when that is null,
            // (PrecioConImpuestos − PrecioSinImpuestos) × Cantidad. For example, 100 and 116 with
            // quantity 2 gives 200 + 32 = 232. The decimal? cast with ?? 0 shows 0 when there are
            // no orders.
            return await hoy
                .OrderByDescending(x => x.FechaCreacion)
                .Take(300)
                .Select(x => new OportunidadPipelineDTO
                {
                    OportunidadId = x.OportunidadId,
                    Nombre = x.Nombre,
                    ClienteId = x.ClienteId,
                    ClienteNombre = x.Cliente != null ? x.Cliente.Nombre : null,
                    ValorEstimado = x.ValorEstimado,
                    Probabilidad = x.Probabilidad,
                    Etapa = x.Etapa,
                    FechaCierreEstimada = x.FechaCierreEstimada,
                    FechaCierreReal = x.FechaCierreReal,
                    MotivoPerdida = x.MotivoPerdida,
                    Notas = x.Notas,
                    PropietarioUserId = x.PropietarioUserId,
                    PropietarioNombre = context.Users
                        .Where(u => u.Id == x.PropietarioUserId)
                        .Select(u => ((u.Nombre ?? "") + " " + (u.ApellidoPaterno ?? "")).Trim())
                        .FirstOrDefault(),
                    CantidadCotizaciones = context.Ordenes.Count(o => o.OportunidadId == x.OportunidadId && o.InquilinoId == inquilinoId),
                    MontoCotizado = context.Ordenes.Where(o => o.OportunidadId == x.OportunidadId && o.InquilinoId == inquilinoId && !o.Cancelada).Sum(o => (decimal?)o.Carrito.Articulos.Sum(a => a.PrecioSinImpuestos * a.Cantidad + (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0,
                })
                .ToListAsync();
        }

        [HttpGet("{id:guid}")]
        public async Task<ActionResult<OportunidadPipelineDTO>> Get(Guid id)
        {
            var (_, inquilinoId, error) = await ResolverUsuarioInquilino();
            if (error != null) return BadRequest(error);

            // Projects only the id, name, client and stage; the other DTO fields keep their
            // defaults.
            var resultado = await context.Oportunidades
                .AsNoTracking()
                .Where(x => x.OportunidadId == id && x.InquilinoId == inquilinoId)
                .Select(x => new OportunidadPipelineDTO
                {
                    OportunidadId = x.OportunidadId,
                    Nombre = x.Nombre,
                    ClienteId = x.ClienteId,
                    ClienteNombre = x.Cliente != null ? x.Cliente.Nombre : null,
                    Etapa = x.Etapa,
                })
                .FirstOrDefaultAsync();

            // An id belonging to another tenant lands here too, because of the InquilinoId filter.
            if (resultado == null) return NotFound("No se encontró la oportunidad");
            return resultado;
        }

        [HttpGet("{id:guid}/cotizaciones")]
        public async Task<ActionResult<List<OportunidadCotizacionDTO>>> GetCotizaciones(Guid id)
        {
            var (_, inquilinoId, error) = await ResolverUsuarioInquilino();
            if (error != null) return BadRequest(error);

            // Checked separately so that an unknown or foreign id gives 404 instead of the empty
            // list that an opportunity without quotes returns.
            var existe = await context.Oportunidades.AsNoTracking().AnyAsync(x => x.OportunidadId == id && x.InquilinoId == inquilinoId);
            if (!existe) return NotFound("No se encontró la oportunidad");

            // Cancelled and draft orders are listed too, newest FechaCotizacion first. Total uses
            // the same per-line tax rule as MontoCotizado, giving 0 for an empty cart.
            return await context.Ordenes
                .AsNoTracking()
                .Where(x => x.OportunidadId == id && x.InquilinoId == inquilinoId)
                .OrderByDescending(x => x.FechaCotizacion)
                .Select(x => new OportunidadCotizacionDTO
                {
                    OrdenId = x.OrdenId,
                    FolioCotizacion = x.FolioCotizacion,
                    FolioOrden = x.FolioOrden,
                    FechaCotizacion = x.FechaCotizacion,
                    FechaVencimiento = x.FechaVencimiento,
                    Aceptada = x.Aceptada,
                    Cancelada = x.Cancelada,
                    EsBorrador = x.EsBorrador,
                    Total = x.Carrito.Articulos.Sum(a => (decimal?)(a.PrecioSinImpuestos * a.Cantidad + (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0,
                })
                .ToListAsync();
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Oportunidad oportunidad)
        {
            var (usuario, inquilinoId, error) = await ResolverUsuarioInquilino();
            if (error != null) return BadRequest(error);
            // Runs after the tenant lookup, so a bad session is reported before a missing body.
            if (oportunidad == null) return BadRequest("No se recibió la oportunidad");
            if (string.IsNullOrWhiteSpace(oportunidad.Nombre)) return BadRequest("El nombre de la oportunidad es requerido");

            // A ClienteId from another tenant fails the same way as an unknown one.
            bool clienteValido = await context.Clientes.AnyAsync(c => c.ClienteId == oportunidad.ClienteId && c.InquilinoId == inquilinoId);
            if (!clienteValido) return BadRequest("El cliente seleccionado no es válido");

            // Server-owned fields overwrite whatever the body sent. The ! holds because a null
            // error implies a tenant. Probabilidad is clamped, so 150 becomes 100 and -5 becomes
            // 0.
            oportunidad.InquilinoId = inquilinoId!.Value;
            oportunidad.OportunidadId = Guid.NewGuid();
            oportunidad.FechaCreacion = DateTime.Now;
            oportunidad.FechaModificacion = null;
            oportunidad.Probabilidad = Math.Clamp(oportunidad.Probabilidad, 0, 100);

            // A given owner must belong to the tenant; a blank one defaults to the caller.
            if (!string.IsNullOrWhiteSpace(oportunidad.PropietarioUserId))
            {
                bool propietarioValido = await UsuarioPerteneceAlInquilino(oportunidad.PropietarioUserId, inquilinoId);
                if (!propietarioValido) return BadRequest("El propietario seleccionado no es válido");
            }
            else
            {
                // Por defecto la oportunidad queda a cargo del usuario con sesión.
                oportunidad.PropietarioUserId = usuario!.Id;
            }

            // Una oportunidad nunca nace ganada ni perdida (para perdida hay un
            // endpoint dedicado /etapa que exige MotivoPerdida).
            if (!Enum.IsDefined(typeof(EtapaOportunidad), oportunidad.Etapa) || oportunidad.Etapa == EtapaOportunidad.Ganada || oportunidad.Etapa == EtapaOportunidad.Perdida)
            {
                oportunidad.Etapa = EtapaOportunidad.Prospeccion;
            }
            // Close data is cleared, and so is the Cliente navigation. Because Add follows the
            // reachable graph, clearing Cliente keeps a client object sent in the body from being
            // tracked, so only ClienteId links the row.
            oportunidad.FechaCierreReal = null;
            oportunidad.MotivoPerdida = null;
            oportunidad.Cliente = null;

            context.Add(oportunidad);
            await context.SaveChangesAsync();

            // The generated id is returned so the caller can load the new record.
            return oportunidad.OportunidadId;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Oportunidad oportunidad)
        {
            var (_, inquilinoId, error) = await ResolverUsuarioInquilino();
            if (error != null) return BadRequest(error);
            if (oportunidad == null) return BadRequest("No se recibió la oportunidad");

            // Loaded with tracking, so the assignments below are what SaveChangesAsync writes.
            var existente = await context.Oportunidades.FirstOrDefaultAsync(x => x.OportunidadId == oportunidad.OportunidadId && x.InquilinoId == inquilinoId);
            if (existente == null) return NotFound("No se encontró la oportunidad");

            // El cambio de etapa y el motivo de pérdida tienen su propio endpoint
            // (/etapa); este no toca la etapa del registro existente.
            if (existente.Etapa == EtapaOportunidad.Ganada || existente.Etapa == EtapaOportunidad.Perdida)
            {
                return BadRequest("No se puede editar una oportunidad ganada o perdida");
            }

            // These checks run after the closed-stage check, so a closed opportunity is rejected
            // before its body is validated.
            if (string.IsNullOrWhiteSpace(oportunidad.Nombre)) return BadRequest("El nombre de la oportunidad es requerido");
            bool clienteValido = await context.Clientes.AnyAsync(c => c.ClienteId == oportunidad.ClienteId && c.InquilinoId == inquilinoId);
            if (!clienteValido) return BadRequest("El cliente seleccionado no es válido");

            // Only these fields are copied. Etapa, FechaCierreReal, MotivoPerdida, FechaCreacion
            // and the tenant sent in the body are ignored.
            existente.Nombre = oportunidad.Nombre;
            existente.ValorEstimado = oportunidad.ValorEstimado;
            existente.Probabilidad = Math.Clamp(oportunidad.Probabilidad, 0, 100);
            existente.FechaCierreEstimada = oportunidad.FechaCierreEstimada;
            existente.Notas = oportunidad.Notas;
            existente.ClienteId = oportunidad.ClienteId;

            // A blank owner keeps the current one. An invalid owner returns before
            // SaveChangesAsync, so none of the copies above are written.
            if (!string.IsNullOrWhiteSpace(oportunidad.PropietarioUserId))
            {
                bool propietarioValido = await UsuarioPerteneceAlInquilino(oportunidad.PropietarioUserId, inquilinoId);
                if (!propietarioValido) return BadRequest("El propietario seleccionado no es válido");
                existente.PropietarioUserId = oportunidad.PropietarioUserId;
            }

            existente.FechaModificacion = DateTime.Now;
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Cambia la etapa del pipeline. Ganada/Perdida cierran la oportunidad
        /// (no se puede editar despues con el endpoint regular); "Perdida"
        /// requiere MotivoPerdida.
        /// </summary>
        [HttpPut("etapa")]
        public async Task<ActionResult> PutEtapa(CambiarEtapaOportunidadDTO dto)
        {
            var (_, inquilinoId, error) = await ResolverUsuarioInquilino();
            if (error != null) return BadRequest(error);
            if (dto == null) return BadRequest("No se recibió el cambio de etapa");

            // Closed opportunities are accepted here, which makes this the only path that reopens
            // them.
            var oportunidad = await context.Oportunidades.FirstOrDefaultAsync(x => x.OportunidadId == dto.OportunidadId && x.InquilinoId == inquilinoId);
            if (oportunidad == null) return NotFound("No se encontró la oportunidad");

            // Rejects numeric values outside EtapaOportunidad, such as a raw 99 in the body.
            if (!Enum.IsDefined(typeof(EtapaOportunidad), dto.Etapa)) return BadRequest("La etapa indicada no es válida");
            // The reason is checked before any field changes, so a rejected request leaves the
            // entity untouched.
            if (dto.Etapa == EtapaOportunidad.Perdida && string.IsNullOrWhiteSpace(dto.MotivoPerdida))
            {
                return BadRequest("Debes indicar el motivo de la pérdida");
            }

            oportunidad.Etapa = dto.Etapa;
            if (dto.Etapa == EtapaOportunidad.Ganada)
            {
                // Winning stamps the close time, fixes probability at 100 and drops any loss
                // reason sent in the DTO.
                oportunidad.FechaCierreReal = DateTime.Now;
                oportunidad.Probabilidad = 100;
                oportunidad.MotivoPerdida = null;
            }
            else if (dto.Etapa == EtapaOportunidad.Perdida)
            {
                oportunidad.FechaCierreReal = DateTime.Now;
                // Losing fixes probability at 0 and stores the reason already checked as
                // non-blank.
                oportunidad.Probabilidad = 0;
                oportunidad.MotivoPerdida = dto.MotivoPerdida;
            }
            else
            {
                // Reapertura: la oportunidad entra de nuevo al pipeline.
                oportunidad.FechaCierreReal = null;
                // Probabilidad is left as it was, so a reopened deal keeps 100 or 0 until Put
                // changes it.
                oportunidad.MotivoPerdida = null;
            }

            // Set for every stage, including moves to the stage the opportunity already has.
            oportunidad.FechaModificacion = DateTime.Now;
            await context.SaveChangesAsync();

            return NoContent();
        }
    }
}
