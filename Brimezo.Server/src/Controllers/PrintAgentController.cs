/*
 * Runs the pairing and job exchange for a local print agent. Pairing is a two-step handshake: the
 * start call stores a request with a fresh code and a hashed poll key, and the agent then polls
 * the claim call with the request id and the raw key until another step links the request to an
 * agent and leaves a token to hand over. After pairing, every other endpoint authenticates the
 * agent from the request and works only on that agent's own row and jobs. Jobs are taken in
 * batches through the shared queue, their content is downloaded one by one, and each result is
 * reported back to the queue.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Impresion;
using Brimezo.Shared.Impresion;
using Brimezo.Shared.Models.Impresion;
using System.Text.Json;

namespace Brimezo.Server.Controllers {
    /// <summary>
    /// Canal exclusivo del agente de impresion local: vinculacion del equipo, reporte de
    /// impresoras y entrega de trabajos de impresion.
    /// </summary>
    [ApiController]
    [Route("api/print-agent")]
    [AllowAnonymous]
    public class PrintAgentController : ControllerBase {
        /// <summary>
        /// Both pairing endpoints throttle under this name, so it has to match the policy name
        /// registered with the rate limiter.
        /// </summary>
        public const string PoliticaVinculacion = "print-agent-pairing";
        private readonly ApplicationDbContext db;
        private readonly ColaImpresion cola;

        public PrintAgentController(ApplicationDbContext db, ColaImpresion cola) {
            this.db = db;
            this.cola = cola;
        }

        /// <summary>El equipo local pide un codigo corto para mostrarlo en su pantalla.</summary>
        [HttpPost("pairing/start")]
        [EnableRateLimiting(PoliticaVinculacion)]
        [RequestSizeLimit(4 * 1024)]
        public async Task<ActionResult<InicioVinculacionResponse>> IniciarVinculacion(
            InicioVinculacionRequest? request) {
            DateTime ahora = DateTime.UtcNow;
            // Only requests expired for more than an hour are purged. For example, a code that
            // expired at 10:00 still blocks reuse at 10:30 and is removed by the first start call
            // after 11:00.
            List<SolicitudVinculacionAgente> vencidas = await db.SolicitudesVinculacionAgente
                .Where(x => x.ExpiraUtc < ahora.AddHours(-1)).ToListAsync();
            db.SolicitudesVinculacionAgente.RemoveRange(vencidas);

            string codigo;
            // Generates codes until none matches a stored request. The raw code is what is stored
            // and compared, while the response carries the formatted form.
            do {
                codigo = SecretosAgente.NuevoCodigo();
            } while (await db.SolicitudesVinculacionAgente.AnyAsync(x => x.Codigo == codigo));

            // The poll key is returned in clear only in this response. Only its hash is stored, so
            // the claim call hashes the presented key and compares the hashes.
            string clave = SecretosAgente.NuevoToken();
            SolicitudVinculacionAgente solicitud = new() {
                Id = Guid.NewGuid(),
                Codigo = codigo,
                ClaveSondeoHash = SecretosAgente.Hash(clave),
                Equipo = Recortar(request?.Equipo, 100),
                Version = Recortar(request?.Version, 40),
                CreadaUtc = ahora,
                ExpiraUtc = ahora + ProtocoloAgenteImpresion.VigenciaCodigoVinculacion,
            };
            db.SolicitudesVinculacionAgente.Add(solicitud);
            await db.SaveChangesAsync();
            return new InicioVinculacionResponse {
                SolicitudId = solicitud.Id,
                Codigo = SecretosAgente.FormatearCodigo(codigo),
                ClaveSondeo = clave,
                ExpiraUtc = solicitud.ExpiraUtc,
            };
        }

        /// <summary>Sondeo del equipo local: consulta si un usuario ya autorizo el codigo.</summary>
        [HttpPost("pairing/claim")]
        [EnableRateLimiting(PoliticaVinculacion)]
        [RequestSizeLimit(4 * 1024)]
        public async Task<ActionResult<ReclamoVinculacionResponse>> ReclamarVinculacion(
            ReclamoVinculacionRequest request) {
            SolicitudVinculacionAgente? solicitud = await db.SolicitudesVinculacionAgente
                .FirstOrDefaultAsync(x => x.Id == request.SolicitudId);
            // An unknown id and a wrong key both answer Expired, so the caller cannot tell which
            // check failed.
            if (solicitud == null
                || solicitud.ClaveSondeoHash != SecretosAgente.Hash(request.ClaveSondeo)) {
                return new ReclamoVinculacionResponse { Estado = EstadoVinculacion.Expirado };
            }

            // Both fields must be set before the token is delivered. Deleting the request right
            // after delivery hands the token over once: a later poll finds no row and gets
            // Expired. An authorized request is still delivered even after ExpiraUtc has passed.
            if (solicitud.AgenteId != null && solicitud.TokenPorEntregar != null) {
                AgenteImpresion agente = await db.AgentesImpresion.AsNoTracking()
                    .FirstAsync(x => x.Id == solicitud.AgenteId);
                // The company title is null when no tenant row matches.
                string? empresa = await db.Inquilinos.AsNoTracking()
                    .Where(x => x.InquilinoId == agente.InquilinoId)
                    .Select(x => x.TituloEmpresa).FirstOrDefaultAsync();
                ReclamoVinculacionResponse respuesta = new() {
                    Estado = EstadoVinculacion.Vinculado,
                    AgenteId = agente.Id,
                    Token = solicitud.TokenPorEntregar,
                    NombreAgente = agente.Nombre,
                    Empresa = empresa,
                    InquilinoId = agente.InquilinoId,
                };
                db.SolicitudesVinculacionAgente.Remove(solicitud);
                await db.SaveChangesAsync();
                return respuesta;
            }

            // Not yet authorized: the answer is Expired once ExpiraUtc has passed, and Pending
            // before that.
            return new ReclamoVinculacionResponse {
                Estado = solicitud.ExpiraUtc < DateTime.UtcNow
                    ? EstadoVinculacion.Expirado
                    : EstadoVinculacion.Pendiente,
            };
        }

        /// <summary>El agente publica las impresoras vigentes de su equipo.</summary>
        [HttpPost("printers")]
        [RequestSizeLimit(256 * 1024)]
        public async Task<IActionResult> ReportarImpresoras(ReporteImpresorasRequest? request) {
            // Returns null when the agent cannot be authenticated, which this endpoint and all
            // below turn into 401.
            AgenteImpresion? agente = await AutenticacionAgente.ValidarAsync(db, Request);
            if (agente == null) {
                return Unauthorized();
            }
            // Replaces the stored list wholesale. A null list stores an empty array, entries with
            // blank names are dropped, and names are trimmed and cut to 260 characters. For
            // example, 150 printers with 10 blank names keep the first 100 non-blank ones.
            agente.ImpresorasJson = JsonSerializer.Serialize(
                (request?.Impresoras ?? new List<ImpresoraLocalDTO>())
                    .Where(x => !string.IsNullOrWhiteSpace(x?.Nombre))
                    .Take(100)
                    .Select(x => new ImpresoraLocalDTO {
                        Nombre = Recortar(x.Nombre, 260)!,
                        Predeterminada = x.Predeterminada,
                    }));
            // Version and machine name are overwritten only when sent non-blank, so omitting them
            // keeps the previous values.
            if (!string.IsNullOrWhiteSpace(request?.Version)) {
                agente.Version = Recortar(request!.Version, 40)!;
            }
            if (!string.IsNullOrWhiteSpace(request?.Equipo)) {
                agente.Equipo = Recortar(request!.Equipo, 100)!;
            }
            // A printer report also counts as a connection, since it updates the last-seen time.
            agente.UltimaConexionUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>Toma los trabajos pendientes asignados al propio agente.</summary>
        [HttpPost("jobs/take")]
        public async Task<ActionResult<TrabajoAgenteDTO[]>> TomarTrabajos() {
            AgenteImpresion? agente = await AutenticacionAgente.ValidarAsync(db, Request);
            if (agente == null) {
                return Unauthorized();
            }
            // Takes at most 20 jobs per call, scoped to this agent's id. The content is not
            // included and is fetched separately.
            TrabajoImpresion[] tomados = await cola.TomarPendientesAsync(agente.Id, 20);
            return tomados.Select(x => new TrabajoAgenteDTO {
                Id = x.Id,
                Impresora = x.Impresora,
                Formato = x.Formato,
                Documento = x.Documento,
                Copias = x.Copias,
            }).ToArray();
        }

        /// <summary>Descarga el documento de un trabajo tomado.</summary>
        [HttpGet("jobs/{id:guid}/content")]
        public async Task<IActionResult> Contenido(Guid id) {
            AgenteImpresion? agente = await AutenticacionAgente.ValidarAsync(db, Request);
            if (agente == null) {
                return Unauthorized();
            }
            // Content is served only while the job belongs to this agent and is still in Taken
            // state. Any other job, or one with null content, answers 404.
            var datos = await db.TrabajosImpresion.AsNoTracking()
                .Where(x => x.Id == id && x.AgenteId == agente.Id && x.Estado == EstadoTrabajoImpresion.Enviado)
                .Select(x => new { x.Contenido, x.Formato }).FirstOrDefaultAsync();
            if (datos?.Contenido == null) {
                return NotFound();
            }
            // PDF jobs are sent as application/pdf and every other format as generic binary.
            return File(datos.Contenido, datos.Formato == FormatoImpresion.Pdf
                ? "application/pdf" : "application/octet-stream");
        }

        /// <summary>Informa el resultado de la impresion real de un trabajo.</summary>
        [HttpPost("jobs/{id:guid}/result")]
        [RequestSizeLimit(16 * 1024)]
        public async Task<IActionResult> Resultado(Guid id, ResultadoTrabajoRequest request) {
            AgenteImpresion? agente = await AutenticacionAgente.ValidarAsync(db, Request);
            if (agente == null) {
                return Unauthorized();
            }
            // When the queue reports that nothing was updated, the answer is 404.
            bool actualizado = await cola.RegistrarResultadoAsync(
                agente.Id, id, request.Exito, request.Error);
            return actualizado ? NoContent() : NotFound();
        }

        /// <summary>
        /// Returns null for null or blank text, and otherwise trims the text and cuts it to max
        /// characters. For example, "  Oficina  " with max 3 gives "Ofi".
        /// </summary>
        private static string? Recortar(string? texto, int max) {
            if (string.IsNullOrWhiteSpace(texto)) {
                return null;
            }
            texto = texto.Trim();
            return texto.Length <= max ? texto : texto[..max];
        }
    }
}
