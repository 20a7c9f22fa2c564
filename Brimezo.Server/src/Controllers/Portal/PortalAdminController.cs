/*
 * Serves the admin-only endpoints that list, invite, re-link and revoke a client company's portal
 * contacts, always within the caller's tenant. Every action first resolves the tenant through
 * InquilinoActualAsync, then checks that the client or user belongs to that tenant before it reads
 * or writes anything. Invitar creates an Identity account with no password, adds the cliente role
 * and returns an activation link built from a password reset token. Reenviar builds a fresh link,
 * and Revocar removes the role and marks the account inactive. EsCuentaExternaAsync is the shared
 * test that separates portal contacts from internal staff, so the listing and the per-user actions
 * see the same kind of account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Portal
{
    /// <summary>
    /// Administración del portal de clientes. Es <i>multi-inquilino</i>: el inquilino se
    /// resuelve a partir del usuario autenticado y conduce TODAS las consultas.
    /// Quitar el acceso nunca borra: el <see cref="ApplicationUser"/> sigue ahí para
    /// conservar las ventas ligadas a él.
    /// </summary>
    [ApiController]
    [Route("api/portal-admin")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class PortalAdminController : ControllerBase
    {
        /// <summary>Rol que identifica al usuario como contacto de portal.</summary>
        private const string RolCliente = "cliente";

        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly IConfiguration configuration;
        private readonly ILogger<PortalAdminController> logger;

        public PortalAdminController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IConfiguration configuration,
            ILogger<PortalAdminController> logger)
        {
            this.context = context;
            this.userManager = userManager;
            this.configuration = configuration;
            this.logger = logger;
        }

        /// <summary>Resuelve el inquilino del usuario que hace la petición.</summary>
        private async Task<Guid?> InquilinoActualAsync()
        {
            // GetUserAsync resolves the user from the Bearer principal's claims; when no stored
            // user matches, every endpoint treats the caller as belonging to no company.
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return null;
            }

            // The user is read again through the context because Include is what fills the
            // Inquilino navigation; without it the tenant would come back null.
            var ligado = await context.Users.AsNoTracking()
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();

            // Null when the user has no linked tenant, and callers answer that with BadRequest.
            return ligado?.Inquilino?.InquilinoId;
        }

        /// <summary>Lista los usuarios de portal que tiene un cliente de la empresa.</summary>
        [HttpGet("cliente/{clienteId:guid}/usuarios")]
        public async Task<ActionResult<List<PortalUsuarioDTO>>> GetUsuariosDeCliente(Guid clienteId)
        {
            var inquilinoId = await InquilinoActualAsync();
            if (inquilinoId == null)
            {
                return BadRequest("El usuario no pertenece a una empresa");
            }

            // Matching on both the id and the tenant means a client id from another company yields
            // 404 instead of exposing its contacts.
            var cliente = await context.Clientes.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ClienteId == clienteId && x.InquilinoId == inquilinoId.Value);
            if (cliente == null)
            {
                return NotFound("El cliente no pertenece a la empresa actual");
            }

            // Users are matched only by their Cliente link, so internal staff tied to the same
            // client are also returned here and filtered out in the loop.
            var usuarios = await context.Users.AsNoTracking()
                .Include(x => x.Cliente)
                .Where(x => x.Cliente != null && x.Cliente.ClienteId == clienteId)
                .ToListAsync();

            var resultado = new List<PortalUsuarioDTO>();
            // EsCuentaExternaAsync and IsInRoleAsync each run their own queries for every user, so
            // the cost grows with the number of linked users.
            foreach (var usuario in usuarios)
            {
                // Solo cuentas externas: los usuarios internos pueden traer el mismo cliente.
                if (!await EsCuentaExternaAsync(usuario))
                {
                    continue;
                }

                resultado.Add(new PortalUsuarioDTO
                {
                    UserId = usuario.Id,
                    Email = usuario.Email,
                    Nombre = string.Join(" ", new[] { usuario.Nombre, usuario.ApellidoPaterno }
                        .Where(x => !string.IsNullOrWhiteSpace(x))),
                    ClienteId = clienteId,
                    ClienteNombre = cliente.Nombre,
                    EsActivo = usuario.EsActivo,
                    TieneAcceso = await userManager.IsInRoleAsync(usuario, RolCliente),
                    FechadeCreacion = usuario.FechadeCreacion,
                });
            }

            // Sorting happens in memory after filtering; the default string comparer puts null
            // emails first.
            return resultado.OrderBy(x => x.Email).ToList();
        }

        /// <summary>
        /// Invita a un contacto de un cliente a entrar al portal. La empresa solo indica el
        /// correo: Brimezo crea la cuenta y arma la liga para que la persona defina su
        /// contraseña.
        /// </summary>
        [HttpPost("invitar")]
        public async Task<ActionResult<InvitacionPortalCreadaDTO>> Invitar(InvitarPortalUsuarioDTO dto)
        {
            var inquilinoId = await InquilinoActualAsync();
            if (inquilinoId == null)
            {
                return BadRequest("El usuario no pertenece a una empresa");
            }

            // Loaded with tracking because this instance becomes the new user's Cliente
            // navigation.
            var cliente = await context.Clientes
                .FirstOrDefaultAsync(x => x.ClienteId == dto.ClienteId && x.InquilinoId == inquilinoId.Value);
            if (cliente == null)
            {
                return BadRequest("El cliente no pertenece a la empresa actual");
            }

            var email = dto.Email?.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                return BadRequest("Indique el correo del contacto");
            }

            // FindByEmailAsync has no tenant filter, so an email already used in any company is
            // refused.
            var existente = await userManager.FindByEmailAsync(email);
            if (existente != null)
            {
                return BadRequest("Ya existe una cuenta con ese correo");
            }

            var inquilino = await context.Inquilinos
                .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId.Value);

            // UserName is set to the email, and the account gets no password; the person sets one
            // through the activation link.
            var usuario = new ApplicationUser
            {
                UserName = email,
                Email = email,
                Nombre = string.IsNullOrWhiteSpace(dto.Nombre) ? cliente.Nombre : dto.Nombre.Trim(),
                ApellidoPaterno = dto.ApellidoPaterno?.Trim() ?? string.Empty,
                ApellidoMaterno = string.Empty,
                FechadeCreacion = DateTime.Now,
                EsActivo = true,
                // Quien invita es quien ya sabe que la persona existe: el correo ya queda verificado.
                EmailConfirmed = true,
                Inquilino = inquilino,
                Cliente = cliente,
            };

            var resultado = await userManager.CreateAsync(usuario);
            if (!resultado.Succeeded)
            {
                return BadRequest(string.Join(" ", resultado.Errors.Select(x => x.Description)));
            }

            // If the role cannot be added, the new account is deleted, so no role-less user is
            // left behind to trip the duplicate-email check on a retry.
            var rol = await userManager.AddToRoleAsync(usuario, RolCliente);
            if (!rol.Succeeded)
            {
                await userManager.DeleteAsync(usuario);
                return BadRequest("No se pudo asignar el rol de portal. ¿Existe el rol 'cliente'?");
            }

            // A password reset token doubles as the activation token; it and the email are
            // URL-encoded because tokens can contain characters such as + or / that a query string
            // would alter.
            var token = await userManager.GeneratePasswordResetTokenAsync(usuario);
            var liga = $"{BaseDelPortal()}/Activar?email={HttpUtility.UrlEncode(usuario.Email)}&token={HttpUtility.UrlEncode(token)}";
            logger.LogInformation("Portal: se creo el acceso {Email} para el cliente {ClienteId} del inquilino {InquilinoId}",
                usuario.Email, cliente.ClienteId, inquilinoId.Value);

            return new InvitacionPortalCreadaDTO
            {
                UserId = usuario.Id,
                Email = usuario.Email,
                LigaDeActivacion = liga,
            };
        }

        /// <summary>Genera de nuevo la liga de activación de un usuario de portal.</summary>
        [HttpPost("reenviar")]
        public async Task<ActionResult<InvitacionPortalCreadaDTO>> Reenviar(RevocarPortalUsuarioDTO dto)
        {
            // Only UserId is read from the DTO. Inactive accounts are rejected by
            // UsuarioDePortalAsync, so a revoked contact cannot receive a new link.
            var usuario = await UsuarioDePortalAsync(dto.UserId);
            if (usuario == null)
            {
                return NotFound("Usuario de portal no encontrado en esta empresa");
            }

            // Every call issues a new token, and the link has the same shape as the one built in
            // Invitar.
            var token = await userManager.GeneratePasswordResetTokenAsync(usuario);
            return new InvitacionPortalCreadaDTO
            {
                UserId = usuario.Id,
                Email = usuario.Email,
                LigaDeActivacion = $"{BaseDelPortal()}/Activar?email={HttpUtility.UrlEncode(usuario.Email)}&token={HttpUtility.UrlEncode(token)}",
            };
        }

        /// <summary>
        /// Quita el acceso al portal: retira el rol y desactiva la cuenta. No borra nada:
        /// las ventas del contacto siguen ligadas a él.
        /// </summary>
        [HttpPost("revocar")]
        public async Task<ActionResult> Revocar(RevocarPortalUsuarioDTO dto)
        {
            var usuario = await UsuarioDePortalAsync(dto.UserId);
            if (usuario == null)
            {
                return NotFound("Usuario de portal no encontrado en esta empresa");
            }

            if (await userManager.IsInRoleAsync(usuario, RolCliente))
            {
                // If removing the role fails, the method returns before the account is changed, so
                // it stays active and keeps its role.
                var resultado = await userManager.RemoveFromRoleAsync(usuario, RolCliente);
                if (!resultado.Succeeded)
                {
                    return BadRequest("No se pudo retirar el acceso. Intente de nuevo.");
                }
            }

            // Changing the tracked entity from UsuarioDePortalAsync and then saving persists the
            // deactivation; a second Revocar returns 404 because inactive users are filtered out.
            usuario.EsActivo = false;
            usuario.FechadeBaja = DateTime.Now;
            await context.SaveChangesAsync();

            logger.LogInformation("Portal: se revoco el acceso de {Email}", usuario.Email);
            return Ok();
        }

        /// <summary>
        /// Devuelve un usuario del inquilino actual que sea cuenta de portal y tenga su
        /// cliente cargado. <c>null</c> si no se encuentra o está fuera del alcance: el
        /// administrador de una empresa no toca usuarios de otra.
        /// </summary>
        private async Task<ApplicationUser> UsuarioDePortalAsync(string userId)
        {
            var inquilinoId = await InquilinoActualAsync();
            if (inquilinoId == null || string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }

            // Loaded with tracking and with Cliente included, since Revocar changes and saves this
            // same instance.
            var usuario = await context.Users
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.Id == userId);

            if (usuario?.Cliente == null)
            {
                return null;
            }

            // Tenant membership is checked through the user's client, not through the user's own
            // Inquilino link.
            if (usuario.Cliente.InquilinoId != inquilinoId.Value)
            {
                return null;
            }

            // Solo cuentas activas y externas; cualquier otra no se gestiona desde aquí.
            if (!usuario.EsActivo || !await EsCuentaExternaAsync(usuario))
            {
                return null;
            }

            return usuario;
        }

        /// <summary>
        /// Las cuentas externas (clientes) son las que solo tienen el rol de portal, o
        /// ninguno si ya están desactivadas, y no atienden ninguna empresa.
        /// </summary>
        private async Task<bool> EsCuentaExternaAsync(ApplicationUser usuario)
        {
            var roles = await userManager.GetRolesAsync(usuario);
            // && binds tighter than ||, so this reads as (no roles and inactive) or (exactly one
            // role equal to cliente, ignoring case). For example, [cliente] gives true, [cliente,
            // admin] gives false, and [] on an active account gives false.
            var sinRol = roles.Count == 0 && !usuario.EsActivo
                || (roles.Count == 1 && string.Equals(roles[0], RolCliente, StringComparison.OrdinalIgnoreCase));

            if (!sinRol)
            {
                return false;
            }

            // Any active UsuarioEmpresas row marks the user as internal, even when its roles would
            // otherwise match a portal contact.
            var tieneEmpresa = await context.UsuarioEmpresas
                .AnyAsync(x => x.UserId == usuario.Id && x.Activo);

            return !tieneEmpresa;
        }

        /// <summary>
        /// Trailing slashes are trimmed so that appending "/Activar" never produces a double slash;
        /// when Portal:BaseUrl is not configured, a fixed default is used.
        /// </summary>
        private string BaseDelPortal() =>
            (configuration["Portal:BaseUrl"] ?? "https://clientes.portal.example").TrimEnd('/');
    }
}
