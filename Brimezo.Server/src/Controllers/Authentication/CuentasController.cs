/*
 * Exposes the account endpoints: sign-up, login, email confirmation and password recovery, all
 * built on ASP.NET Core Identity. CreateUser places each new user under the tenant whose id is set
 * in configuration, creates its client and system configuration, then emails a confirmation link
 * that comes back to VerifyEmailAsync. Login checks the password, loads the user's roles and
 * issues a signed JWT from BuildToken. Password recovery runs in three calls: OlvidoPassword
 * emails a link, VerifyResetPassAsync checks the token and redirects to the front-end page, and
 * ResetearPassword sets the new password with that same token.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using RestSharp;
using RestSharp.Authenticators;

namespace Brimezo.Server.Controllers.Authentication
{
    [ApiController]
    [Route("api/[controller]")]
    public class CuentasController : ControllerBase
    {
        /// <summary>
        /// Identity managers for users and sign-in, configuration for keys, hosts and the default
        /// tenant, and the EF context used for tenant, concept and configuration rows.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly IConfiguration _configuration;
        private readonly ApplicationDbContext context;

        public CuentasController(UserManager<ApplicationUser> userManager, SignInManager<ApplicationUser> signInManager, IConfiguration configuration, ApplicationDbContext context)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _configuration = configuration;
            this.context = context;
        }

        [HttpPost("Crear")]
        public async Task<ActionResult<UserToken>> CreateUser([FromBody] UserInfo model)
        {
            //Todos los nuevos usuarios caen al inquilino default
            var inquilinoDB = context.Inquilinos.Where(x => x.InquilinoId == Guid.Parse(_configuration["InquilinoDefault:ID"]!.ToString())).FirstOrDefault()!;
            // The default tenant needs one concept of each of these three types; a missing one
            // leaves the variable null and the ConceptoId reads below throw.
            var conceptoIngreso = context.Conceptos.Where(x => x.InquilinoId == inquilinoDB.InquilinoId && x.Tipo == TipoDeConcepto.Ingreso).FirstOrDefault();
            var conceptoCosto = context.Conceptos.Where(x => x.InquilinoId == inquilinoDB.InquilinoId && x.Tipo == TipoDeConcepto.Costo).FirstOrDefault();
            var conceptoIngresoaGastoFijo = context.Conceptos.Where(x => x.InquilinoId == inquilinoDB.InquilinoId && x.Tipo == TipoDeConcepto.IngresoaGastoFijo).FirstOrDefault();



            // Only the very first client ever created reuses the tenant's own id as its ClienteId.
            // For example, with 0 rows in Clientes, ClienteId equals InquilinoId; with 5 rows, it
            // is a fresh Guid.
            var numeroClientes = context.Clientes.Count();
            var ClienteId = Guid.Empty;
            if (numeroClientes > 0)
            {
                ClienteId = Guid.NewGuid();
            }
            else
            {
                ClienteId = inquilinoDB.InquilinoId;
            }

            // The display name joins the three name parts with single spaces, while Razon_social
            // takes only the first name. The Rfc is a fixed value, and the client is stored as an
            // active Cliente with FisicoMoral false.
            var cliente = new Cliente()
            {
                ClienteId = ClienteId,
                InquilinoId = inquilinoDB.InquilinoId,
                Nombre = model.Nombre + " " + model.ApellidoPaterno + " " + model.ApellidoMaterno,
                Email = model.Email,
                Razon_social = model.Nombre,
                Celular = model.Celular,
                Rfc = "XAXX010101000",
                FechadeAlta = DateTime.Now,
                Activo = true,
                ClienteProveedor = ClienteProveedor.Cliente,
                FisicoMoral = false
            };

            // Each new client gets its own system configuration row in the default tenant, tied to
            // the client only by ClienteId.
            ConfiguraciondelSistema configuraciondelSistema = new ConfiguraciondelSistema();
            configuraciondelSistema.ConfiguraciondelSistemaId = Guid.NewGuid();
            configuraciondelSistema.InquilinoId = inquilinoDB.InquilinoId;
            configuraciondelSistema.ClienteId = cliente.ClienteId;
            // Only the foreign key links the configuration to the client; the navigation property
            // is left null.
            configuraciondelSistema.Cliente = null;
            context.ConfiguraciondelSistema.Add(configuraciondelSistema);

            // Adds one adjustment row per concept type (income, cost, income to fixed expense),
            // each pointing at the default tenant's concept of that type.
            var configAjustesIngreso = new ConfiguracionAjustes();
            configAjustesIngreso.ConfiguraciondelSistemaId = configuraciondelSistema.ConfiguraciondelSistemaId;
            configAjustesIngreso.ConceptoId = conceptoIngreso.ConceptoId;
            configAjustesIngreso.TipoConcepto = conceptoIngreso.Tipo;
            context.ConfiguracionAjustes.Add(configAjustesIngreso);

            var configAjustesCosto = new ConfiguracionAjustes();
            configAjustesCosto.ConfiguraciondelSistemaId = configuraciondelSistema.ConfiguraciondelSistemaId;
            configAjustesCosto.ConceptoId = conceptoCosto.ConceptoId;
            configAjustesCosto.TipoConcepto = conceptoCosto.Tipo;
            context.ConfiguracionAjustes.Add(configAjustesCosto);

            var configAjustesIngresoaGastoFijo = new ConfiguracionAjustes();
            configAjustesIngresoaGastoFijo.ConfiguraciondelSistemaId = configuraciondelSistema.ConfiguraciondelSistemaId;
            configAjustesIngresoaGastoFijo.ConceptoId = conceptoIngresoaGastoFijo.ConceptoId;
            configAjustesIngresoaGastoFijo.TipoConcepto = conceptoIngresoaGastoFijo.Tipo;
            context.ConfiguracionAjustes.Add(configAjustesIngresoaGastoFijo);

            // UserName is set to the email, which is why OlvidoPassword can look the account up
            // with FindByNameAsync using an email.
            var user = new ApplicationUser
            {
                UserName = model.Email,
                Email = model.Email,
                Nombre = model.Nombre,
                ApellidoMaterno = model.ApellidoMaterno,
                ApellidoPaterno = model.ApellidoPaterno,
                PhoneNumber = model.Celular,
                FechadeCreacion = DateTime.Now,
                EsActivo = true,
                Inquilino = inquilinoDB,
                Cliente = cliente
            };

            // CreateAsync hashes the password and validates the user against Identity's rules
            // before storing it.
            var result = await _userManager.CreateAsync(user, model.Password!);

            // Every failure of CreateAsync, whatever the reason, is answered with the same
            // message.
            if (result.Succeeded)
            {
                await EnviarCorreDeConfirmacion(user);
                // An empty role list gives the new user a 12-hour token until roles exist for a
                // later login.
                return BuildToken(user, []);
            }
            else
            {
                return BadRequest("El usuario ya existe");
            }
        }

        [HttpPost("Login")]
        public async Task<ActionResult<UserToken>> Login([FromBody] UserInfoLogin userInfoLogin)
        {
            // The account is resolved from the submitted email through LoginIdentity; inactive or
            // unresolved accounts get the same reply as a wrong password, so the response does not
            // tell the cases apart.
            var usuario = await LoginIdentity.ResolveAsync(_userManager, userInfoLogin.Email);

            if (usuario is null || !usuario.EsActivo)
            {
                return BadRequest("Intento de login inválido");
            }

            // Lockout is disabled, so repeated failures never lock the account.
            var result = await _signInManager.PasswordSignInAsync(usuario, userInfoLogin.Password!, isPersistent: false, lockoutOnFailure: false);

            if (result.Succeeded)
            {
                // PasswordSignInAsync sets the Identity sign-in cookie on success; signing out at
                // once removes it, leaving the JWT as the only credential returned.
                await _signInManager.SignOutAsync();

                // Recargar con Inquilino y Cliente explícitos.
                usuario = await context.Users
                    .Where(x => x.Id == usuario.Id)
                    .Include(x => x.Inquilino)
                    .Include(x => x.Cliente)
                    .SingleAsync();

                // Queries the SQL Server catalog for a table named UsuarioEmpresas. The column is
                // aliased Value because EF maps scalar results of SqlQueryRaw from a column of
                // that name.
                var tablaRolesPersonalizadosExiste = context.Database
                    .SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sys.tables WHERE name = 'UsuarioEmpresas'")
                    .AsEnumerable()
                    .FirstOrDefault() > 0;

                // The table check is passed along so the helper can decide how it gathers the
                // roles for this login.
                var roles = await Brimezo.Server.Helpers.RolesUsuario.ObtenerParaLoginAsync(
                    context, _userManager, usuario, tablaRolesPersonalizadosExiste);

                // A correct password alone is not enough; a user with no roles is refused with the
                // generic message.
                if (roles.Count == 0)
                {
                    // Login exitoso pero sin ningún rol: bloqueamos el login.
                    return BadRequest("Intento de login inválido");
                }

                return BuildToken(usuario, roles);
            }
            else
            {
                return BadRequest("Intento de login inválido");
            }
        }

        /// <summary>
        /// Builds the JWT returned by CreateUser and Login. Tenant, company and client claims fall
        /// back to empty strings when those navigations are not loaded, and a fresh jti makes every
        /// token unique.
        /// </summary>
        private UserToken BuildToken(ApplicationUser user, IList<string> roles)
        {
            var claims = new List<Claim>()
            {
                new Claim("unique_name", user.Email!),
                new Claim(ClaimTypes.Name, user.Email!),
                new Claim(ClaimTypes.GivenName, user.Nombre!),
                new Claim(ClaimTypes.Surname, user.ApellidoPaterno!),
                new Claim("CorreoConfirmado", user.EmailConfirmed.ToString()),
                new Claim(ClaimTypes.NameIdentifier, user.Id!),
                new Claim("InquilinoId", user.Inquilino?.InquilinoId.ToString() ?? string.Empty),
                new Claim("Empresa", user.Inquilino?.TituloEmpresa ?? string.Empty),
                new Claim("ClienteId", user.Cliente?.ClienteId.ToString() ?? string.Empty),
                new Claim("jti", Guid.NewGuid().ToString()),
                new Claim("miValor", "Lo que yo quiera")
            };

            // Each role becomes its own ClaimTypes.Role claim, so role-based authorization can
            // read them.
            foreach (var r in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, r));
            }

            // The signing key is the UTF-8 bytes of JWT:key; HMAC-SHA256 signing in this library
            // needs at least 32 bytes of key.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT:key"]!));
            var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            // Case-insensitive match: roles ["Cliente"] give UtcNow plus 3 months, while ["Admin"]
            // or an empty list give UtcNow plus 12 hours.
            var esClienteTokenLargo = roles.Any(x => string.Equals(x, "cliente", StringComparison.OrdinalIgnoreCase));
            var expiracion = esClienteTokenLargo
                ? DateTime.UtcNow.AddMonths(3)
                : DateTime.UtcNow.AddHours(12);

            // Issuer and audience are null, so the token carries no iss or aud claims, and any
            // validation of it must not require them.
            var token = new JwtSecurityToken(
                issuer: null,
                audience: null,
                claims: claims,
                expires: expiracion,
                signingCredentials: creds
            );

            // Expiration repeats the same UTC instant written into the token.
            return new UserToken
            {
                Token = new JwtSecurityTokenHandler().WriteToken(token),
                Expiration = expiracion
            };
        }

        /// <summary>
        /// Sends the confirmation email for a newly created user. The user is read back by name to
        /// obtain its Id, and both the Id and the confirmation token are URL-encoded because the
        /// token can contain characters such as '+' and '/'.
        /// </summary>
        private async Task EnviarCorreDeConfirmacion(ApplicationUser user)
        {
            var userIdentity = await _userManager.FindByNameAsync(user.UserName!);
            var emailToken = await _userManager.GenerateEmailConfirmationTokenAsync(user);
            var urlDeConfirmacion = $"https://{_configuration["Cuentas:Host"] ?? "app.example"}/api/Cuentas/VerifyEmailAsync?userId={HttpUtility.UrlEncode(userIdentity!.Id)}&emailToken={HttpUtility.UrlEncode(emailToken)}";

            // The mail API base URL comes from configuration with a built-in fallback. The API key
            // comes from MailgunConfiguration and is sent with basic authentication under the user
            // "api".
            var client = new RestClient(_configuration["Mailgun:BaseUrl"] ?? "https://api.mailgun.net/v3");
            client.Authenticator = new HttpBasicAuthenticator("api", MailgunConfiguration.ApiKey(_configuration));
            var request = new RestRequest();
            request.AddParameter("domain", "mg.mail.example", ParameterType.UrlSegment);
            request.Resource = "mg.mail.example/messages";
            request.AddParameter("from", "BrimeZo <facturas@mg.mail.example>");
            request.AddParameter("to", user.Email);
            request.AddParameter("subject", "Correo de Confirmación");
            request.AddParameter("html", "<div style='background-color:#edf2f9; width:10%;'><table>" +
                "<thead style='background-color:#446474'><tr><th><h1 style='color:white; text-align:center;'>Brimezo</h1></th></tr></thead> <tbody><tr>" +
                "<th><br><h3 style='color:black;#446474'>Confirmación de Correo</h3><br>" +
                "<p style='color:black;#446474'>Le enviamos este correo electrónico porque creó una cuenta en app.example</p>" +
                "<p style='color:black;#446474'>Por favor confirme su cuenta haciendo clic.</p>" +
                "<a href='" + urlDeConfirmacion + "' style='background-color:#446474; border:none; color:white; padding:10px 26px; text-align:center; text-decoration:none; display: inline-block; font-size:16px; margin:2px 1px; border-radius:15px; cursor: pointer;'> Aquí </a>" +
                "<br><br><p style='text-align:right; color:black;'><strong>#DesarrollandoIdeas</strong></p>" +
                "<p style='text-align:right; color:black;'><strong>#SistemaContable</strong></p></th></tr> </tbody></table></div>");
            request.Method = Method.POST;
            // The message is sent synchronously with Execute.
            var response = client.Execute(request);
            var content = response.Content!.ToString();
        }

        /// <summary>
        /// Target of the emailed confirmation link, so it allows anonymous access; the query values
        /// arrive already URL-decoded by model binding.
        /// </summary>
        [AllowAnonymous]
        [Route("VerifyEmailAsync")]
        [HttpGet]
        public async Task<ActionResult> VerifyEmailAsync(string userId, string emailToken)
        {
            var user = await _userManager.FindByIdAsync(userId);
            if (user == null)
            {
                return Content("Usuario no encontrado");
            }

            // ConfirmEmailAsync checks the token against this user and purpose, then sets
            // EmailConfirmed, which later controls the CorreoConfirmado claim and whether
            // OlvidoPassword sends mail.
            var result = await _userManager.ConfirmEmailAsync(user, emailToken);

            if (result.Succeeded)
            {
                // On success, redirects to the confirmation page on the same host that received
                // this request.
                return Redirect("https://" + Request.Host.Value + "/cuentaconfirmada");
            }

            return Content("Token de verificación de correo electrónico no válido");
        }

        /// <summary>
        /// The reset email goes only to an existing user whose email is confirmed, yet Ok is
        /// returned in every case, so the reply never reveals whether the account exists.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("OlvidoPassword")]
        public async Task<ActionResult> OlvidoPassword([FromBody] RecoveryPassword recoveryPassword)
        {
            var usuario = await _userManager.FindByNameAsync(recoveryPassword.Email!);
            if (usuario != null && await _userManager.IsEmailConfirmedAsync(usuario))
            {
                // The reset token is bound to the user's security stamp, so it stops working once
                // the password changes.
                var token = await _userManager.GeneratePasswordResetTokenAsync(usuario);
                var urlDeConfirmacion = $"https://{_configuration["Cuentas:Host"] ?? "app.example"}/api/Cuentas/VerifyResetPassAsync?email={HttpUtility.UrlEncode(usuario.Email)}&token={HttpUtility.UrlEncode(token)}";

                // Builds and sends the reset email the same way as the confirmation email, with
                // the link pointing to VerifyResetPassAsync.
                var client = new RestClient(_configuration["Mailgun:BaseUrl"] ?? "https://api.mailgun.net/v3");
                client.Authenticator = new HttpBasicAuthenticator("api", MailgunConfiguration.ApiKey(_configuration));
                var request = new RestRequest();
                request.AddParameter("domain", "mg.mail.example", ParameterType.UrlSegment);
                request.Resource = "mg.mail.example/messages";
                request.AddParameter("from", "BrimeZo <facturas@mg.mail.example>");
                request.AddParameter("to", usuario.Email);
                request.AddParameter("subject", "Restablecer Contraseña de Usuario");
                request.AddParameter("html", "<div style='background-color:#edf2f9; width:10%;'><table>" +
                "<thead style='background-color:#446474'><tr><th><h1 style='color:white; text-align:center;'>Brimezo</h1></th></tr></thead> <tbody><tr>" +
                "<th><br><h3 style='color:black;#446474'>Recuperar Contraseña</h3><br>" +
                "<p style='color:black;#446474'>Le enviamos este correo electrónico porque solícito recuperar su contraseña de usuario</p>" +
                "<p style='color:black;#446474'>Por favor confirme su petición haciendo clic.</p>" +
                "<a href='" + urlDeConfirmacion + "' style='background-color:#446474; border:none; color:white; padding:10px 26px; text-align:center; text-decoration:none; display: inline-block; font-size:16px; margin:2px 1px; border-radius:15px; cursor: pointer;'> Aquí </a>" +
                "<br><br><p style='text-align:right; color:black;'><strong>#DesarrollandoIdeas</strong></p>" +
                "<p style='text-align:right; color:black;'><strong>#SistemaContable</strong></p></th></tr> </tbody></table></div>");
                request.Method = Method.POST;
                var response = client.Execute(request);
                var content = response.Content!.ToString();
            }
            return Ok();
        }

        [AllowAnonymous]
        [Route("VerifyResetPassAsync")]
        [HttpGet]
        public async Task<ActionResult> VerifyResetPassAsync(string email, string token)
        {
            // Both query values are required; a link missing either one returns a plain message
            // instead of an error status.
            if (email is null || token is null)
            {
                return Content("Ruta incorrecta");
            }
            var user = await _userManager.FindByEmailAsync(email);
            if (user is null)
            {
                return Content("Usuario no encontrado");
            }
            // VerifyUserTokenAsync only validates the token with the purpose name that password
            // resets use; it does not spend it, so the same token still works in ResetearPassword.
            if (await _userManager.VerifyUserTokenAsync(user, _userManager.Options.Tokens.PasswordResetTokenProvider, "ResetPassword", token))
            {
                // Escaping the path turns the "ñ" into its UTF-8 percent-encoding, and the email
                // and token are passed on to the front-end page as query values.
                var urlDeConfirmacion = $"https://{Request.Host.Value}/{Uri.EscapeDataString("recuperar-contraseña")}?email={HttpUtility.UrlEncode(user.Email)}&token={HttpUtility.UrlEncode(token)}";
                return Redirect(urlDeConfirmacion);
            }
            return Content("Token de verificación no válido");
        }

        [AllowAnonymous]
        [HttpPost("ResetearPassword")]
        public async Task<ActionResult> ResetearPassword([FromBody] ResetPassword resetPassword)
        {
            var usuario = await _userManager.FindByEmailAsync(resetPassword.Email!);
            if (usuario != null)
            {
                // ResetPasswordAsync validates the token, applies the password rules and sets the
                // new hash; the changed security stamp then makes the token unusable.
                var respuesta = await _userManager.ResetPasswordAsync(usuario, resetPassword.Token!, resetPassword.Password!);
                if (respuesta.Succeeded)
                {
                    return Ok("Se reestablecio correctamente");
                }

                // Any failure, whether an invalid token or a rejected password, gets this single
                // message, while an unknown email gets NotFound.
                var error = "La contraseña no se ha podido cambiar";
                return BadRequest(error);
            }

            return NotFound("No se encontro el usuario");
        }
    }
}
