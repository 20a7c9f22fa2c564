/*
 * Serves the bank-account endpoints for company administrators in two groups: the administracion
 * routes, which work across every company the caller may administer, and the unprefixed routes,
 * which are scoped to the caller's own company. Each request resolves the signed-in user through
 * UserManager and works out which companies they may touch. That set is the user's directly linked
 * company plus any company where they hold an active admin membership. Accounts are then read or
 * changed through the shared ApplicationDbContext. Every change queues a CuentaBancariaBitacora
 * row on the same context before SaveChangesAsync, so the change and its log entry are saved
 * together. Edits, state changes and cut-offs compare RowVersion tokens and answer 409 on a
 * mismatch, and the create and edit routes run inside a serializable transaction.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Configuraciones;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresCuentasBancarias
{
    /// <summary>
    /// Every action needs a Bearer token for a user in the admin role. The administracion routes
    /// also check rights per company through PuedeAdministrarEmpresaAsync. The unprefixed routes
    /// limit themselves to the company returned by InquilinoActualAsync.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CuentasBancariasController : ControllerBase
    {
        /// <summary>
        /// Request-scoped context shared by all actions. Tracked entities loaded here are what
        /// SaveChangesAsync later writes, together with any log rows queued by AgregarBitacora.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public CuentasBancariasController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Returns the id of the company linked directly to the signed-in user, or null when there
        /// is no user or no linked company. The user is read again with Include so that the
        /// Inquilino navigation is loaded. AsNoTracking keeps this lookup out of the change
        /// tracker.
        /// </summary>
        private async Task<Guid?> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
                return null;

            ApplicationUser? usuarioConEmpresa = await context.Users
                .AsNoTracking()
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            return usuarioConEmpresa?.Inquilino?.InquilinoId;
        }

        /// <summary>
        /// Builds one entry per administrable company, ordered by TituloEmpresa, each holding its
        /// accounts ordered by Nombre with a balance summary. Three queries run in order:
        /// companies, then accounts with bank, ledger account and currency, then one grouped
        /// aggregate over movements. The results are joined in memory, so the number of queries
        /// does not grow with the number of accounts. A caller with no administrable company gets
        /// an empty list rather than an error.
        /// </summary>
        [HttpGet("administracion")]
        public async Task<ActionResult<List<CuentaBancariaEmpresaDTO>>> GetAdministracion()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
                return Unauthorized();

            HashSet<Guid> empresasAdministrables = await ObtenerEmpresasAdministrablesAsync(user.Id);

            if (!empresasAdministrables.Any())
                return new List<CuentaBancariaEmpresaDTO>();

            // Used only to flag which company in the list is the caller's own; a null value leaves
            // every EsEmpresaActual false.
            Guid? inquilinoActualId = await InquilinoActualAsync();

            var empresas = await context.Inquilinos
                .AsNoTracking()
                .Where(x => empresasAdministrables.Contains(x.InquilinoId))
                .OrderBy(x => x.TituloEmpresa)
                .ToListAsync();

            var cuentas = await context.CuentasBancarias
                .AsNoTracking()
                .Where(x => empresasAdministrables.Contains(x.InquilinoId))
                .Include(x => x.Bancos)
                .Include(x => x.CuentasContables)
                .Include(x => x.Moneda)
                .OrderBy(x => x.Nombre)
                .ToListAsync();

            // Aggregates statement movements per account inside the database. Only movements with
            // an account id are counted, and their company must be both administrable and the same
            // as the account's company. Movements dated before the account's FechaSaldoInicial are
            // left out, since the opening balance stands for them; an account with no
            // FechaSaldoInicial counts all of its movements. Null Deposito or Retiro values add
            // zero to the sums.
            List<ResumenMovimientoCuenta> resumenes = await context.MovimientosBancarios
                .AsNoTracking()
                .Join(
                    context.CuentasBancarias
                        .AsNoTracking(),
                    movimiento => movimiento.CuentasBancariasId,
                    cuenta => (Guid?)cuenta.CuentasBancariasId,
                    (movimiento, cuenta) => new { movimiento, cuenta })
                .Where(x =>
                    x.movimiento.CuentasBancariasId.HasValue &&
                    empresasAdministrables.Contains(x.movimiento.InquilinoId) &&
                    x.movimiento.InquilinoId == x.cuenta.InquilinoId &&
                    (x.cuenta.FechaSaldoInicial == null ||
                        x.movimiento.Fecha >= x.cuenta.FechaSaldoInicial.Value))
                .GroupBy(x => x.movimiento.CuentasBancariasId!.Value, x => x.movimiento)
                .Select(grupo => new ResumenMovimientoCuenta
                {
                    CuentasBancariasId = grupo.Key,
                    Depositos = grupo.Sum(x => x.Deposito ?? 0m),
                    Retiros = grupo.Sum(x => x.Retiro ?? 0m),
                    TotalMovimientos = grupo.Count(),
                    MovimientosPendientes = grupo.Count(x =>
                        x.Estado == EstadoMovimientoBancario.Pendiente),
                    FechaUltimoMovimiento = grupo.Max(x => (DateTime?)x.Fecha),
                    UltimoSaldoEstadoCuenta = grupo
                        .Where(x => x.Saldo.HasValue)
                        .OrderByDescending(x => x.Fecha)
                        .ThenByDescending(x => x.NumeroMovimiento)
                        .Select(x => x.Saldo)
                        .FirstOrDefault()
                })
                .ToListAsync();

            // Keyed by account id for the lookup below; no duplicate key can occur because the
            // query grouped by that id. Accounts with no counted movements have no entry and are
            // mapped with a null summary.
            Dictionary<Guid, ResumenMovimientoCuenta> resumenesPorCuenta = resumenes.ToDictionary(x => x.CuentasBancariasId);

            // Accounts are filtered per company in memory from the list already loaded. A company
            // with no accounts still appears, with an empty Cuentas list.
            return empresas
                .Select(empresa => new CuentaBancariaEmpresaDTO
                {
                    InquilinoId = empresa.InquilinoId,
                    Empresa = empresa.TituloEmpresa,
                    EsEmpresaActual = inquilinoActualId.HasValue && empresa.InquilinoId == inquilinoActualId.Value,
                    Cuentas = cuentas
                        .Where(x => x.InquilinoId == empresa.InquilinoId)
                        .Select(x => MapearResumenOperativo(
                            x,
                            resumenesPorCuenta.TryGetValue(x.CuentasBancariasId, out ResumenMovimientoCuenta? resumen)
                                ? resumen
                                : null))
                        .ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Returns the choices a form needs for one company: every bank, the company's ledger
        /// accounts that are Es_requerido at Nivel 2 or 3, and only the MXN and USD currencies.
        /// Answers 403 when the caller cannot administer the requested company.
        /// </summary>
        [HttpGet("administracion/catalogos/{inquilinoId:guid}")]
        public async Task<ActionResult<CuentaBancariaCatalogosDTO>> GetCatalogosAdministracion(Guid inquilinoId)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
                return Unauthorized();

            bool tiene = await PuedeAdministrarEmpresaAsync(user.Id, inquilinoId);

            if (!tiene)
                return Forbid();

            // The three catalogue queries run one after another on the same context, since a
            // DbContext does not allow concurrent operations.
            CuentaBancariaCatalogosDTO catalogos = new CuentaBancariaCatalogosDTO
            {
                Bancos = await context.Bancos.AsNoTracking().OrderBy(x => x.Nombre).ToListAsync(),
                CuentasContables = await context.CuentasContables.AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId && x.Es_requerido && (x.Nivel == 2 || x.Nivel == 3))
                    .OrderBy(x => x.Numero)
                    .ToListAsync(),
                Monedas = await context.Moneda.AsNoTracking()
                    .Where(x => x.NombreMoneda == "MXN" || x.NombreMoneda == "USD")
                    .OrderBy(x => x.NombreMoneda)
                    .ToListAsync()
            };

            return catalogos;
        }

        /// <summary>
        /// One account's detail (/cuenta-bancaria/{id}): its summary and balance, movement counts by
        /// state, the latest 100 movements, its statement imports and its log, newest first.
        /// </summary>
        [HttpGet("administracion/{id:guid}/detalle")]
        public async Task<ActionResult<CuentaBancariaDetalleDTO>> GetDetalleAdministracion(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            var cuenta = await context.CuentasBancarias.AsNoTracking()
                .Include(x => x.Bancos).Include(x => x.CuentasContables).Include(x => x.Moneda)
                .FirstOrDefaultAsync(x => x.CuentasBancariasId == id);
            if (cuenta is null)
                return NotFound();

            if (!await PuedeAdministrarEmpresaAsync(user.Id, cuenta.InquilinoId))
                return Forbid();

            // The same movements GetAdministracion counts: the account's own, from FechaSaldoInicial on.
            var movimientos = await context.MovimientosBancarios.AsNoTracking()
                .Where(x => x.InquilinoId == cuenta.InquilinoId && x.CuentasBancariasId == id &&
                    (cuenta.FechaSaldoInicial == null || x.Fecha >= cuenta.FechaSaldoInicial.Value))
                .OrderByDescending(x => x.Fecha).ThenByDescending(x => x.NumeroMovimiento)
                .ToListAsync();

            var resumen = MapearResumenOperativo(cuenta, movimientos.Count == 0 ? null : new ResumenMovimientoCuenta
            {
                CuentasBancariasId = id,
                Depositos = movimientos.Sum(x => x.Deposito ?? 0m),
                Retiros = movimientos.Sum(x => x.Retiro ?? 0m),
                TotalMovimientos = movimientos.Count,
                MovimientosPendientes = movimientos.Count(x => x.Estado == EstadoMovimientoBancario.Pendiente),
                FechaUltimoMovimiento = movimientos[0].Fecha,
                UltimoSaldoEstadoCuenta = movimientos.FirstOrDefault(x => x.Saldo.HasValue)?.Saldo
            });

            var importaciones = await context.ImportacionesEstadoCuenta.AsNoTracking()
                .Where(x => x.CuentasBancariasId == id)
                .OrderByDescending(x => x.FechaImportacion)
                .Select(x => new ImportacionCuentaBancariaDTO
                {
                    ImportacionEstadoCuentaId = x.ImportacionEstadoCuentaId,
                    NombreArchivo = x.NombreArchivo ?? "",
                    FechaImportacion = x.FechaImportacion,
                    PeriodoInicio = x.PeriodoInicio,
                    PeriodoFin = x.PeriodoFin,
                    SaldoInicial = x.SaldoInicial,
                    SaldoFinal = x.SaldoFinal,
                    TotalMovimientos = x.Movimientos.Count,
                    Pendientes = x.Movimientos.Count(m => m.Estado == EstadoMovimientoBancario.Pendiente)
                })
                .ToListAsync();

            var bitacora = await context.CuentaBancariaBitacora.AsNoTracking()
                .Where(x => x.CuentasBancariasId == id)
                .OrderByDescending(x => x.Fecha)
                .Select(x => new CuentaBancariaBitacoraDTO
                {
                    CuentaBancariaBitacoraId = x.CuentaBancariaBitacoraId,
                    Accion = x.Accion,
                    EstadoAnterior = x.EstadoAnterior,
                    EstadoNuevo = x.EstadoNuevo,
                    Comentario = x.Comentario,
                    Fecha = x.Fecha,
                    UsuarioId = x.UsuarioId,
                    Usuario = context.Users.Where(u => u.Id == x.UsuarioId).Select(u => u.Email).FirstOrDefault()
                })
                .ToListAsync();

            return new CuentaBancariaDetalleDTO
            {
                Cuenta = resumen,
                Empresa = await context.Inquilinos.Where(x => x.InquilinoId == cuenta.InquilinoId)
                    .Select(x => x.TituloEmpresa).FirstOrDefaultAsync() ?? "",
                SaldoCalculado = resumen.SaldoCalculado,
                UltimoSaldoEstadoCuenta = resumen.UltimoSaldoEstadoCuenta,
                DiferenciaSaldoEstadoCuenta = resumen.DiferenciaSaldoEstadoCuenta,
                TotalMovimientos = movimientos.Count,
                MovimientosPendientes = resumen.MovimientosPendientes,
                MovimientosConciliados = movimientos.Count(x => x.Estado == EstadoMovimientoBancario.Conciliado),
                MovimientosClasificados = movimientos.Count(x => x.Estado == EstadoMovimientoBancario.Clasificado),
                MovimientosIgnorados = movimientos.Count(x => x.Estado == EstadoMovimientoBancario.Ignorado),
                MovimientosRecientes = movimientos.Take(100).Select(MapearMovimiento).ToList(),
                Importaciones = importaciones,
                Bitacora = bitacora
            };
        }

        /// <summary>
        /// Creates an account for dto.InquilinoId and returns its new id. Checks run before any
        /// transaction starts: normalisation and field validation, then the caller's right over the
        /// target company, then that the bank, currency and ledger account exist.
        /// </summary>
        [HttpPost("administracion")]
        public async Task<ActionResult<Guid>> PostAdministracion(GuardarCuentaBancariaDTO dto)
        {
            // Normalizar runs before Validar, so validation, the duplicate check and the stored
            // values all see the normalised dto.
            ValidadorCuentaBancaria.Normalizar(dto);

            string? error = ValidadorCuentaBancaria.Validar(dto);
            if (error is not null)
                return BadRequest(error);

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            bool tieneAcceso = await PuedeAdministrarEmpresaAsync(user.Id, dto.InquilinoId);
            if (!tieneAcceso)
                return Forbid();

            string? errorCatalogo = await ValidarCatalogosAsync(dto);
            if (errorCatalogo is not null)
                return BadRequest(errorCatalogo);

            // The duplicate check, the clearing of other defaults and the insert share one
            // transaction under Serializable isolation, so concurrent creations for the same
            // company cannot interleave between check and write. The lambda returns an
            // ActionResult, which lets an early conflict leave without committing.
            return await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(
                context,
                IsolationLevel.Serializable,
                async tx =>
                {
                    // A new account conflicts with any account of the same company, in any state,
                    // that has the same number or, when a CLABE is given, the same CLABE.
                    var existe = await ExisteDuplicadaAsync(dto);
                    if (existe)
                        return Conflict("Ya existe una cuenta con el mismo número o CLABE en esta empresa.");

                    // Only one account per company and currency may be the default. The current
                    // defaults are cleared and saved first, inside the same transaction, so both
                    // changes commit together or not at all.
                    if (dto.EsPredeterminada)
                    {
                        await DesmarcarPredeterminadasAsync(dto.InquilinoId, dto.MonedaId);
                        await context.SaveChangesAsync();
                    }

                    // Estado is always set to Activa here and never taken from the dto; Aplicar
                    // copies the remaining fields.
                    var cuenta = new CuentasBancarias
                    {
                        CuentasBancariasId = Guid.NewGuid(),
                        InquilinoId = dto.InquilinoId,
                        Estado = EstadoCuentaBancaria.Activa
                    };

                    Aplicar(dto, cuenta);
                    context.CuentasBancarias.Add(cuenta);

                    // The Alta entry is queued before the save, so the account and its log row are
                    // written by the same SaveChangesAsync. A fixed text is used when no comment
                    // is supplied.
                    AgregarBitacora(
                        cuenta,
                        user.Id,
                        AccionCuentaBancaria.Creada,
                        null,
                        cuenta.Estado.ToString(),
                        dto.Comentario ?? "Cuenta bancaria registrada.");

                    await context.SaveChangesAsync();
                    // The commit is the last step; any earlier return, such as the conflict above,
                    // skips it.
                    await tx.CommitAsync();

                    return cuenta.CuentasBancariasId;
                },
                true);
        }

        /// <summary>
        /// Replaces the editable fields of account id. The body's CuentasBancariasId may be
        /// omitted, but if present it must equal the route id. The account is reloaded and every
        /// check runs inside the serializable transaction, so the version, duplicate and default
        /// checks see the same state that is saved.
        /// </summary>
        [HttpPut("administracion/{id:guid}")]
        public async Task<ActionResult> PutAdministracion(Guid id, GuardarCuentaBancariaDTO dto)
        {
            // dto is tested for null before Normalizar touches it.
            if (dto is null || (dto.CuentasBancariasId.HasValue && dto.CuentasBancariasId.Value != id))
                return BadRequest("La cuenta indicada no coincide con la solicitud.");

            ValidadorCuentaBancaria.Normalizar(dto);

            string? error = ValidadorCuentaBancaria.Validar(dto);
            if (error is not null)
                return BadRequest(error);

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            return await TransaccionResiliente.EjecutarAsync<ActionResult>(
                context,
                IsolationLevel.Serializable,
                async tx =>
                {
                    var cuenta = await context.CuentasBancarias
                        .FirstOrDefaultAsync(x => x.CuentasBancariasId == id);

                    if (cuenta is null)
                        return NotFound();

                    // An account always stays with its company. The dto's company must match the
                    // stored one, and access is then checked against the stored company.
                    if (cuenta.InquilinoId != dto.InquilinoId)
                        return BadRequest("No se puede mover una cuenta bancaria a otra empresa.");

                    bool tieneAcceso = await PuedeAdministrarEmpresaAsync(user.Id, cuenta.InquilinoId);
                    if (!tieneAcceso)
                        return Forbid();

                    // A closed account can only be changed again after CambiarEstado moves it out
                    // of Cerrada.
                    if (cuenta.Estado == EstadoCuentaBancaria.Cerrada)
                        return Conflict("Una cuenta cerrada no se puede editar. Reactívala primero.");

                    // The client must send back the RowVersion it read. A missing or different
                    // token answers 409 before anything changes.
                    if (!CoincideVersion(dto.RowVersion, cuenta.RowVersion))
                        return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");

                    string? errorCatalogo = await ValidarCatalogosAsync(dto);
                    if (errorCatalogo is not null)
                        return BadRequest(errorCatalogo);

                    // Passing id excludes the account itself, so keeping its own number or CLABE
                    // does not count as a duplicate.
                    var existe = await ExisteDuplicadaAsync(dto, id);
                    if (existe)
                        return Conflict("Ya existe una cuenta con el mismo número o CLABE en esta empresa.");

                    // Captured before Aplicar overwrites them, so the code below can tell whether
                    // the default setting changed.
                    bool eraPredeterminada = cuenta.EsPredeterminada;
                    Guid monedaAnterior = cuenta.MonedaId;

                    if (dto.EsPredeterminada)
                    {
                        // The edited account is excluded so it is not cleared and then set again.
                        // The other defaults are saved in this transaction ahead of the edit.
                        await DesmarcarPredeterminadasAsync(
                            dto.InquilinoId,
                            dto.MonedaId,
                            cuenta.CuentasBancariasId);
                        await context.SaveChangesAsync();
                    }

                    Aplicar(dto, cuenta);

                    // Aplicar leaves Estado unchanged, so the Edicion entry records the same state
                    // before and after.
                    AgregarBitacora(
                        cuenta,
                        user.Id,
                        AccionCuentaBancaria.Actualizada,
                        cuenta.Estado.ToString(),
                        cuenta.Estado.ToString(),
                        dto.Comentario ?? "Datos de la cuenta bancaria actualizados.");

                    // A second entry is logged when the default flag flips, or when the account
                    // stays default but changes currency. For example, a default MXN account
                    // switched to USD that stays default logs Predeterminada to Predeterminada,
                    // because it is now the default for a different currency.
                    if (eraPredeterminada != dto.EsPredeterminada ||
                        (dto.EsPredeterminada && monedaAnterior != dto.MonedaId))
                    {
                        AgregarBitacora(
                            cuenta,
                            user.Id,
                            AccionCuentaBancaria.PredeterminadaCambiada,
                            eraPredeterminada ? "Predeterminada" : "Normal",
                            dto.EsPredeterminada ? "Predeterminada" : "Normal",
                            dto.Comentario ?? "Configuración de cuenta predeterminada actualizada.");
                    }

                    // A DbUpdateConcurrencyException raised while saving is rolled back and
                    // answered with the same 409 message as the version check above.
                    try
                    {
                        await context.SaveChangesAsync();
                        await tx.CommitAsync();
                    }
                    catch (DbUpdateConcurrencyException)
                    {
                        await tx.RollbackAsync();
                        return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");
                    }

                    return NoContent();
                },
                true);
        }

        /// <summary>
        /// Does not remove the row; it closes the account through CerrarCuentaHeredadaAsync, which
        /// also logs the change. Access is checked against the account's own company. An account
        /// that is already closed still gets 204 and nothing is written.
        /// </summary>
        [HttpDelete("administracion/{id:guid}")]
        public async Task<ActionResult> DeleteAdministracion(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            var cuenta = await context.CuentasBancarias.FirstOrDefaultAsync(x => x.CuentasBancariasId == id);
            if (cuenta is null)
                return NotFound();

            bool tieneAcceso = await PuedeAdministrarEmpresaAsync(user.Id, cuenta.InquilinoId);
            if (!tieneAcceso)
                return Forbid();

            await CerrarCuentaHeredadaAsync(cuenta, user.Id, "Cierre solicitado desde el flujo de administración anterior.");
            return NoContent();
        }

        /// <summary>
        /// Moves an account to any defined EstadoCuentaBancaria, including taking a closed account
        /// back out of Cerrada. A reason of at most 500 characters after trimming is required.
        /// </summary>
        [HttpPost("administracion/{id:guid}/estado")]
        public async Task<ActionResult> CambiarEstado(
            Guid id,
            CambiarEstadoCuentaBancariaDTO dto)
        {
            // Enum.IsDefined rejects numeric values that name no member of the enum, which model
            // binding would otherwise accept.
            if (dto is null || !Enum.IsDefined(typeof(EstadoCuentaBancaria), dto.Estado))
                return BadRequest("El estado indicado no es válido.");

            if (string.IsNullOrWhiteSpace(dto.Comentario))
                return BadRequest("Debe indicar el motivo del cambio de estado.");

            if (dto.Comentario.Trim().Length > 500)
                return BadRequest("El comentario no puede exceder 500 caracteres.");

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            var cuenta = await context.CuentasBancarias
                .FirstOrDefaultAsync(x => x.CuentasBancariasId == id);

            if (cuenta is null)
                return NotFound();

            bool tieneAcceso = await PuedeAdministrarEmpresaAsync(user.Id, cuenta.InquilinoId);
            if (!tieneAcceso)
                return Forbid();

            // The version is compared before the no-change test, so a stale token is refused even
            // when the requested state equals the current one.
            if (!CoincideVersion(dto.RowVersion, cuenta.RowVersion))
                return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");

            // Asking for the current state writes nothing, not even a log entry.
            if (cuenta.Estado == dto.Estado)
                return NoContent();

            EstadoCuentaBancaria estadoAnterior = cuenta.Estado;
            cuenta.Estado = dto.Estado;

            // Closing clears the default flag so a closed account never stays the default for its
            // currency, and it stamps local time and the trimmed reason. Any other state wipes the
            // closing data, which is how a reactivation undoes a close.
            if (dto.Estado == EstadoCuentaBancaria.Cerrada)
            {
                cuenta.EsPredeterminada = false;
                cuenta.FechaCierre = DateTime.Now;
                cuenta.MotivoCierre = dto.Comentario.Trim();
            }
            else
            {
                cuenta.FechaCierre = null;
                cuenta.MotivoCierre = null;
            }

            AgregarBitacora(
                cuenta,
                user.Id,
                AccionCuentaBancaria.EstadoCambiado,
                estadoAnterior.ToString(),
                cuenta.Estado.ToString(),
                dto.Comentario.Trim());

            // No explicit transaction is used here; the account change and its log row are still
            // written by one SaveChangesAsync call.
            try
            {
                await context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");
            }

            return NoContent();
        }

        /// <summary>
        /// Records a reconciliation cut-off date and balance on an account that is not closed. The
        /// cut-off is refused while any movement of the account dated on or before that day is
        /// still Pendiente.
        /// </summary>
        [HttpPost("administracion/{id:guid}/corte")]
        public async Task<ActionResult> RegistrarCorte(
            Guid id,
            RegistrarCorteCuentaBancariaDTO dto)
        {
            // default catches a missing or unparsed date. The future check compares calendar days,
            // so any time later today is accepted.
            if (dto is null || dto.Fecha == default)
                return BadRequest("Debe indicar la fecha del corte.");

            if (dto.Fecha.Date > DateTime.Today)
                return BadRequest("La fecha del corte no puede estar en el futuro.");

            if (string.IsNullOrWhiteSpace(dto.Comentario))
                return BadRequest("Debe agregar un comentario para registrar el corte.");

            if (dto.Comentario.Trim().Length > 500)
                return BadRequest("El comentario no puede exceder 500 caracteres.");

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return Unauthorized();

            var cuenta = await context.CuentasBancarias
                .FirstOrDefaultAsync(x => x.CuentasBancariasId == id);

            if (cuenta is null)
                return NotFound();

            bool tieneAcceso = await PuedeAdministrarEmpresaAsync(user.Id, cuenta.InquilinoId);
            if (!tieneAcceso)
                return Forbid();

            if (cuenta.Estado == EstadoCuentaBancaria.Cerrada)
                return Conflict("No se puede registrar un corte nuevo para una cuenta cerrada.");

            if (!CoincideVersion(dto.RowVersion, cuenta.RowVersion))
                return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");

            // This exclusive upper bound covers the whole cut-off day whatever time was sent. For
            // example, a cut-off given as day D at 14:30 becomes D+1 at 00:00, so every movement
            // timestamped during D is included.
            DateTime fechaCorteSiguiente = dto.Fecha.Date.AddDays(1);

            bool hayPendientes = await context.MovimientosBancarios
                .AsNoTracking()
                .AnyAsync(x =>
                    x.InquilinoId == cuenta.InquilinoId &&
                    x.CuentasBancariasId == cuenta.CuentasBancariasId &&
                    x.Fecha < fechaCorteSiguiente &&
                    x.Estado == EstadoMovimientoBancario.Pendiente);

            if (hayPendientes)
            {
                return Conflict("Existen movimientos pendientes hasta la fecha seleccionada. Concilia o clasifica esos movimientos antes de cerrar el corte.");
            }

            // The previous cut-off is logged in the same form as the new value: year-month-day, a
            // bar, then the balance with two decimals in the server's culture. It is null when no
            // cut-off has been recorded yet.
            string? valorAnterior = cuenta.FechaUltimaConciliacion.HasValue
                ? $"{cuenta.FechaUltimaConciliacion:yyyy-MM-dd} | {cuenta.SaldoUltimaConciliacion:N2}"
                : null;

            // Only the date part is stored. The balance is stored as given and is not compared
            // with the movement totals.
            cuenta.FechaUltimaConciliacion = dto.Fecha.Date;
            cuenta.SaldoUltimaConciliacion = dto.Saldo;

            AgregarBitacora(
                cuenta,
                user.Id,
                AccionCuentaBancaria.CorteConciliacionRegistrado,
                valorAnterior,
                $"{dto.Fecha:yyyy-MM-dd} | {dto.Saldo:N2}",
                dto.Comentario.Trim());

            try
            {
                await context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                return Conflict("La cuenta fue modificada por otro usuario. Recarga la información e intenta nuevamente.");
            }

            return NoContent();
        }

        /// <summary>
        /// Lists only the Activa accounts of the caller's own company, with their bank and
        /// currency (the payment forms send both from the chosen account). A user with no company
        /// gets an empty list rather than an error.
        /// </summary>
        [Route("ListaCuentasBancarias")]
        [HttpGet]
        public async Task<ActionResult<List<CuentasBancarias>>> Get()
        {
            Guid? inquilinoId = await InquilinoActualAsync();

            if (inquilinoId == null)
                return new List<CuentasBancarias>();

            return await context.CuentasBancarias
                .AsNoTracking()
                .Include(x => x.Bancos)
                .Include(x => x.Moneda)
                .Where(x =>
                    x.InquilinoId == inquilinoId &&
                    x.Estado == EstadoCuentaBancaria.Activa)
                .ToListAsync();
        }

        /// <summary>
        /// Creates an account for the caller's own company from a full entity body. Bank, ledger
        /// account and currency arrive as nested objects. Their ids are copied into the foreign
        /// keys and the objects are then set to null, so Add tracks only the account row and not
        /// the posted related objects.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(CuentasBancarias cuenta)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            Guid? inquilinoId = await InquilinoActualAsync();

            if (user == null || inquilinoId == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa.");

            if (cuenta?.Bancos == null ||
                cuenta.CuentasContables == null ||
                cuenta.Moneda == null)
            {
                return BadRequest("Debe seleccionar banco, cuenta contable y moneda.");
            }

            // A client-supplied id is kept when it is not empty.
            cuenta.CuentasBancariasId = cuenta.CuentasBancariasId == Guid.Empty
                ? Guid.NewGuid()
                : cuenta.CuentasBancariasId;

            // The company always comes from the caller and overrides whatever the body held.
            cuenta.InquilinoId = inquilinoId.Value;

            cuenta.BancosId = cuenta.Bancos.BancosId;
            cuenta.Bancos = null;

            cuenta.CuentasContablesId = cuenta.CuentasContables.CuentasContablesId;
            cuenta.CuentasContables = null;

            cuenta.MonedaId = cuenta.Moneda.MonedaId;
            cuenta.Moneda = null;

            // The ledger account must belong to the caller's company; its id comes from the nested
            // object copied above.
            bool cuentaContableDeEmpresa = await context.CuentasContables.AnyAsync(x =>
                x.CuentasContablesId == cuenta.CuentasContablesId &&
                x.InquilinoId == inquilinoId);

            if (!cuentaContableDeEmpresa)
                return BadRequest("La cuenta contable no pertenece a la empresa.");

            // State and purpose are forced, whatever the body contained.
            cuenta.Estado = EstadoCuentaBancaria.Activa;
            cuenta.Proposito = PropositoCuentaBancaria.OperacionGeneral;

            context.CuentasBancarias.Add(cuenta);

            AgregarBitacora(
                cuenta,
                user.Id,
                AccionCuentaBancaria.Creada,
                null,
                cuenta.Estado.ToString(),
                "Cuenta registrada desde el formulario heredado.");

            await context.SaveChangesAsync();

            return cuenta.CuentasBancariasId;
        }

        /// <summary>
        /// Returns one page of the caller's company accounts, with their bank, ledger account and
        /// currency.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<List<CuentasBancarias>>> Get(
            [FromQuery] PaginacionDTO paginacion)
        {
            Guid? inquilinoId = await InquilinoActualAsync();

            if (inquilinoId == null)
                return new List<CuentasBancarias>();

            var queryable = context.CuentasBancarias
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .Include(x => x.Bancos)
                .Include(x => x.CuentasContables)
                .Include(x => x.Moneda)
                .AsQueryable();

            // The helper receives the unpaged query, so it works on the whole filtered set before
            // Paginar narrows it to the requested page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(
                queryable,
                paginacion.CantidadRegistros);

            return await queryable
                .Paginar(paginacion)
                .ToListAsync();
        }

        /// <summary>
        /// Closes, rather than deletes, an account of the caller's own company. An account
        /// belonging to another company answers 404, not 403.
        /// </summary>
        [HttpDelete("{id:guid}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            Guid? inquilinoId = await InquilinoActualAsync();

            if (user == null || inquilinoId == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa.");

            CuentasBancarias? cuenta = await context.CuentasBancarias
                .FirstOrDefaultAsync(x =>
                    x.CuentasBancariasId == id &&
                    x.InquilinoId == inquilinoId);

            if (cuenta == null)
                return NotFound();

            await CerrarCuentaHeredadaAsync(
                cuenta,
                user.Id,
                "Cierre solicitado desde el flujo heredado.");

            return NoContent();
        }

        /// <summary>
        /// Returns one account with its related rows only if it belongs to the caller's company. In
        /// any other case, including a user with no company, it answers 404.
        /// </summary>
        [HttpGet("{id:guid}")]
        public async Task<ActionResult<CuentasBancarias>> GetDetails(Guid id)
        {
            Guid? inquilinoId = await InquilinoActualAsync();

            if (inquilinoId == null)
                return NotFound();

            CuentasBancarias? cuenta = await context.CuentasBancarias
                .AsNoTracking()
                .Include(x => x.Bancos)
                .Include(x => x.CuentasContables)
                .Include(x => x.Moneda)
                .FirstOrDefaultAsync(x =>
                    x.CuentasBancariasId == id &&
                    x.InquilinoId == inquilinoId);

            return cuenta is null ? NotFound() : cuenta;
        }

        /// <summary>
        /// Updates an account of the caller's company, identified by the id inside the body. Only
        /// the name, numbers, cheque settings, reconciliation flag, type and the three foreign keys
        /// are copied. State, default flag, purpose, opening balance and RowVersion keep their
        /// stored values.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Put(CuentasBancarias dto)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            Guid? inquilinoId = await InquilinoActualAsync();

            if (user == null || inquilinoId == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa.");

            CuentasBancarias? cuenta = await context.CuentasBancarias
                .FirstOrDefaultAsync(x =>
                    x.CuentasBancariasId == dto.CuentasBancariasId &&
                    x.InquilinoId == inquilinoId);

            if (cuenta == null)
                return NotFound();

            if (cuenta.Estado == EstadoCuentaBancaria.Cerrada)
            {
                return Conflict("Una cuenta cerrada no se puede editar.");
            }

            // The chosen ledger account must belong to the caller's company.
            bool cuentaContableDeEmpresa = await context.CuentasContables.AnyAsync(x =>
                x.CuentasContablesId == dto.CuentasContablesId &&
                x.InquilinoId == inquilinoId);

            if (!cuentaContableDeEmpresa)
                return BadRequest("La cuenta contable no pertenece a la empresa.");

            // Name, number and CLABE are trimmed; a null value stays null.
            cuenta.Nombre = dto.Nombre?.Trim();
            cuenta.Num_Cuenta = dto.Num_Cuenta?.Trim();
            cuenta.Clabe = dto.Clabe?.Trim();

            cuenta.Cheque_Automatico = dto.Cheque_Automatico;
            cuenta.Siguiente_Cheque_Automatico = dto.Siguiente_Cheque_Automatico;
            cuenta.Num_Cheque = dto.Num_Cheque;

            cuenta.Conciliar_con_Banco = dto.Conciliar_con_Banco;
            cuenta.TipodeCuentaBancaria = dto.TipodeCuentaBancaria;

            cuenta.BancosId = dto.BancosId;
            cuenta.CuentasContablesId = dto.CuentasContablesId;
            cuenta.MonedaId = dto.MonedaId;

            AgregarBitacora(
                cuenta,
                user.Id,
                AccionCuentaBancaria.Actualizada,
                cuenta.Estado.ToString(),
                cuenta.Estado.ToString(),
                "Cuenta actualizada desde el formulario heredado.");

            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Collects the companies a user may administer. The company linked directly to the user is
        /// always added, whatever its role. Every company from an active UsuarioEmpresa membership
        /// whose role resolves to admin is added too. The HashSet collapses duplicates, so a user
        /// who is both linked to a company and a member of it gets that company once.
        /// </summary>
        private async Task<HashSet<Guid>> ObtenerEmpresasAdministrablesAsync(string userId)
        {
            HashSet<Guid> resultado = [];

            ApplicationUser? usuario = await context.Users
                .AsNoTracking()
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == userId);

            if (usuario?.Inquilino is not null)
            {
                resultado.Add(usuario.Inquilino.InquilinoId);
            }

            // Inactive memberships are ignored. With none, the result is just the user's own
            // company, or an empty set.
            List<UsuarioEmpresa> membresias = await context.UsuarioEmpresas
                .AsNoTracking()
                .Where(x => x.UserId == userId && x.Activo)
                .ToListAsync();

            if (!membresias.Any())
                return resultado;

            // A membership's RoleId may hold either a role id or a role name, so roles are fetched
            // by matching either column in one query.
            List<string> identificadoresRol = membresias
                .Select(x => x.RoleId)
                .Distinct()
                .ToList();

            List<Microsoft.AspNetCore.Identity.IdentityRole> roles = await context.Roles
                .AsNoTracking()
                .Where(x =>
                    identificadoresRol.Contains(x.Id) ||
                    identificadoresRol.Contains(x.Name))
                .ToListAsync();

            foreach (UsuarioEmpresa membresia in membresias)
            {
                // When no role row matches, the raw RoleId is used as the name. For example, a
                // RoleId of "Admin" with no matching role still passes, because the comparison
                // ignores case.
                string nombreRol = roles
                    .FirstOrDefault(x => x.Id == membresia.RoleId || x.Name == membresia.RoleId)?
                    .Name ?? membresia.RoleId;

                if (string.Equals(
                    nombreRol,
                    "admin",
                    StringComparison.OrdinalIgnoreCase))
                {
                    resultado.Add(membresia.InquilinoId);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Recomputes the full set from the database on every call, which takes up to three
        /// queries.
        /// </summary>
        private async Task<bool> PuedeAdministrarEmpresaAsync(
            string userId,
            Guid inquilinoId)
        {
            HashSet<Guid> empresasAdministrables = await ObtenerEmpresasAdministrablesAsync(userId);
            return empresasAdministrables.Contains(inquilinoId);
        }

        /// <summary>
        /// Returns the message for the first failing check, or null when all pass. Bank and
        /// currency only need to exist. The ledger account must also belong to dto.InquilinoId, be
        /// Es_requerido and sit at Nivel 2 or 3, the same filter GetCatalogosAdministracion uses
        /// for its list.
        /// </summary>
        private async Task<string?> ValidarCatalogosAsync(GuardarCuentaBancariaDTO dto)
        {
            bool existeBanco = await context.Bancos.AnyAsync(x => x.BancosId == dto.BancosId);
            if (!existeBanco)
                return "El banco seleccionado no existe.";

            bool existeMoneda = await context.Moneda.AnyAsync(x => x.MonedaId == dto.MonedaId);
            if (!existeMoneda)
                return "La moneda seleccionada no existe.";

            bool existeCuentaContable = await context.CuentasContables.AnyAsync(x =>
                x.CuentasContablesId == dto.CuentasContablesId &&
                x.InquilinoId == dto.InquilinoId &&
                x.Es_requerido &&
                (x.Nivel == 2 || x.Nivel == 3));

            if (!existeCuentaContable)
                return "La cuenta contable no pertenece a la empresa o no está activa.";

            return null;
        }

        /// <summary>
        /// True when another account of the same company has the same number, or the same CLABE
        /// when dto.Clabe is not null. A null CLABE in the dto is never compared, so accounts
        /// without a CLABE are matched on number alone. excluirId leaves the edited account out of
        /// the comparison.
        /// </summary>
        private async Task<bool> ExisteDuplicadaAsync(
            GuardarCuentaBancariaDTO dto,
            Guid? excluirId = null)
        {
            return await context.CuentasBancarias.AnyAsync(x =>
                x.InquilinoId == dto.InquilinoId &&
                (!excluirId.HasValue || x.CuentasBancariasId != excluirId.Value) &&
                (x.Num_Cuenta == dto.NumeroCuenta ||
                 (dto.Clabe != null && x.Clabe == dto.Clabe)));
        }

        /// <summary>
        /// Clears EsPredeterminada on the company's default accounts for one currency, except
        /// excluirId. It only changes tracked entities, so the caller must call SaveChangesAsync to
        /// persist the change.
        /// </summary>
        private async Task DesmarcarPredeterminadasAsync(
            Guid inquilinoId,
            Guid monedaId,
            Guid? excluirId = null)
        {
            var predeterminadas = await context.CuentasBancarias
                .Where(x =>
                    x.InquilinoId == inquilinoId &&
                    x.MonedaId == monedaId &&
                    x.EsPredeterminada &&
                    (!excluirId.HasValue || x.CuentasBancariasId != excluirId.Value))
                .ToListAsync();

            foreach (CuentasBancarias item in predeterminadas)
            {
                item.EsPredeterminada = false;
            }
        }

        /// <summary>
        /// Closes the account: it clears the default flag, stamps local time and the reason, logs a
        /// CambioEstado entry and saves at once. An account that is already closed returns without
        /// saving or logging, so repeated calls change nothing.
        /// </summary>
        private async Task CerrarCuentaHeredadaAsync(
            CuentasBancarias cuenta,
            string userId,
            string comentario)
        {
            if (cuenta.Estado == EstadoCuentaBancaria.Cerrada)
                return;

            EstadoCuentaBancaria estadoAnterior = cuenta.Estado;
            cuenta.Estado = EstadoCuentaBancaria.Cerrada;
            cuenta.EsPredeterminada = false;
            cuenta.FechaCierre = DateTime.Now;
            cuenta.MotivoCierre = comentario;

            AgregarBitacora(
                cuenta,
                userId,
                AccionCuentaBancaria.EstadoCambiado,
                estadoAnterior.ToString(),
                cuenta.Estado.ToString(),
                comentario);

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Queues a log row on the context without saving; the caller's next SaveChangesAsync
        /// writes it together with the change it describes. The row copies the account's company
        /// and id, so those must be set before the call. Fecha is local server time.
        /// </summary>
        private void AgregarBitacora(
            CuentasBancarias cuenta,
            string userId,
            AccionCuentaBancaria accion,
            string? estadoAnterior,
            string estadoNuevo,
            string comentario)
        {
            context.CuentaBancariaBitacora.Add(new CuentaBancariaBitacora
            {
                CuentaBancariaBitacoraId = Guid.NewGuid(),
                InquilinoId = cuenta.InquilinoId,
                CuentasBancariasId = cuenta.CuentasBancariasId,
                Accion = accion,
                EstadoAnterior = estadoAnterior,
                EstadoNuevo = estadoNuevo,
                Comentario = comentario,
                Fecha = DateTime.Now,
                UsuarioId = userId
            });
        }

        /// <summary>
        /// True only when both tokens are present and byte-for-byte equal. A missing token on
        /// either side counts as a mismatch, so a client that omits RowVersion always gets 409 on
        /// the routes that call this.
        /// </summary>
        private static bool CoincideVersion(byte[]? recibida, byte[]? actual)
        {
            return recibida != null &&
                   actual != null &&
                   recibida.AsSpan().SequenceEqual(actual);
        }

        /// <summary>
        /// Copies the editable dto fields onto the entity. It leaves the id, company, state,
        /// cut-off and closing fields alone. Only the date part of FechaSaldoInicial is kept, and
        /// GetAdministracion uses that date as the lower bound for counted movements.
        /// </summary>
        private static void Aplicar(
            GuardarCuentaBancariaDTO dto,
            CuentasBancarias cuenta)
        {
            cuenta.Nombre = dto.Nombre;
            cuenta.Num_Cuenta = dto.NumeroCuenta;
            cuenta.Clabe = dto.Clabe;
            cuenta.TipodeCuentaBancaria = dto.TipoCuenta;
            cuenta.Cheque_Automatico = dto.ChequeAutomatico;
            cuenta.Siguiente_Cheque_Automatico = dto.SiguienteChequeAutomatico;
            cuenta.Num_Cheque = dto.NumeroCheque;
            cuenta.Conciliar_con_Banco = dto.ConciliarConBanco;
            cuenta.BancosId = dto.BancosId;
            cuenta.CuentasContablesId = dto.CuentasContablesId;
            cuenta.MonedaId = dto.MonedaId;
            cuenta.Proposito = dto.Proposito;
            cuenta.EsPredeterminada = dto.EsPredeterminada;
            cuenta.SaldoInicial = dto.SaldoInicial;
            cuenta.FechaSaldoInicial = dto.FechaSaldoInicial?.Date;
        }

        /// <summary>
        /// Flattens the entity into the summary DTO. Missing navigation properties give null bank,
        /// ledger-account and currency names rather than an exception. RowVersion is passed through
        /// so the client can send it back on edit, state change or cut-off.
        /// </summary>
        private static CuentaBancariaResumenDTO MapearResumen(CuentasBancarias cuenta)
        {
            return new CuentaBancariaResumenDTO
            {
                CuentasBancariasId = cuenta.CuentasBancariasId,
                InquilinoId = cuenta.InquilinoId,
                Nombre = cuenta.Nombre,
                NumeroCuenta = cuenta.Num_Cuenta,
                Clabe = cuenta.Clabe,
                TipoCuenta = cuenta.TipodeCuentaBancaria,
                ChequeAutomatico = cuenta.Cheque_Automatico,
                SiguienteChequeAutomatico = cuenta.Siguiente_Cheque_Automatico,
                NumeroCheque = cuenta.Num_Cheque,
                ConciliarConBanco = cuenta.Conciliar_con_Banco,
                BancosId = cuenta.BancosId,
                Banco = cuenta.Bancos?.Nombre,
                CuentasContablesId = cuenta.CuentasContablesId,
                CuentaContable = cuenta.CuentasContables?.Nombre,
                NumeroCuentaContable = cuenta.CuentasContables?.Numero,
                MonedaId = cuenta.MonedaId,
                Moneda = cuenta.Moneda?.NombreMoneda,
                Estado = cuenta.Estado,
                Proposito = cuenta.Proposito,
                EsPredeterminada = cuenta.EsPredeterminada,
                SaldoInicial = cuenta.SaldoInicial,
                FechaSaldoInicial = cuenta.FechaSaldoInicial,
                FechaUltimaConciliacion = cuenta.FechaUltimaConciliacion,
                SaldoUltimaConciliacion = cuenta.SaldoUltimaConciliacion,
                FechaCierre = cuenta.FechaCierre,
                MotivoCierre = cuenta.MotivoCierre,
                RowVersion = cuenta.RowVersion
            };
        }

        /// <summary>
        /// Adds the movement figures to MapearResumen's output. A null summary, meaning no counted
        /// movements, gives zero deposits and withdrawals, zero counts and no last date, so the
        /// calculated balance then rests on SaldoInicial alone. The difference between that balance
        /// and the statement's last balance comes from CalculadoraSaldoCuentaBancaria.
        /// </summary>
        private static CuentaBancariaResumenDTO MapearResumenOperativo(
            CuentasBancarias cuenta,
            ResumenMovimientoCuenta? movimientos)
        {
            CuentaBancariaResumenDTO resumen = MapearResumen(cuenta);

            resumen.SaldoCalculado =
                CalculadoraSaldoCuentaBancaria.Calcular(
                    cuenta.SaldoInicial,
                    movimientos?.Depositos ?? 0m,
                    movimientos?.Retiros ?? 0m);

            resumen.UltimoSaldoEstadoCuenta =
                movimientos?.UltimoSaldoEstadoCuenta;

            resumen.DiferenciaSaldoEstadoCuenta =
                CalculadoraSaldoCuentaBancaria.Diferencia(
                    resumen.SaldoCalculado,
                    resumen.UltimoSaldoEstadoCuenta);

            resumen.TotalMovimientos = movimientos?.TotalMovimientos ?? 0;
            resumen.MovimientosPendientes = movimientos?.MovimientosPendientes ?? 0;
            resumen.FechaUltimoMovimiento = movimientos?.FechaUltimoMovimiento;

            return resumen;
        }

        /// <summary>
        /// Copies a statement movement field by field into its DTO, including its import id and its
        /// PagoId, CuentaContableId and PolizaContableId links.
        /// </summary>
        private static MovimientoBancarioDTO MapearMovimiento(
            Brimezo.Shared.Models.Conciliacion.MovimientoBancario movimiento)
        {
            return new MovimientoBancarioDTO
            {
                MovimientoBancarioId = movimiento.MovimientoBancarioId,
                ImportacionEstadoCuentaId = movimiento.ImportacionEstadoCuentaId,
                NumeroMovimiento = movimiento.NumeroMovimiento,
                Fecha = movimiento.Fecha,
                CodigoTransaccion = movimiento.CodigoTransaccion,
                Concepto = movimiento.Concepto,
                Retiro = movimiento.Retiro,
                Deposito = movimiento.Deposito,
                Saldo = movimiento.Saldo,
                EsCheque = movimiento.EsCheque,
                RfcDetectado = movimiento.RfcDetectado,
                NombreDetectado = movimiento.NombreDetectado,
                CveRastreo = movimiento.CveRastreo,
                Referencia = movimiento.Referencia,
                FoliosDetectados = movimiento.FoliosDetectados,
                CuentaContraparte = movimiento.CuentaContraparte,
                BancoContraparte = movimiento.BancoContraparte,
                Estado = movimiento.Estado,
                MotivoIgnorado = movimiento.MotivoIgnorado,
                PagoId = movimiento.PagoId,
                CuentaContableId = movimiento.CuentaContableId,
                PolizaContableId = movimiento.PolizaContableId
            };
        }

        /// <summary>
        /// Projection target of the grouped movement query in GetAdministracion, with one instance
        /// per account that has counted movements.
        /// </summary>
        private sealed class ResumenMovimientoCuenta
        {
            public Guid CuentasBancariasId { get; set; }
            /// <summary>
            /// Sum of Deposito over the counted movements, with null taken as zero; Retiros is
            /// built the same way from Retiro.
            /// </summary>
            public decimal Depositos { get; set; }
            public decimal Retiros { get; set; }
            public int TotalMovimientos { get; set; }
            /// <summary>
            /// Number of counted movements still in state Pendiente.
            /// </summary>
            public int MovimientosPendientes { get; set; }
            public DateTime? FechaUltimoMovimiento { get; set; }
            /// <summary>
            /// Saldo of the latest movement that carries one, ordered by Fecha and then by
            /// NumeroMovimiento to break ties on the same date. It is null when none of the counted
            /// movements has a Saldo.
            /// </summary>
            public decimal? UltimoSaldoEstadoCuenta { get; set; }
        }
    }
}
