/*
 * Admin-only API for listing users, managing Identity roles and managing user–company (tenant)
 * memberships, plus switching the caller's active company and issuing a fresh JWT. Actions share
 * the EF context for users, tenants and the UsuarioEmpresas membership rows, and use UserManager
 * and RoleManager for Identity role data. Several actions first check at runtime whether the
 * UsuarioEmpresas table exists; if it doesn't, they fall back to the user's single current
 * Inquilino and plain Identity roles. Tokens from BuildToken carry an InquilinoId claim, which
 * ObtenerInquilinoActualId reads back to scope the listings.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.Authentication
{
    /// <summary>
    /// Applies to every action here, including mis-empresas and cambiar-empresa, so each call needs
    /// a bearer token in the admin role.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class UsuariosController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly RoleManager<IdentityRole> roleManager;
        private readonly IConfiguration configuration;

        public UsuariosController( ApplicationDbContext context ,UserManager<ApplicationUser> userManager, RoleManager<IdentityRole> roleManager, IConfiguration configuration)
        {
            this.context = context;
            this.userManager = userManager;
            this.roleManager = roleManager;
            this.configuration = configuration;
        }

        [HttpGet]
        public async Task<ActionResult<List<UsuarioDTO>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            // A null tenant means there is neither a parsable InquilinoId claim nor a stored
            // tenant for the caller, so nothing can be scoped and the request is refused.
            var inquilinoId = await ObtenerInquilinoActualId();

            if (!inquilinoId.HasValue)
            {
                return Unauthorized();
            }

            var queryable = context.Users
                .Include(x => x.Inquilino)
                .Where(x => x.Inquilino.InquilinoId == inquilinoId.Value)
                .AsQueryable();
            // Receives the unpaged query and the page size, so it sees every matching user and not
            // just the current page; it must run before Paginar narrows the query.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            var usuarios = await queryable.Paginar(paginacion).ToListAsync()
                ;
            // The tenant id is passed as a fallback for users whose Inquilino did not load.
            return usuarios.Select(x => MapearUsuario(x, inquilinoId.Value)).ToList();
        }

        [Route("Sinpaginacion")]
        [HttpGet]
        public async Task<ActionResult<List<UsuarioDTO>>> GetNot()
        {
            var inquilinoId = await ObtenerInquilinoActualId();

            if (!inquilinoId.HasValue)
            {
                return Unauthorized();
            }

            // Unpaged list: users whose current tenant is the caller's, widened below to users
            // with an active membership in that tenant.
            var usuariosMismaEmpresa = context.Users
                .Include(x => x.Inquilino)
                .Where(x => x.Inquilino.InquilinoId == inquilinoId.Value);

            if (TablaUsuarioEmpresasExiste())
            {
                // Member ids are loaded into memory first, and the Contains on the list is then
                // translated into an IN filter. For example, if user A's current tenant is X but A
                // has an active membership in Y, a caller in Y still sees A, and MapearUsuario
                // reports A's InquilinoId as X.
                var usuariosEmpresa = await context.UsuarioEmpresas
                    .Where(x => x.Activo && x.InquilinoId == inquilinoId.Value)
                    .Select(x => x.UserId)
                    .ToListAsync();

                usuariosMismaEmpresa = context.Users
                    .Include(x => x.Inquilino)
                    .Where(x => x.Inquilino.InquilinoId == inquilinoId.Value || usuariosEmpresa.Contains(x.Id));
            }

            var usuarios = await usuariosMismaEmpresa
                .OrderBy(x => x.Email)
                .ToListAsync();

            return usuarios.Select(x => MapearUsuario(x, inquilinoId.Value)).ToList();
        }

        [HttpGet("manager")]
        public async Task<ActionResult<List<UsuarioManagerDTO>>> GetManager()
        {
            // Lists users from every tenant, with no tenant filter.
            var usuarios = await context.Users
                .Include(x => x.Inquilino)
                .OrderBy(x => x.Email)
                .ToListAsync();

            // Loads every active membership once, without a user id, and filters it per user in
            // memory below; GetRolesAsync still runs once per user.
            var empresasRoles = await ObtenerEmpresasRoles();
            var resultado = new List<UsuarioManagerDTO>();

            foreach (var usuario in usuarios)
            {
                var roles = await userManager.GetRolesAsync(usuario);

                resultado.Add(new UsuarioManagerDTO
                {
                    UserId = usuario.Id,
                    Email = usuario.Email,
                    Nombre = $"{usuario.Nombre} {usuario.ApellidoPaterno} {usuario.ApellidoMaterno}".Trim(),
                    EsActivo = usuario.EsActivo,
                    InquilinoId = usuario.Inquilino?.InquilinoId,
                    Empresa = usuario.Inquilino?.TituloEmpresa,
                    Roles = roles.OrderBy(x => x).ToList(),
                    EmpresasRoles = empresasRoles
                        .Where(x => x.UserId == usuario.Id)
                        .OrderBy(x => x.Empresa)
                        .ThenBy(x => x.Rol)
                        .ToList()
                });
            }

            return resultado;
        }

        [HttpGet("mis-empresas")]
        public async Task<ActionResult<List<UsuarioEmpresaRolDTO>>> GetMisEmpresas()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return Unauthorized();
            }

            // Returns an empty list both when the caller has no active memberships and when the
            // membership table does not exist, and both cases reach the fallback.
            var empresasRoles = await ObtenerEmpresasRoles(user.Id);

            if (!empresasRoles.Any())
            {
                var usuario = await context.Users
                    .Include(x => x.Inquilino)
                    .FirstOrDefaultAsync(x => x.Id == user.Id);

                // The fallback builds one entry per Identity role in the user's current tenant,
                // using the role name as both RoleId and Rol and marking the entry as default. A
                // user with no tenant gets the empty list.
                if (usuario?.Inquilino != null)
                {
                    var roles = await userManager.GetRolesAsync(usuario);

                    return roles.Select(x => new UsuarioEmpresaRolDTO
                    {
                        UserId = usuario.Id,
                        InquilinoId = usuario.Inquilino.InquilinoId,
                        Empresa = usuario.Inquilino.TituloEmpresa,
                        RoleId = x,
                        Rol = x,
                        EsPredeterminada = true
                    }).ToList();
                }
            }

            return empresasRoles;
        }

        [HttpPost("cambiar-empresa")]
        public async Task<ActionResult<UserToken>> CambiarEmpresa(EmpresaActualDTO dto)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return Unauthorized();
            }

            var usuario = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            var tablaUsuarioEmpresasExiste = TablaUsuarioEmpresasExiste();

            var membresias = tablaUsuarioEmpresasExiste
                ? await context.UsuarioEmpresas
                    .Where(x => x.UserId == user.Id && x.InquilinoId == dto.InquilinoId && x.Activo)
                    .ToListAsync()
                : new List<UsuarioEmpresa>();

            // True when memberships are not in use for this user: either the table is missing or
            // the user has no active row at all.
            var usuarioSinMembresias = !tablaUsuarioEmpresasExiste || !await context.UsuarioEmpresas
                .AnyAsync(x => x.UserId == user.Id && x.Activo);

            var esInquilinoActual = usuario?.Inquilino?.InquilinoId == dto.InquilinoId;

            // Access is granted either by an active membership in the target or by a
            // membership-less user re-selecting their current tenant. For example, a user with
            // rows only for X who asks for Y gets Forbid, and a user with no rows who asks for
            // their current tenant gets a new token.
            if (!membresias.Any() && !(usuarioSinMembresias && esInquilinoActual))
            {
                return Forbid();
            }

            var empresa = await context.Inquilinos.FirstOrDefaultAsync(x => x.InquilinoId == dto.InquilinoId);

            if (empresa == null)
            {
                return NotFound("Empresa no encontrada");
            }

            // Moves the user's current tenant to the target company.
            usuario.Inquilino = empresa;
            usuario.FechadeModificacion = DateTime.Now;

            if (tablaUsuarioEmpresasExiste)
            {
                // Every row for the user, active or not, is re-flagged so that only rows for the
                // target company stay default.
                var otrasMembresias = context.UsuarioEmpresas
                    .Where(x => x.UserId == user.Id);

                foreach (var item in otrasMembresias)
                {
                    item.EsPredeterminada = item.InquilinoId == dto.InquilinoId;
                }
            }

            // Saved before the roles are resolved, so the new tenant is stored even if building
            // the token fails later.
            await context.SaveChangesAsync();

            // Membership RoleIds are resolved to role names; if none resolve, or the user had no
            // membership rows, the user's Identity roles are used instead.
            var roles = (await ObtenerNombresRoles(membresias.Select(x => x.RoleId))).ToList();

            if (!roles.Any())
            {
                var rolesUsuario = await userManager.GetRolesAsync(usuario);
                roles = rolesUsuario.ToList();
            }

            return BuildToken(usuario, roles, empresa);
        }

        [HttpGet("empresas")]
        public async Task<ActionResult<List<EmpresaUsuarioDTO>>> GetEmpresas()
        {
            // All tenants, ordered by name, with no filter by user.
            var empresas = await context.Inquilinos
                .OrderBy(x => x.TituloEmpresa)
                .Select(x => new EmpresaUsuarioDTO
                {
                    InquilinoId = x.InquilinoId,
                    Nombre = x.TituloEmpresa
                })
                .ToListAsync();

            return empresas;
        }

        [HttpGet("roles")]
        public async Task<ActionResult<List<RolDTO>>> Get()
        {
            // Returns every Identity role with both its name and its key, because membership rows
            // may store either one.
            var roles = await context.Roles
                               .Select(x => new RolDTO
                               {
                                   Nombre = x.Name,
                                   RoleId = x.Id
                               }).ToListAsync();
                                 

            return roles;
        }

        [HttpPost("roles")]
        public async Task<ActionResult> CrearRol(CrearRolDTO crearRolDTO)
        {
            // A null body or a blank name gives 400 before any lookup runs.
            if (crearRolDTO == null || string.IsNullOrWhiteSpace(crearRolDTO.Nombre))
            {
                return BadRequest("Debe indicar el nombre del rol o permiso");
            }

            // The name is trimmed first, so the existence check and the create both use the same
            // value.
            var nombre = crearRolDTO.Nombre.Trim();
            var rolExiste = await roleManager.RoleExistsAsync(nombre);

            if (rolExiste)
            {
                return BadRequest("El rol o permiso ya existe");
            }

            var resultado = await roleManager.CreateAsync(new IdentityRole(nombre));

            if (!resultado.Succeeded)
            {
                // All Identity error descriptions are joined into a single 400 message.
                return BadRequest(string.Join(", ", resultado.Errors.Select(x => x.Description)));
            }

            return NoContent();
        }

        [HttpPost("empresa-rol")]
        public async Task<ActionResult> AsignarEmpresaRol(EditarUsuarioEmpresaRolDTO dto)
        {
            var usuario = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == dto.UserId);

            if (usuario == null)
            {
                return NotFound("Usuario no encontrado");
            }

            var empresa = await context.Inquilinos.FirstOrDefaultAsync(x => x.InquilinoId == dto.InquilinoId);

            if (empresa == null)
            {
                return NotFound("Empresa no encontrada");
            }

            // RoleManager.RoleExistsAsync looks up by role name, so RoleId here must hold a role
            // name, and a name is what gets stored in the membership row.
            if (string.IsNullOrWhiteSpace(dto.RoleId) || !await roleManager.RoleExistsAsync(dto.RoleId))
            {
                return BadRequest("Rol no encontrado");
            }

            // The same user, company and role triple is not inserted twice, but the default
            // handling below still runs.
            var existe = await context.UsuarioEmpresas
                .AnyAsync(x => x.UserId == dto.UserId && x.InquilinoId == dto.InquilinoId && x.RoleId == dto.RoleId);

            if (!existe)
            {
                context.UsuarioEmpresas.Add(new UsuarioEmpresa
                {
                    UserId = dto.UserId,
                    InquilinoId = dto.InquilinoId,
                    RoleId = dto.RoleId,
                    EsPredeterminada = dto.EsPredeterminada,
                    Activo = true
                });
            }

            // The company becomes the user's tenant when the request asks for it, or when the user
            // has no tenant yet.
            if (dto.EsPredeterminada || usuario.Inquilino == null)
            {
                usuario.Inquilino = empresa;

                // This query reads stored rows only, so the row added above is not included; that
                // new row keeps dto.EsPredeterminada as its flag.
                var otrasMembresias = context.UsuarioEmpresas.Where(x => x.UserId == dto.UserId);
                foreach (var item in otrasMembresias)
                {
                    item.EsPredeterminada = item.InquilinoId == dto.InquilinoId;
                }
            }

            await context.SaveChangesAsync();

            return NoContent();
        }

        [HttpPost("empresa-rol/remover")]
        public async Task<ActionResult> RemoverEmpresaRol(EditarUsuarioEmpresaRolDTO dto)
        {
            // Matches the exact user, company and role triple; the user's current tenant and the
            // default flags are left unchanged.
            var relacion = await context.UsuarioEmpresas
                .FirstOrDefaultAsync(x => x.UserId == dto.UserId && x.InquilinoId == dto.InquilinoId && x.RoleId == dto.RoleId);

            if (relacion == null)
            {
                return NotFound("Relación usuario-empresa-rol no encontrada");
            }

            context.UsuarioEmpresas.Remove(relacion);
            await context.SaveChangesAsync();

            return NoContent();
        }

        [HttpPost("asignarRol")]
        public async Task<ActionResult> AsignarRolUsuario(EditarRolDTO editarRolDTO)
        {
            var usuario = await userManager.FindByIdAsync(editarRolDTO.UserId);

            if (usuario == null)
            {
                return NotFound("Usuario no encontrado");
            }

            // RoleId is used as a role name by RoleExistsAsync, IsInRoleAsync and AddToRoleAsync.
            if (string.IsNullOrWhiteSpace(editarRolDTO.RoleId) || !await roleManager.RoleExistsAsync(editarRolDTO.RoleId))
            {
                return BadRequest("Rol no encontrado");
            }

            // Already being in the role returns 204 without any change, so repeating the call has
            // the same effect.
            if (await userManager.IsInRoleAsync(usuario, editarRolDTO.RoleId))
            {
                return NoContent();
            }

            await userManager.AddToRoleAsync(usuario, editarRolDTO.RoleId);

            return NoContent();

        }

        [HttpPost("removerRol")]
        public async Task<ActionResult> RemoverUsuarioRol(EditarRolDTO editarRolDTO)
        {
            var usuario = await userManager.FindByIdAsync(editarRolDTO.UserId);
           
            if (usuario == null)
            {
                return NotFound("Usuario no encontrado");
            }
            // Unknown or blank role names give 400; the user's Identity roles are left untouched.
            if (string.IsNullOrWhiteSpace(editarRolDTO.RoleId) || !await roleManager.RoleExistsAsync(editarRolDTO.RoleId))
            {
                return BadRequest("Rol no encontrado");
            }
            await userManager.RemoveFromRoleAsync(usuario, editarRolDTO.RoleId);
           
            return NoContent();
        }

        [HttpPut("empresa")]
        public async Task<ActionResult> ActualizarEmpresa(ActualizarEmpresaUsuarioDTO dto)
        {
            var usuario = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == dto.UserId);

            if (usuario == null)
            {
                return NotFound("Usuario no encontrado");
            }

            var empresa = await context.Inquilinos.FirstOrDefaultAsync(x => x.InquilinoId == dto.InquilinoId);

            if (empresa == null)
            {
                return NotFound("Empresa no encontrada");
            }

            // A user who has active memberships can only be moved to a company where they hold
            // one. A user with none can be moved to any existing company.
            var tieneMembresias = await context.UsuarioEmpresas
                .AnyAsync(x => x.UserId == dto.UserId && x.Activo);

            var tieneMembresiaEnEmpresaSeleccionada = await context.UsuarioEmpresas
                .AnyAsync(x => x.UserId == dto.UserId && x.InquilinoId == dto.InquilinoId && x.Activo);

            // For example, a user with active rows for X who is being moved to Y gets 400 until a
            // role for Y is assigned.
            if (tieneMembresias && !tieneMembresiaEnEmpresaSeleccionada)
            {
                return BadRequest("Primero asigne un rol o permiso para esa empresa");
            }

            usuario.Inquilino = empresa;
            usuario.FechadeModificacion = DateTime.Now;

            // Re-flags every row for the user so that the default matches the new current tenant.
            var membresias = context.UsuarioEmpresas.Where(x => x.UserId == dto.UserId);
            foreach (var item in membresias)
            {
                item.EsPredeterminada = item.InquilinoId == dto.InquilinoId;
            }

            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// A null or blank userId returns active memberships for all users; otherwise only that
        /// user's rows are returned.
        /// </summary>
        private async Task<List<UsuarioEmpresaRolDTO>> ObtenerEmpresasRoles(string userId = null)
        {
            if (!TablaUsuarioEmpresasExiste())
            {
                return new List<UsuarioEmpresaRolDTO>();
            }

            var membresias = context.UsuarioEmpresas
                .Where(x => x.Activo);

            if (!string.IsNullOrWhiteSpace(userId))
            {
                membresias = membresias.Where(x => x.UserId == userId);
            }

            // The inner join with Inquilinos drops memberships whose tenant row is missing.
            return await membresias
                .Join(context.Inquilinos, usuarioEmpresa => usuarioEmpresa.InquilinoId, inquilino => inquilino.InquilinoId,
                    (usuarioEmpresa, inquilino) => new { usuarioEmpresa, inquilino })
                .SelectMany(x => context.Roles
                    .Where(r => r.Id == x.usuarioEmpresa.RoleId || r.Name == x.usuarioEmpresa.RoleId)
                    .DefaultIfEmpty(), (x, rol) => new UsuarioEmpresaRolDTO
                    {
                        UserId = x.usuarioEmpresa.UserId,
                        InquilinoId = x.usuarioEmpresa.InquilinoId,
                        Empresa = x.inquilino.TituloEmpresa,
                        RoleId = x.usuarioEmpresa.RoleId,
                        Rol = rol != null ? rol.Name : x.usuarioEmpresa.RoleId,
                        EsPredeterminada = x.usuarioEmpresa.EsPredeterminada
                    })
                .ToListAsync();
        }

        private async Task<Guid?> ObtenerInquilinoActualId()
        {
            // The claim that BuildToken writes is read first; a missing or unparsable claim falls
            // through to the database lookup.
            var inquilinoClaim = HttpContext.User.FindFirst("InquilinoId")?.Value;

            if (Guid.TryParse(inquilinoClaim, out var inquilinoIdDesdeToken))
            {
                return inquilinoIdDesdeToken;
            }

            var user = await userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return null;
            }

            var usuario = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            // Null when the user has no tenant, which callers turn into 401.
            return usuario?.Inquilino?.InquilinoId;
        }

        private static UsuarioDTO MapearUsuario(ApplicationUser usuario, Guid inquilinoId)
        {
            // When all name parts are empty, the trimmed result is empty and the email is shown
            // instead.
            var nombre = $"{usuario.Nombre} {usuario.ApellidoPaterno} {usuario.ApellidoMaterno}".Trim();

            return new UsuarioDTO
            {
                UserId = usuario.Id,
                Email = usuario.Email,
                Nombre = string.IsNullOrWhiteSpace(nombre) ? usuario.Email : nombre,
                InquilinoId = usuario.Inquilino?.InquilinoId ?? inquilinoId
            };
        }

        private bool TablaUsuarioEmpresasExiste()
        {
            // Queries the SQL Server catalog on every call, synchronously. EF Core's scalar
            // SqlQueryRaw expects the column to be named Value, so the alias is required.
            return context.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM sys.tables WHERE name = 'UsuarioEmpresas'")
                .AsEnumerable()
                .FirstOrDefault() > 0;
        }

        private Task<List<string>> ObtenerNombresRoles(IEnumerable<string> roleIds)
        {
            return RolesUsuario.ObtenerNombresAsync(context, roleIds);
        }


        /// <summary>
        /// Builds a new signed JWT for the chosen company; its InquilinoId claim is what
        /// ObtenerInquilinoActualId reads on later requests.
        /// </summary>
        private UserToken BuildToken(ApplicationUser user, IList<string> roles, Inquilino empresa)
        {
            var claims = new List<Claim>
            {
                new Claim("unique_name", user.Email),
                new Claim(ClaimTypes.Name, user.Email),
                new Claim(ClaimTypes.GivenName, user.Nombre ?? string.Empty),
                new Claim(ClaimTypes.Surname, user.ApellidoPaterno ?? string.Empty),
                new Claim("CorreoConfirmado", user.EmailConfirmed.ToString()),
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim("InquilinoId", empresa.InquilinoId.ToString()),
                new Claim("Empresa", empresa.TituloEmpresa ?? string.Empty),
                new Claim("jti", Guid.NewGuid().ToString())
            };

            // Duplicate role names collapse into a single claim, which matters because membership
            // rows can repeat a role across companies.
            claims.AddRange(roles.Distinct().Select(role => new Claim(ClaimTypes.Role, role)));

            // Signed with HMAC-SHA256 using the UTF-8 bytes of the JWT:key setting; no issuer or
            // audience is set.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["JWT:key"]));
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
            // The same UTC instant is used both as the token's exp and as the returned Expiration,
            // three calendar months from now.
            var expiration = DateTime.UtcNow.AddMonths(3);
            var token = new JwtSecurityToken(signingCredentials: credentials, claims: claims, expires: expiration);

            return new UserToken
            {
                Token = new JwtSecurityTokenHandler().WriteToken(token),
                Expiration = expiration
            };
        }

        [HttpDelete("{Id}")]
        public async Task<ActionResult> Delete(string Id)
        {
            // An unknown id returns 404; otherwise the user is deleted through UserManager and the
            // action returns 204.
            var usuario = await userManager.FindByIdAsync(Id);
            if (usuario == null)
            {
                return NotFound("Usuario no encontrado");
            }
            await userManager.DeleteAsync(usuario);
            return NoContent();
        }
    }
}
