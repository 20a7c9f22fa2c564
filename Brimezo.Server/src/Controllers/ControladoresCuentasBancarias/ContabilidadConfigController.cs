/*
 * Lets a company's admins assign ledger accounts to order accounting roles and switch order
 * accounting on or off, with every action limited to the signed-in user's tenant. Each endpoint
 * first resolves that tenant through one shared helper. Asignar and Quitar read the configuration
 * row first, because assignments may only change while accounting is off. Activar checks the
 * assignments, seeds the two number sequences and sets the active flag, all stored by one final
 * SaveChangesAsync, so any error return leaves nothing saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresCuentasBancarias
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ContabilidadConfigController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public ContabilidadConfigController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Returns a tuple whose error is null on success; on failure user is null and inquilinoId
        /// is Guid.Empty, so every caller must check error before using the other two values.
        /// </summary>
        private async Task<(ApplicationUser user, Guid inquilinoId, string error)> ObtenerUsuarioEInquilinoAsync()
        {
            ApplicationUser user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) return (null, Guid.Empty, "Sesión inválida, favor de iniciar sesión de nuevo");

            // Reads the user again with Include so the Inquilino navigation is loaded; a user with
            // no tenant gets the second error message.
            ApplicationUser usuarioTenant = await context.Users.Include(x => x.Inquilino).Where(x => x.Id == user.Id).FirstOrDefaultAsync();
            if (usuarioTenant?.Inquilino == null) return (null, Guid.Empty, "Este usuario no pertenece a ninguna empresa");

            return (user, usuarioTenant.Inquilino.InquilinoId, null);
        }

        // GET: api/ContabilidadConfig
        [HttpGet]
        public async Task<ActionResult<ContabilidadConfigDTO>> Get()
        {
            (ApplicationUser _, Guid inquilinoId, string error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null) return BadRequest(error);

            // A missing configuration row is treated as accounting off, through the
            // null-conditional defaults below.
            var config = await context.ConfiguracionContabilidad.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);
            var asignaciones = await context.CuentaContableAsignaciones.AsNoTracking().Where(x => x.InquilinoId == inquilinoId).Include(x => x.CuentasContables).ToListAsync();

            var dto = new ContabilidadConfigDTO
            {
                ContabilidadOrdenesActiva = config?.ContabilidadOrdenesActiva ?? false,
                ActivadaUtc = config?.ActivadaUtc
            };

            // Una entrada por cada llave conocida: rol requerido o rol especial, con o sin asignación.
            var llaves = LlavesContables.Requeridas
                .Concat(new[] { "AperturaResultados" })
                .Concat(asignaciones.Select(x => x.Llave))
                .Distinct()
                .ToList();

            // The keys are the required roles, then "AperturaResultados", then any other assigned
            // keys, and Distinct keeps first occurrences; for example, required A, B with
            // assignments B, X gives A, B, AperturaResultados, X. Keys with no assignment still
            // get an entry, with null account fields.
            foreach (string llave in llaves)
            {
                // Null when the key has no assignment; Requerida is true only for keys in
                // LlavesContables.Requeridas, so AperturaResultados and extra keys are reported as
                // optional.
                var a = asignaciones.FirstOrDefault(x => x.Llave == llave);
                dto.Asignaciones.Add(new AsignacionContableDTO
                {
                    Llave = llave,
                    CuentasContablesId = a?.CuentasContablesId,
                    Numero = a?.CuentasContables?.Numero,
                    Nombre = a?.CuentasContables?.Nombre,
                    Requerida = LlavesContables.Requeridas.Contains(llave)
                });
            }

            return dto;
        }

        // POST: api/ContabilidadConfig/asignar
        [HttpPost("asignar")]
        public async Task<ActionResult> Asignar(GuardarAsignacionContableDTO dto)
        {
            (ApplicationUser _, Guid inquilinoId, string error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null) return BadRequest(error);
            if (string.IsNullOrWhiteSpace(dto?.Llave)) return BadRequest("Falta la llave del rol contable");

            var config = await context.ConfiguracionContabilidad.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);
            // Only an explicit true blocks the change; a missing row or a false flag lets it
            // through.
            if (config?.ContabilidadOrdenesActiva == true)
                return BadRequest("La contabilidad de órdenes está activa; desactívala antes de cambiar asignaciones.");

            // Because of the tenant filter, an account id from another company is reported as not
            // existing.
            CuentasContables cuenta = await context.CuentasContables.AsNoTracking().FirstOrDefaultAsync(x => x.CuentasContablesId == dto.CuentasContablesId && x.InquilinoId == inquilinoId);
            if (cuenta == null) return BadRequest("La cuenta contable no existe en esta empresa");
            if (!cuenta.Es_requerido) return BadRequest("La cuenta está inactiva en el catálogo; actívala primero en el índice de cuentas contables.");
            // Accounts with Nivel 0 or 1 are refused; only Nivel 2 and above can be assigned.
            if (cuenta.Nivel < 2) return BadRequest("Asigna una cuenta de detalle (subcuenta o auxiliar), no un título de mayor.");

            // This query is tracked, so the reassignment below is saved by SaveChangesAsync; with
            // this upsert, each tenant and key pair keeps at most one assignment.
            var existente = await context.CuentaContableAsignaciones.FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Llave == dto.Llave);
            if (existente == null)
            {
                context.CuentaContableAsignaciones.Add(new CuentaContableAsignacion
                {
                    CuentaContableAsignacionId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Llave = dto.Llave,
                    CuentasContablesId = dto.CuentasContablesId
                });
            }
            else
            {
                existente.CuentasContablesId = dto.CuentasContablesId;
            }

            await context.SaveChangesAsync();
            return NoContent();
        }

        // DELETE: api/ContabilidadConfig/asignar/{llave}
        [HttpDelete("asignar/{llave}")]
        public async Task<ActionResult> Quitar(string llave)
        {
            (ApplicationUser _, Guid inquilinoId, string error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null) return BadRequest(error);

            var config = await context.ConfiguracionContabilidad.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);
            if (config?.ContabilidadOrdenesActiva == true)
                return BadRequest("La contabilidad de órdenes está activa; desactívala antes de cambiar asignaciones.");

            var existente = await context.CuentaContableAsignaciones.FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Llave == llave);
            if (existente == null) return NotFound();

            context.CuentaContableAsignaciones.Remove(existente);
            await context.SaveChangesAsync();
            return NoContent();
        }

        // POST: api/ContabilidadConfig/activar
        [HttpPost("activar")]
        public async Task<ActionResult> Activar()
        {
            (ApplicationUser user, Guid inquilinoId, string error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null) return BadRequest(error);

            // All assignments are loaded, including keys outside the required set, and the loop
            // below checks every one.
            var asignaciones = await context.CuentaContableAsignaciones.AsNoTracking().Where(x => x.InquilinoId == inquilinoId).ToListAsync();

            // A required role counts as assigned when any row has its key; the message lists all
            // missing keys at once, separated by commas.
            List<string> faltantes = LlavesContables.Requeridas.Where(r => asignaciones.All(a => a.Llave != r)).ToList();
            if (faltantes.Count > 0)
                return BadRequest("Faltan cuentas por asignar: " + string.Join(", ", faltantes));

            // Las cuentas asignadas deben seguir vigentes y activas al momento de activar.
            var cuentaIds = asignaciones.Select(x => x.CuentasContablesId).ToList();
            // Keyed by account id; an id missing from it means the account was deleted or belongs
            // to another tenant.
            var cuentas = await context.CuentasContables.AsNoTracking().Where(x => x.InquilinoId == inquilinoId && cuentaIds.Contains(x.CuentasContablesId)).ToDictionaryAsync(x => x.CuentasContablesId);
            foreach (var a in asignaciones)
            {
                // Returns on the first failing assignment, so each call reports only one problem.
                if (!cuentas.TryGetValue(a.CuentasContablesId, out var c))
                    return BadRequest("La cuenta asignada a '" + a.Llave + "' ya no existe en esta empresa.");
                if (!c.Es_requerido)
                    return BadRequest($"La cuenta asignada a '{a.Llave}' ({c.Nombre}) está inactiva en el catálogo.");
            }

            // Los folios nuevos arrancan después del último número registrado para no re-emitir números ya usados.
            Guid inq = inquilinoId;
            // The cast to int? makes MaxAsync return null on an empty table instead of throwing,
            // and ?? 0 then gives a seed of 1; if the highest NumeroPoliza is 57, the seeded value
            // is "58".
            error = await SembrarFolioAsync(inq, TipoDeConcepto.FolioPoliza, "Folio de pólizas",
                await context.PolizaContable.Where(x => x.InquilinoId == inq).MaxAsync(x => (int?)x.NumeroPoliza) ?? 0);
            // This returns before SaveChangesAsync, so a concept queued by the first call is not
            // stored either.
            if (error != null) return BadRequest(error);

            error = await SembrarFolioAsync(inq, TipoDeConcepto.NumerodeMovimientoPoliza, "Número de movimiento de póliza",
                await context.MovimientoPoliza.Where(x => x.InquilinoId == inq).MaxAsync(x => (int?)x.NumeroMoviemiento) ?? 0);
            if (error != null) return BadRequest(error);

            // Tracked, so the field changes below are saved; a tenant without a row gets one
            // created here.
            ConfiguracionContabilidad registro = await context.ConfiguracionContabilidad.FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);
            if (registro == null)
            {
                registro = new ConfiguracionContabilidad { InquilinoId = inquilinoId };
                context.ConfiguracionContabilidad.Add(registro);
            }
            registro.ContabilidadOrdenesActiva = true;
            registro.ActivadaUtc = DateTime.UtcNow;
            registro.ActivadaPorUserId = user.Id;

            // One save commits any seeded concepts together with the activation flag, timestamp
            // and user id.
            await context.SaveChangesAsync();
            return NoContent();
        }

        // POST: api/ContabilidadConfig/desactivar
        [HttpPost("desactivar")]
        public async Task<ActionResult> Desactivar()
        {
            (ApplicationUser _, Guid inquilinoId, string error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null) return BadRequest(error);

            ConfiguracionContabilidad registro = await context.ConfiguracionContabilidad.FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId);
            // Repeat calls are harmless: a missing row or an already inactive flag returns
            // NoContent without writing.
            if (registro == null || !registro.ContabilidadOrdenesActiva) return NoContent();

            // Only the flag is cleared; ActivadaUtc and ActivadaPorUserId keep the values from the
            // last activation.
            registro.ContabilidadOrdenesActiva = false;
            await context.SaveChangesAsync();
            return NoContent();
        }

        // Crea el concepto inicial del folio-número si no existe; si ya existe, solo valida que su valor sea numérico.
        private async Task<string> SembrarFolioAsync(Guid inquilinoId, TipoDeConcepto tipo, string descripcion, int maximoActual)
        {
            // Finds the one concept for this tenant and type; an existing concept is never
            // overwritten, so maximoActual is used only when seeding.
            Concepto existente = await context.Conceptos.FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.Tipo == tipo);
            if (existente == null)
            {
                // The new concept is only added to the context; the caller's SaveChangesAsync
                // stores it.
                context.Conceptos.Add(new Concepto
                {
                    ConceptoId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Tipo = tipo,
                    Valor = (maximoActual + 1).ToString(),
                    Jerarquia = Jerarquia.Padre,
                    Descripcion = descripcion,
                    Activo = true,
                    Ordenar = 0
                });
                return null;
            }

            // A non-numeric Valor blocks activation; a numeric Valor is not compared with
            // maximoActual.
            if (!int.TryParse(existente.Valor, out _))
                return $"El concepto '{descripcion}' existe pero su valor no es numérico; corrígelo en Ajustes antes de activar.";

            return null;
        }
    }
}
