/*
 * Serves the bank-reconciliation endpoints for the company tied to the signed-in user. Every
 * action first calls ObtenerUsuarioEInquilinoAsync and returns 400 with its message if it fails;
 * the tenant id it returns then filters every query. Importar decodes the file, checks its size
 * and optional account, and hands the bytes to EstadoCuentaParser. It then removes rows repeated
 * inside the file, compares the hashes with those already stored, and either returns a preview or
 * saves one import header holding only the new movements. The list endpoints are read-only
 * tenant-filtered projections, and GetSugerencias passes the tenant and import to the injected
 * matcher.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Conciliacion;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.Conciliacion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Server.Controllers.Conciliacion
{
    /// <summary>
    /// Controlador para la conciliación bancaria de la empresa en sesión:
    /// importación de estados de cuenta, bandeja de movimientos y sugerencias
    /// del motor de conciliación.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public partial class ConciliacionBancariaController : ControllerBase
    {
        /// <summary>
        /// Limit of 5 * 1024 * 1024 = 5,242,880 bytes, checked against the decoded bytes, so the
        /// base64 text sent by the client can be about a third larger than this.
        /// </summary>
        private const int TamanoMaximoArchivo = 5 * 1024 * 1024;

        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IConciliacionMatcher matcher;
        private readonly IFolioService folios;

        private const string PrefijoPolizaConciliacion = "Conciliación bancaria";

        public ConciliacionBancariaController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IConciliacionMatcher matcher,
            IFolioService folios)
        {
            this.context = context;
            _userManager = userManager;
            this.matcher = matcher;
            this.folios = folios;
        }

        /// <summary>
        /// Resuelve el usuario y el inquilino (empresa seleccionada) de la sesión.
        /// </summary>
        private async Task<(ApplicationUser? user, Guid inquilinoId, string? error)> ObtenerUsuarioEInquilinoAsync()
        {
            // GetUserAsync resolves the user from the bearer token's claims and returns null when
            // no matching user exists.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return (null, Guid.Empty, "Sesión inválida, favor de iniciar sesión de nuevo");
            }

            // Reloads the user with Include so the Inquilino navigation is populated for the check
            // below.
            var usuarioActual = await context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            // Covers both a missing user row and a user with no company; Guid.Empty goes with an
            // error, so callers must test error before using the id.
            if (usuarioActual?.Inquilino == null)
            {
                return (null, Guid.Empty, "Este usuario no pertenece a ninguna empresa");
            }

            return (usuarioActual, usuarioActual.Inquilino.InquilinoId, null);
        }

        /// <summary>
        /// Importa un estado de cuenta: parsea el archivo, calcula el hash de cada
        /// movimiento y guarda únicamente los que no existen todavía.
        ///
        /// Reimportar el mismo archivo no duplica nada. Reimportar un archivo más
        /// largo (por ejemplo el mismo mes descargado el último día) inserta
        /// solamente los movimientos nuevos.
        /// </summary>
        [HttpPost("importar")]
        public async Task<ActionResult<ImportarEstadoCuentaResultadoDTO>> Importar(ImportarEstadoCuentaDTO dto)
        {
            var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // The dto? guard makes a null body land here too, since IsNullOrWhiteSpace(null) is
            // true; later lines rely on dto being non-null past this point.
            if (string.IsNullOrWhiteSpace(dto?.ContenidoBase64))
            {
                return BadRequest("El archivo viene vacío");
            }

            byte[] contenido;
            try
            {
                // FromBase64String throws FormatException on invalid characters or a bad padding
                // length, which becomes a 400 instead of an unhandled error.
                contenido = Convert.FromBase64String(dto.ContenidoBase64);
            }
            catch (FormatException)
            {
                return BadRequest("El contenido del archivo no es válido");
            }

            if (contenido.Length > TamanoMaximoArchivo)
            {
                return BadRequest("El archivo excede el tamaño máximo de 5 MB");
            }

            // La cuenta bancaria es opcional: cuando viene, el archivo queda ligado
            // a esa cuenta
            if (dto.CuentasBancariasId != null)
            {
                // Filtering by InquilinoId makes another company's account id fail exactly like a
                // nonexistent one, so the error does not reveal that it exists.
                var cuentaBancaria = await context.CuentasBancarias
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.CuentasBancariasId == dto.CuentasBancariasId
                                              && x.InquilinoId == inquilinoId);
                if (cuentaBancaria == null)
                {
                    return BadRequest("La cuenta bancaria seleccionada no existe o no pertenece a la empresa actual");
                }

                if (cuentaBancaria.Estado != EstadoCuentaBancaria.Activa)
                {
                    return BadRequest("La cuenta bancaria debe estar activa para importar un estado de cuenta");
                }
            }

            var parseo = EstadoCuentaParser.Parsear(contenido);

            // The result is filled before the validity check so the client gets the format,
            // errors, warnings and totals even when the file is rejected.
            var resultado = new ImportarEstadoCuentaResultadoDTO
            {
                FormatoDetectado = parseo.FormatoDetectado,
                Errores = parseo.Errores,
                Advertencias = parseo.Advertencias,
                MovimientosEnArchivo = parseo.Movimientos.Count,
                Depositos = parseo.TotalDepositos,
                Retiros = parseo.TotalRetiros,
                SumaDepositos = parseo.SumaDepositos,
                SumaRetiros = parseo.SumaRetiros,
                PeriodoInicio = parseo.PeriodoInicio,
                PeriodoFin = parseo.PeriodoFin
            };

            // A rejected file still returns 200 OK; the reasons travel in Errores, not as a
            // BadRequest.
            if (!parseo.EsValido)
            {
                // Estado inválido: se rechaza la importación sin insertar nada
                return resultado;
            }

            // Calcula el hash de cada movimiento una vez y separa duplicados internos
            var conHash = parseo.Movimientos.Select(m => (Mov: m, Hash: CalcularHash(inquilinoId, m))).ToList();

            // Example: 10 parsed rows with 8 distinct hashes give 2 duplicates; the GroupBy then
            // keeps the first row of each hash in file order, leaving 8.
            var duplicadosEnArchivo = conHash.Count - conHash.Select(x => x.Hash).Distinct().Count();
            if (duplicadosEnArchivo > 0)
            {
                resultado.Advertencias.Add($"{duplicadosEnArchivo} renglón(es) idéntico(s) dentro del archivo se importarán una sola vez");
                conHash = conHash.GroupBy(x => x.Hash).Select(g => g.First()).ToList();
            }

            // Consulta los hashes que ya existen en BD (de esta empresa)
            var hashes = conHash.Select(x => x.Hash).ToList();
            // Contains on the hash list becomes an SQL IN filter, and ToHashSet gives
            // constant-time lookups below; the tenant filter means a matching hash stored for
            // another company does not count as a duplicate.
            var hashesExistentes = (await context.MovimientosBancarios
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && hashes.Contains(x.HashMovimiento))
                .Select(x => x.HashMovimiento)
                .ToListAsync())
                .ToHashSet();

            // Example: 8 unique rows of which 3 hashes are already stored give 3 duplicates and 5
            // new movements.
            resultado.MovimientosDuplicados = conHash.Count(x => hashesExistentes.Contains(x.Hash));
            resultado.MovimientosNuevos = conHash.Count - resultado.MovimientosDuplicados;

            // The preview runs before the zero-new check, so previewing a file that was fully
            // imported still lists every row, each flagged as already existing.
            if (dto.SoloVistaPrevia)
            {
                // Sólo se muestra cómo quedaría, sin guardar nada en BD
                resultado.VistaPrevia = conHash
                    .Select(x => MapearParseado(x.Mov, hashesExistentes.Contains(x.Hash)))
                    .ToList();
                return resultado;
            }

            // Outside preview, a file with nothing new returns 200 with a message in Errores and
            // creates no empty import header.
            if (resultado.MovimientosNuevos == 0)
            {
                resultado.Errores.Add("Todos los movimientos del archivo ya fueron importados anteriormente");
                return resultado;
            }

            // user is non-null here because a null error from ObtenerUsuarioEInquilinoAsync always
            // comes with a user; FechaImportacion uses the server's local clock.
            var importacion = new ImportacionEstadoCuenta
            {
                ImportacionEstadoCuentaId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                CuentasBancariasId = dto.CuentasBancariasId,
                NombreArchivo = dto.NombreArchivo,
                FechaImportacion = DateTime.Now,
                ImportadoPorUserId = user!.Id,
                PeriodoInicio = parseo.PeriodoInicio,
                PeriodoFin = parseo.PeriodoFin,
                SaldoInicial = parseo.SaldoInicialCalculado,
                SaldoFinal = parseo.SaldoFinal,
                Movimientos = new List<MovimientoBancario>()
            };

            // Only rows whose hash is not stored are added; each one keeps its hash so later
            // imports of overlapping files skip it, and it starts in state Nuevo. Detected folios
            // are stored joined by commas, or null when none were found.
            foreach (var (mov, hash) in conHash.Where(x => !hashesExistentes.Contains(x.Hash)))
            {
                importacion.Movimientos.Add(new MovimientoBancario
                {
                    MovimientoBancarioId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    CuentasBancariasId = dto.CuentasBancariasId,
                    NumeroMovimiento = mov.NumeroMovimiento,
                    Fecha = mov.Fecha,
                    CodigoTransaccion = mov.CodigoTransaccion,
                    Concepto = mov.Concepto,
                    Retiro = mov.Retiro,
                    Deposito = mov.Deposito,
                    Saldo = mov.Saldo,
                    EsCheque = mov.EsCheque,
                    RfcDetectado = mov.RfcDetectado,
                    NombreDetectado = mov.NombreDetectado,
                    CveRastreo = mov.CveRastreo,
                    Referencia = mov.Referencia,
                    FoliosDetectados = mov.FoliosDetectados.Any()
                        ? string.Join(",", mov.FoliosDetectados)
                        : null,
                    CuentaContraparte = mov.CuentaContraparte,
                    BancoContraparte = mov.BancoContraparte,
                    Estado = EstadoMovimientoBancario.Pendiente,
                    HashMovimiento = hash
                });
            }

            // Adding the header also adds the movements through its Movimientos collection, so a
            // single SaveChangesAsync inserts the header and all its movements together.
            context.ImportacionesEstadoCuenta.Add(importacion);
            await context.SaveChangesAsync();

            // The id is set only on this saving path; preview, invalid and all-duplicate responses
            // leave it at its default value.
            resultado.ImportacionEstadoCuentaId = importacion.ImportacionEstadoCuentaId;

            return resultado;
        }

        // Copia repetida: se compila ObtenerUltimasImportaciones de ConciliacionBancariaController.UltimasImportaciones.cs
#if false
        /// <summary>
        /// Lista las importaciones (estados de cuenta) de la empresa en sesión,
        /// de la más reciente a la más antigua.
        /// </summary>
        [HttpGet("importaciones")]
        public async Task<ActionResult<List<ImportacionResumenDTO>>> GetImportaciones()
        {
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // TotalMovimientos counts the stored rows of each import, which are only the new
            // movements it inserted, not every row of the file.
            var lista = await context.ImportacionesEstadoCuenta
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .OrderByDescending(x => x.FechaImportacion)
                .Select(x => new ImportacionResumenDTO
                {
                    ImportacionEstadoCuentaId = x.ImportacionEstadoCuentaId,
                    NombreArchivo = x.NombreArchivo,
                    CuentasBancariasId = x.CuentasBancariasId,
                    FechaImportacion = x.FechaImportacion,
                    PeriodoInicio = x.PeriodoInicio,
                    PeriodoFin = x.PeriodoFin,
                    SaldoInicial = x.SaldoInicial,
                    SaldoFinal = x.SaldoFinal,
                    TotalMovimientos = x.Movimientos.Count
                })
                .ToListAsync();

            return lista;
        }
#endif

        /// <summary>
        /// Lista los movimientos de una importación junto con el pago o la
        /// póliza ligados, para la bandeja de conciliación de la pantalla.
        /// </summary>
        [HttpGet("movimientos")]
        public async Task<ActionResult<List<MovimientoBancarioDTO>>> GetMovimientos([FromQuery] Guid importacionId)
        {
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // Filtering by both tenant and import id means an unknown import, or one from another
            // company, yields an empty list rather than an error. Rows come ordered by date, then
            // by movement number. PagoTimbrado is true only when a linked payment has a
            // FolioFiscal, and the linked payment, account and journal-entry fields stay null when
            // nothing is linked.
            return await context.MovimientosBancarios
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ImportacionEstadoCuentaId == importacionId)
                .OrderBy(x => x.Fecha)
                .ThenBy(x => x.NumeroMovimiento)
                .Select(x => new MovimientoBancarioDTO
                {
                    MovimientoBancarioId = x.MovimientoBancarioId,
                    ImportacionEstadoCuentaId = x.ImportacionEstadoCuentaId,
                    NumeroMovimiento = x.NumeroMovimiento,
                    Fecha = x.Fecha,
                    CodigoTransaccion = x.CodigoTransaccion,
                    Concepto = x.Concepto,
                    Retiro = x.Retiro,
                    Deposito = x.Deposito,
                    Saldo = x.Saldo,
                    EsCheque = x.EsCheque,
                    RfcDetectado = x.RfcDetectado,
                    NombreDetectado = x.NombreDetectado,
                    CveRastreo = x.CveRastreo,
                    Referencia = x.Referencia,
                    FoliosDetectados = x.FoliosDetectados,
                    CuentaContraparte = x.CuentaContraparte,
                    BancoContraparte = x.BancoContraparte,
                    Estado = x.Estado,
                    MotivoIgnorado = x.MotivoIgnorado,
                    PagoId = x.PagoId,
                    FolioPago = x.Pago != null ? (int?)x.Pago.FolioPago : null,
                    PagoTimbrado = x.Pago != null && x.Pago.FolioFiscal != null,
                    CuentaContableId = x.CuentaContableId,
                    CuentaContableNombre = x.CuentaContable != null ? x.CuentaContable.Nombre : null,
                    PolizaContableId = x.PolizaContableId,
                    PolizaNumero = x.PolizaContable != null ? (int?)x.PolizaContable.NumeroPoliza : null
                })
                .ToListAsync();
        }

        /// <summary>
        /// Devuelve las sugerencias de emparejamiento de una importación,
        /// generadas por el motor de conciliación.
        /// </summary>
        [HttpGet("sugerencias")]
        public async Task<ActionResult<List<SugerenciaConciliacionDTO>>> GetSugerencias([FromQuery] Guid importacionId)
        {
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error != null)
            {
                return BadRequest(error);
            }

            // The tenant from the session is passed along with the import id, and the matcher's
            // list is returned unchanged.
            return await matcher.GenerarSugerenciasAsync(inquilinoId, importacionId);
        }
    }
}
