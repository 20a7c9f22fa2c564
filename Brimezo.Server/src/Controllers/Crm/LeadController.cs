/*
 * Serves the sales team's prospects over HTTP, always scoped to the company of the signed-in
 * admin. Every action first calls ObtenerUsuarioEInquilino, which turns the token's user into a
 * company id. Reads and writes are then filtered by that id, so a lead from another company
 * answers NotFound rather than being touched. Leads move from Nuevo through contact states to
 * NoInteresado or Convertido, and Convertido is final: edits and state changes are refused
 * afterwards. Conversion first claims the lead row, then creates a Cliente and an optional
 * Oportunidad in one save, and puts the earlier state back if that save throws.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Server.Controllers.Crm
{
    /// <summary>
    /// Only callers authenticated by the Bearer scheme and holding the admin role reach any action.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class LeadController : Controller
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public LeadController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Resolves the caller and their company for every action; on failure it returns a null
        /// user and a user-facing message, and callers test the user for null before using the id
        /// or message. The second lookup reloads the user with Inquilino included because the user
        /// from GetUserAsync has no company loaded.
        /// </summary>
        private async Task<(ApplicationUser user, Guid inquilinoId, string error)> ObtenerUsuarioEInquilino()
        {
            var claims = HttpContext.User;
            var user = await _userManager.GetUserAsync(claims);
            if (user == null)
            {
                return (null, Guid.Empty, "Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usuario = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            // A user who exists but has no company is refused, so no lead is ever read or written
            // without a company id.
            if (usuario?.Inquilino == null)
            {
                return (null, Guid.Empty, "Este usuario no pertenece a ninguna Empresa");
            }

            return (usuario, usuario.Inquilino.InquilinoId, null);
        }

        /// <summary>
        /// Checks that an owner id names a user of the same company, so a lead cannot be handed to
        /// someone outside it.
        /// </summary>
        private Task<bool> UsuarioPerteneceAlInquilino(string userId, Guid inquilinoId)
        {
            return context.Users.AnyAsync(u => u.Id == userId && u.Inquilino.InquilinoId == inquilinoId);
        }

        [HttpGet]
        public async Task<ActionResult<List<LeadBoardDTO>>> Get()
        {
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilino();
            if (usuario == null)
            {
                return BadRequest(error);
            }

            // Returns at most the 500 newest leads of the company, newest first; older ones are
            // not listed.
            var result = await context.Leads
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .OrderByDescending(x => x.FechaCreacion)
                .Take(500)
                .Select(x => new LeadBoardDTO
                {
                    LeadId = x.LeadId,
                    Nombre = x.Nombre,
                    Empresa = x.Empresa,
                    Telefono = x.Telefono,
                    Email = x.Email,
                    Fuente = x.Fuente,
                    Estado = x.Estado,
                    Notas = x.Notas,
                    MotivoDescarte = x.MotivoDescarte,
                    PropietarioUserId = x.PropietarioUserId,
                    PropietarioNombre = context.Users
                        .Where(u => u.Id == x.PropietarioUserId)
                        .Select(u => ((u.Nombre ?? "") + " " + (u.ApellidoPaterno ?? "")).Trim())
                        .FirstOrDefault(),
                    ClienteId = x.ClienteId,
                    FechaCreacion = x.FechaCreacion,
                    FechaModificacion = x.FechaModificacion,
                    FechaUltimoContacto = x.FechaUltimoContacto
                })
                .ToListAsync();

            return result;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Lead lead)
        {
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilino();
            if (usuario == null)
            {
                return BadRequest(error);
            }

            if (string.IsNullOrWhiteSpace(lead.Nombre))
            {
                return BadRequest("El nombre del lead es requerido");
            }

            // Server-owned fields are overwritten whatever the client sent, so a new lead always
            // starts as Nuevo, unconverted and never contacted.
            lead.InquilinoId = inquilinoId;
            lead.LeadId = Guid.NewGuid();
            lead.FechaCreacion = DateTime.Now;
            lead.FechaModificacion = null;
            lead.Estado = EstadoLead.Nuevo;
            lead.MotivoDescarte = null;
            lead.FechaUltimoContacto = null;

            // A Fuente outside the enum, such as a bare number with no named member, is stored as
            // Otro instead of failing the request.
            if (!Enum.IsDefined(typeof(FuenteLead), lead.Fuente))
            {
                lead.Fuente = FuenteLead.Otro;
            }

            // A blank owner defaults to the creator; a given owner must belong to the caller's
            // company.
            if (string.IsNullOrWhiteSpace(lead.PropietarioUserId))
            {
                lead.PropietarioUserId = usuario.Id;
            }
            else
            {
                var valido = await UsuarioPerteneceAlInquilino(lead.PropietarioUserId, inquilinoId);
                if (!valido)
                {
                    return BadRequest("El propietario seleccionado no es válido");
                }
            }

            lead.ClienteId = null;

            context.Add(lead);
            await context.SaveChangesAsync();
            return lead.LeadId;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Lead lead)
        {
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilino();
            if (usuario == null)
            {
                return BadRequest(error);
            }

            var existente = await context.Leads
                .Where(x => x.LeadId == lead.LeadId && x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();

            if (existente == null)
            {
                return NotFound("No se encontró el lead");
            }

            // Converted leads are frozen; this is checked before the name so the caller learns why
            // the edit is refused.
            if (existente.Estado == EstadoLead.Convertido)
            {
                return BadRequest("No se puede editar un lead que ya fue convertido en cliente");
            }

            if (string.IsNullOrWhiteSpace(lead.Nombre))
            {
                return BadRequest("El nombre del lead es requerido");
            }

            // The owner is only checked when it changes, so an unchanged owner passes without a
            // query.
            if (!string.IsNullOrWhiteSpace(lead.PropietarioUserId)
                && lead.PropietarioUserId != existente.PropietarioUserId
                && !await UsuarioPerteneceAlInquilino(lead.PropietarioUserId, inquilinoId))
            {
                return BadRequest("El propietario seleccionado no es válido");
            }

            // Estado, MotivoDescarte, ClienteId and FechaUltimoContacto are not copied, so this
            // edit cannot change the lead's stage or conversion link; stage changes go through
            // PutEstado.
            existente.Nombre = lead.Nombre;
            existente.Empresa = lead.Empresa;
            existente.Telefono = lead.Telefono;
            existente.Email = lead.Email;
            // An undefined Fuente keeps the stored one here, unlike Post, which falls back to
            // Otro.
            existente.Fuente = Enum.IsDefined(typeof(FuenteLead), lead.Fuente) ? lead.Fuente : existente.Fuente;
            existente.Notas = lead.Notas;
            existente.PropietarioUserId = string.IsNullOrWhiteSpace(lead.PropietarioUserId)
                                            ? existente.PropietarioUserId
                                            : lead.PropietarioUserId;
            existente.FechaModificacion = DateTime.Now;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("estado")]
        public async Task<ActionResult> PutEstado(CambiarEstadoLeadDTO dto)
        {
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilino();
            if (usuario == null)
            {
                return BadRequest(error);
            }

            if (!Enum.IsDefined(typeof(EstadoLead), dto.Estado))
            {
                return BadRequest("El estado indicado no es válido");
            }

            // Convertido is refused here because converting needs the customer record that only
            // Convertir creates.
            if (dto.Estado == EstadoLead.Convertido)
            {
                return BadRequest("Para convertir un lead usa la opción Convertir a cliente");
            }

            var lead = await context.Leads
                .Where(x => x.LeadId == dto.LeadId && x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();

            if (lead == null)
            {
                return NotFound("No se encontró el lead");
            }

            if (lead.Estado == EstadoLead.Convertido)
            {
                return BadRequest("Un lead convertido ya no puede cambiar de estado");
            }

            if (dto.Estado == EstadoLead.Descartado && string.IsNullOrWhiteSpace(dto.MotivoDescarte))
            {
                return BadRequest("El motivo de descarte es requerido");
            }

            lead.Estado = dto.Estado;
            // The discard reason is kept only while the lead is NoInteresado; any other state
            // clears it, so a reopened lead carries no stale reason.
            lead.MotivoDescarte = dto.Estado == EstadoLead.Descartado ? dto.MotivoDescarte : null;

            // Only these two states count as a contact; moving back to Nuevo or to NoInteresado
            // leaves the last contact date unchanged.
            if (dto.Estado == EstadoLead.Contactado || dto.Estado == EstadoLead.Calificado)
            {
                lead.FechaUltimoContacto = DateTime.Now;
            }

            lead.FechaModificacion = DateTime.Now;

            var filasActualizadas = await context.Leads
                .Where(x => x.LeadId == lead.LeadId && x.Estado != EstadoLead.Convertido)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(l => l.Estado, lead.Estado)
                    .SetProperty(l => l.MotivoDescarte, lead.MotivoDescarte)
                    .SetProperty(l => l.FechaUltimoContacto, lead.FechaUltimoContacto)
                    .SetProperty(l => l.FechaModificacion, lead.FechaModificacion));

            if (filasActualizadas == 0)
            {
                return BadRequest("Un lead convertido ya no puede cambiar de estado");
            }

            return NoContent();
        }

        [HttpPost("convertir")]
        public async Task<ActionResult<ResultadoConvertirLeadDTO>> Convertir(ConvertirLeadDTO dto)
        {
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilino();
            if (usuario == null)
            {
                return BadRequest(error);
            }

            var lead = await context.Leads
                .Where(x => x.LeadId == dto.LeadId && x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();

            if (lead == null)
            {
                return NotFound("No se encontró el lead");
            }

            if (lead.Estado == EstadoLead.Convertido)
            {
                return BadRequest("Este lead ya fue convertido en cliente");
            }

            // Kept so the catch block can put the row back to the state it had before the claim.
            var estadoPrevio = lead.Estado;

            // Reclamo atómico: de los dos usuarios que confirmen a la vez, solo uno marca el lead como
            // Convertido. El otro recibe BadRequest y no crea un segundo cliente duplicado.
            var filasActualizadas = await context.Leads
                .Where(x => x.LeadId == dto.LeadId && x.Estado != EstadoLead.Convertido)
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.Estado, EstadoLead.Convertido));

            // Zero rows means another request converted the lead between the load above and this
            // update.
            if (filasActualizadas == 0)
            {
                return BadRequest("Este lead ya fue convertido en cliente");
            }

            // The update ran straight in the database and the tracked entity still holds the
            // earlier state; setting it here keeps it matching the row before SaveChangesAsync.
            lead.Estado = EstadoLead.Convertido;

            try
            {
                // The company name, when present, names the customer; otherwise the person's name
                // does. For example, a lead "Luis" at "Aceros SA" becomes customer "Aceros SA".
                var nombreCliente = string.IsNullOrWhiteSpace(lead.Empresa) ? lead.Nombre : lead.Empresa;
                var propietario = string.IsNullOrWhiteSpace(lead.PropietarioUserId)
                                    ? usuario.Id
                                    : lead.PropietarioUserId;

                var cliente = new Cliente
                {
                    ClienteId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Nombre = nombreCliente,
                    Razon_social = nombreCliente,
                    Rfc = "XAXX010101000",
                    Email = lead.Email,
                    Celular = EsTelefonoDe10Digitos(lead.Telefono) ? lead.Telefono : null,
                    ClienteProveedor = ClienteProveedor.Ninguno,
                    Activo = true,
                    FechadeAlta = DateTime.Now,
                    PropietarioUserId = propietario
                };

                context.Add(cliente);

                lead.ClienteId = cliente.ClienteId;
                lead.FechaModificacion = DateTime.Now;

                Oportunidad oportunidad = null;
                // The opportunity reuses the customer's owner and links back to both the new
                // customer and the lead. Without a name it becomes "Oportunidad " plus the
                // customer name, and it starts at 25 probability in Prospeccion.
                if (dto.CrearOportunidad)
                {
                    var nombreOportunidad = string.IsNullOrWhiteSpace(dto.OportunidadNombre)
                                                ? "Oportunidad " + nombreCliente
                                                : dto.OportunidadNombre;

                    oportunidad = new Oportunidad
                    {
                        OportunidadId = Guid.NewGuid(),
                        InquilinoId = inquilinoId,
                        ClienteId = cliente.ClienteId,
                        Nombre = nombreOportunidad,
                        ValorEstimado = dto.ValorEstimado,
                        Probabilidad = 25,
                        Etapa = EtapaOportunidad.Prospeccion,
                        PropietarioUserId = propietario,
                        LeadId = lead.LeadId,
                        FechaCreacion = DateTime.Now
                    };

                    context.Add(oportunidad);
                }

                // The customer, the optional opportunity and the lead's new ClienteId and
                // FechaModificacion go out in one save.
                await context.SaveChangesAsync();

                return new ResultadoConvertirLeadDTO
                {
                    ClienteId = cliente.ClienteId,
                    OportunidadId = oportunidad?.OportunidadId
                };
            }
            catch
            {
                // If building or saving fails, the claim is undone so the lead can be converted
                // again, and the exception still reaches the caller.
                await context.Leads
                    .Where(x => x.LeadId == dto.LeadId)
                    .ExecuteUpdateAsync(s => s.SetProperty(l => l.Estado, estadoPrevio));

                throw;
            }
        }

        /// <summary>
        /// Requires exactly ten characters, all of them digits; null, empty, blank or punctuated
        /// values fail.
        /// </summary>
        private static bool EsTelefonoDe10Digitos(string telefono)
        {
            return !string.IsNullOrWhiteSpace(telefono)
                   && telefono.Length == 10
                   && telefono.All(char.IsDigit);
        }
    }
}
