/*
 * Serves an admin-only quote workflow: it lists a tenant's recent quotes and a customer's open
 * quotes, keeps live quote-editing sessions that users report, list and end, and renders a quote
 * PDF either to download or to email. Every action first resolves the signed-in user through the
 * identity manager, reloads that user with its tenant, and filters every query by that tenant id.
 * Session writes and deletions broadcast a small change message to the tenant's group on the
 * presence hub. The send and download actions load the full quote graph through one shared loader
 * and render the PDF from it. Send posts the PDF as an email attachment and stores a mail record
 * only after the mail API reports success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Hubs;
using Brimezo.Server.Reportes;
using Brimezo.Server.Services.Assets;
using Brimezo.Server.Services;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Correos;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using RestSharp;
using RestSharp.Authenticators;
using System.Text.RegularExpressions;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Only bearer-authenticated callers in the admin role reach any action, and the route base is
    /// api/Cotizar2.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class Cotizar2Controller : Controller
    {
        /// <summary>
        /// One EF context serves every action, and the PDF report built in send and download
        /// receives this same instance.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Passed only to the PDF report.
        /// </summary>
        private readonly IInquilinoAssetStore _assetStore;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only by NotificarActividad, to push session changes to a tenant group from outside
        /// any hub connection.
        /// </summary>
        private readonly IHubContext<PresenceHub> _presenceHub;

        public Cotizar2Controller(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IInquilinoAssetStore assetStore,
            IConfiguration configuration,
            IHubContext<PresenceHub> presenceHub)
        {
            this.context = context;
            _userManager = userManager;
            _assetStore = assetStore;
            _configuration = configuration;
            _presenceHub = presenceHub;
        }

      //COTIZAR 2 STEPPER

        [HttpGet("pipeline")]
        public async Task<ActionResult<List<CotizacionPipelineDTO>>> GetPipeline()
        {
            // A null user means the claims in the token match no stored user.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            // Reloads the user with its tenant included, because every query below is filtered by
            // the tenant id read here.
            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario != null && usuario.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var inquilinoId = usuario!.Inquilino!.InquilinoId;

            // Sorts by the most advanced date available: the order date once the quote became an
            // order, otherwise the quote date, otherwise the creation date, newest first. The list
            // is capped at 300 rows, and the whole projection, including the sums and the creator
            // subquery, runs as one database query.
            var ordenes = await (from x in context.Ordenes.AsNoTracking()
                                 where x.InquilinoId == inquilinoId
                                 orderby (x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion) descending
                                 select new CotizacionPipelineDTO
                                 {
                                     OrdenId = x.OrdenId,
                                     FolioCotizacion = x.FolioCotizacion,
                                     FolioOrden = x.FolioOrden,
                                     ClienteNombre = x.Cliente != null ? x.Cliente.Nombre : null,
                                     ClienteEmail = x.Cliente != null ? x.Cliente.Email : null,
                                     ClienteProveedor = x.Cliente.ClienteProveedor,
                                     Total = x.Carrito.Articulos.Sum(a => (decimal?)((a.PrecioSinImpuestos * a.Cantidad) + (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0m,
                                     CreadoPorNombre = context.Users
                                         .Where(u => u.Id == x.CreadoPorId)
                                         .Select(u => ((u.Nombre ?? "") + " " + (u.ApellidoPaterno ?? "")).Trim())
                                         .FirstOrDefault(),
                                     FechaCotizacion = x.FechaCotizacion,
                                     FechaVencimiento = x.FechaVencimiento,
                                     FechaOrden = x.FechaOrden,
                                     EsBorrador = x.EsBorrador,
                                     Aceptada = x.Aceptada,
                                     Cancelada = x.Cancelada,
                                     CantidadArticulos = x.Carrito.Articulos.Count()
                                 })
                                .Take(300)
                                .ToListAsync();

            return ordenes;
        }

        [HttpGet("actividad")]
        public async Task<ActionResult<List<CotizacionActividadDTO>>> GetActividad()
        {
            // Returns the tenant's live editing sessions, oldest first. A call to this read also
            // purges stale sessions.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario != null && usuario.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var inquilinoId = usuario!.Inquilino!.InquilinoId;
            // One timestamp serves both cutoffs, so the purge and the visibility filter agree.
            var ahora = DateTime.UtcNow;

            // Sessions idle for more than 60 minutes are deleted here, as a side effect of the
            // listing request.
            var obsoletas = await context.CotizacionActividades
                .Where(x => x.InquilinoId == inquilinoId && x.UltimaActividad < ahora.AddMinutes(-CotizacionActividadTiempos.LIMPIEZA_MINUTOS))
                .ToListAsync();
            if (obsoletas.Count > 0)
            {
                context.RemoveRange(obsoletas);
                await context.SaveChangesAsync();
            }

            // Only sessions touched in the last 90 seconds are returned. A session idle between 90
            // seconds and 60 minutes stays stored but hidden until it is refreshed or purged, so a
            // client must call PutActividad more often than every 90 seconds to stay listed.
            var actividades = await context.CotizacionActividades.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.UltimaActividad >= ahora.AddSeconds(-CotizacionActividadTiempos.VIGENCIA_SEGUNDOS))
                .OrderBy(x => x.IniciadaEn)
                .ToListAsync();

            // Collects the distinct order ids so their quote folios come from one query rather
            // than one query per session.
            var ordenIds = actividades
                .Where(x => x.OrdenId.HasValue)
                .Select(x => x.OrdenId!.Value)
                .Distinct()
                .ToList();
            // This lookup is also filtered by tenant. Ids with no matching order are simply
            // missing from the dictionary, and CrearActividadDTO then reports PuedeAbrir as false.
            var folios = await context.Ordenes.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && ordenIds.Contains(x.OrdenId))
                .Select(x => new { x.OrdenId, x.FolioCotizacion })
                .ToDictionaryAsync(x => x.OrdenId, x => x.FolioCotizacion);

            // Passing the caller's id lets each row flag whether the session is the caller's own.
            return actividades.Select(x => CrearActividadDTO(x, user.Id, folios)).ToList();
        }

        [HttpPut("actividad")]
        public async Task<ActionResult> PutActividad(ActualizarCotizacionActividadDTO dto)
        {
            // Creates or refreshes the caller's editing session. The client chooses the session
            // Guid and reuses it on every call.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            // The client supplies the id, so an empty Guid is refused before any lookup.
            if (dto.CotizacionActividadId == Guid.Empty)
                return BadRequest("La sesión de cotización no tiene identificador");
            // The step must be 1 to 4 inclusive, so 0 or 5 are rejected.
            if (dto.PasoActual is < 1 or > 4)
                return BadRequest("El paso de la cotización debe estar entre 1 y 4");
            if (dto.CantidadArticulos < 0 || dto.TotalEstimado < 0)
                return BadRequest("La cantidad de artículos y el total no pueden ser negativos");

            var inquilinoId = usuario.Inquilino.InquilinoId;
            int? folio = null;
            // An order id, when given, must belong to the caller's tenant. The folio is cast to
            // int? so that a missing row yields null rather than 0, and here it only serves as
            // that existence check.
            if (dto.OrdenId.HasValue)
            {
                folio = await context.Ordenes.AsNoTracking()
                    .Where(x => x.OrdenId == dto.OrdenId.Value && x.InquilinoId == inquilinoId)
                    .Select(x => (int?)x.FolioCotizacion)
                    .FirstOrDefaultAsync();
                if (folio == null)
                    return BadRequest("La cotización indicada no pertenece a la empresa");
            }

            string? clienteNombre = null;
            // The client name is resolved on the server from the tenant's own clients and stored
            // on the session, so listing sessions needs no join.
            if (dto.ClienteId.HasValue)
            {
                var cliente = await context.Clientes.AsNoTracking()
                    .Where(x => x.ClienteId == dto.ClienteId.Value && x.InquilinoId == inquilinoId)
                    .Select(x => new { x.Nombre })
                    .FirstOrDefaultAsync();
                if (cliente == null)
                    return BadRequest("El cliente indicado no pertenece a la empresa");
                clienteNombre = cliente.Nombre;
            }

            // The display name is first name plus paternal surname, falling back to the user name
            // when both are blank.
            var nombreUsuario = $"{usuario.Nombre} {usuario.ApellidoPaterno}".Trim();
            if (string.IsNullOrWhiteSpace(nombreUsuario))
                nombreUsuario = usuario.UserName;

            // The lookup uses id and tenant but not user. A session owned by another user of the
            // same tenant is therefore found, and then refused below.
            var actividad = await context.CotizacionActividades
                .FirstOrDefaultAsync(x => x.CotizacionActividadId == dto.CotizacionActividadId && x.InquilinoId == inquilinoId);
            // Computed before any field is changed, by comparing the request with the stored
            // values. A plain heartbeat with identical values only moves UltimaActividad and sends
            // no broadcast, while a new session always counts as a change.
            var cambioVisible = actividad == null
                || actividad.OrdenId != dto.OrdenId
                || actividad.ClienteId != dto.ClienteId
                || actividad.PasoActual != dto.PasoActual
                || actividad.CantidadArticulos != dto.CantidadArticulos
                || actividad.TotalEstimado != dto.TotalEstimado;

            if (actividad == null)
            {
                // Both timestamps start at the same instant. IniciadaEn is never updated
                // afterwards and sets the listing order.
                actividad = new CotizacionActividad
                {
                    CotizacionActividadId = dto.CotizacionActividadId,
                    InquilinoId = inquilinoId,
                    UsuarioId = user.Id,
                    UsuarioNombre = nombreUsuario,
                    OrdenId = dto.OrdenId,
                    ClienteId = dto.ClienteId,
                    ClienteNombre = clienteNombre,
                    PasoActual = dto.PasoActual,
                    CantidadArticulos = dto.CantidadArticulos,
                    TotalEstimado = dto.TotalEstimado,
                    IniciadaEn = DateTime.UtcNow,
                    UltimaActividad = DateTime.UtcNow
                };
                context.Add(actividad);
            }
            else if (actividad.UsuarioId != user.Id)
            {
                // Returned before SaveChanges, so nothing is written for another user's session.
                return BadRequest("La sesión de cotización pertenece a otro usuario");
            }
            else
            {
                actividad.OrdenId = dto.OrdenId;
                actividad.ClienteId = dto.ClienteId;
                actividad.ClienteNombre = clienteNombre;
                actividad.PasoActual = dto.PasoActual;
                actividad.CantidadArticulos = dto.CantidadArticulos;
                actividad.TotalEstimado = dto.TotalEstimado;
                actividad.UltimaActividad = DateTime.UtcNow;
            }

            // Saving before notifying means listeners that react to the message already find the
            // stored row.
            await context.SaveChangesAsync();
            if (cambioVisible)
                await NotificarActividad(inquilinoId, new CotizacionActividadCambioDTO
                {
                    Tipo = "actualizada",
                    CotizacionActividadId = actividad.CotizacionActividadId
                });
            return NoContent();
        }

        [HttpDelete("actividad/{id:guid}")]
        public async Task<ActionResult> DeleteActividad(Guid id)
        {
            // Matches on id and caller. An unknown id or another user's session returns 204
            // without any change or broadcast.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var actividad = await context.CotizacionActividades
                .FirstOrDefaultAsync(x => x.CotizacionActividadId == id && x.UsuarioId == user.Id);
            if (actividad != null)
            {
                // The tenant comes from the row itself, because this action never loads the user's
                // tenant.
                var inquilinoId = actividad.InquilinoId;
                context.Remove(actividad);
                await context.SaveChangesAsync();
                // RefrescarPipeline asks listeners to reload the quote list as well as the session
                // list.
                await NotificarActividad(inquilinoId, new CotizacionActividadCambioDTO
                {
                    Tipo = "finalizada",
                    CotizacionActividadId = id,
                    RefrescarPipeline = true
                });
            }

            return NoContent();
        }

        /// <summary>
        /// Builds the API view of a session. PuedeAbrir is true only when the session has an order
        /// id whose folio was found for the tenant, and FolioCotizacion is null otherwise.
        /// </summary>
        private static CotizacionActividadDTO CrearActividadDTO(
        CotizacionActividad actividad,
        string usuarioActualId,
        IReadOnlyDictionary<Guid, int> folios)
        {
            // Initialised because the && skips TryGetValue when there is no order id, which would
            // leave the out variable unassigned for the compiler.
            int folio = 0;
            var puedeAbrir = actividad.OrdenId.HasValue && folios.TryGetValue(actividad.OrdenId.Value, out folio);
            return new CotizacionActividadDTO
            {
                CotizacionActividadId = actividad.CotizacionActividadId,
                UsuarioNombre = actividad.UsuarioNombre,
                OrdenId = actividad.OrdenId,
                FolioCotizacion = puedeAbrir ? folio : null,
                ClienteId = actividad.ClienteId,
                ClienteNombre = actividad.ClienteNombre,
                PasoActual = actividad.PasoActual,
                CantidadArticulos = actividad.CantidadArticulos,
                TotalEstimado = actividad.TotalEstimado,
                IniciadaEnUtc = DateTime.SpecifyKind(actividad.IniciadaEn, DateTimeKind.Utc),
                UltimaActividadUtc = DateTime.SpecifyKind(actividad.UltimaActividad, DateTimeKind.Utc),
                EsPropia = actividad.UsuarioId == usuarioActualId,
                PuedeAbrir = puedeAbrir
            };
        }

        /// <summary>
        /// Sends to the group name that PresenceHub.GrupoCotizaciones gives for the tenant, under
        /// the client method name "CotizacionActividadCambio". The message carries only the change
        /// type and session id, not the session data.
        /// </summary>
        private Task NotificarActividad(Guid inquilinoId, CotizacionActividadCambioDTO cambio)
            => _presenceHub.Clients
                .Group(PresenceHub.GrupoCotizaciones(inquilinoId))
                .SendAsync("CotizacionActividadCambio", cambio);


        [HttpGet("existentes/{clienteId:guid}")]
        public async Task<ActionResult<List<CotizacionExistenteDTO>>> GetExistentes(Guid clienteId)
        {
            // Returns up to five open quotes for one customer of the tenant, newest quote date
            // first. A quote counts as open when it is not cancelled, accepted or a draft, and is
            // not expired.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario != null && usuario.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var inquilinoId = usuario.Inquilino.InquilinoId;
            // DateTime.Today is the server's local date at midnight, so a quote whose
            // FechaVencimiento is today still counts as open.
            var hoy = DateTime.Today;

            var ordenes = await (from x in context.Ordenes.AsNoTracking()
                                 where x.InquilinoId == inquilinoId
                                    && x.ClienteId == clienteId
                                    && !x.Cancelada
                                    && !x.Aceptada
                                    && !x.EsBorrador
                                    && (x.FechaVencimiento == null ||
                                        x.FechaVencimiento >= hoy)
                                 orderby x.FechaCotizacion descending
                                 select new CotizacionExistenteDTO
                                 {
                                     OrdenId = x.OrdenId,
                                     FolioCotizacion = x.FolioCotizacion,
                                     FechaCotizacion = x.FechaCotizacion,
                                     FechaVencimiento = x.FechaVencimiento,
                                     Total = x.Carrito.Articulos.Sum(a =>
                                             (decimal?)((a.PrecioSinImpuestos * a.Cantidad) +
                                             (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0m,
                                     CreadoPorNombre = context.Users
                                         .Where(u => u.Id == x.CreadoPorId)
                                         .Select(u => ((u.Nombre ?? "") + " " + (u.ApellidoPaterno ?? "")).Trim()).FirstOrDefault(),
                                 })
                .Take(5)
                .ToListAsync();

            return ordenes;
        }


        [HttpPost("enviar")]
        public async Task<ActionResult<Guid>> PostEnviar(EnviarCotizacion2DTO dto)
        {
            // Returns the id of the stored Correo record.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario?.Inquilino == null) return BadRequest("Este usuario no pertenece a ninguna Empresa");
            var inquilinoId = usuario.Inquilino.InquilinoId;

            // Only emptiness is checked here. A badly formed address is rejected by the mail API,
            // whose failure is mapped to a message below.
            if (string.IsNullOrWhiteSpace(dto.Destinatario))
                return BadRequest("El destinatario es requerido");

            // Siempre se regenera el PDF desde la orden (fuente de verdad) — no se confía
            // en bytes enviados por el cliente.
            var orden = await CargarCotizacionCompleta(dto.OrdenId, inquilinoId);
            if (orden == null) return NotFound("No se encontro la cotización");

            // The PDF is rendered from the order graph just loaded, the same way GetPdf renders
            // it.
            var report = new Brimezo.Server.Reportes.PDF_Cotizacion(context, _assetStore);
            var bytesDeArchivo = report.Report(orden);

            // Envío con Mailgun
            var client = new RestClient(_configuration["Mailgun:BaseUrl"]);

            // A missing key returns 503 before any request is sent.
            var apiKey = _configuration["Mailgun:ApiKey"];
            if (string.IsNullOrWhiteSpace(apiKey))
                return StatusCode(StatusCodes.Status503ServiceUnavailable, "El envío de correo no está configurado.");

            // Basic authentication uses the fixed user name "api" with the key as the password.
            client.Authenticator = new HttpBasicAuthenticator("api", apiKey);

            var request = new RestRequest();
            request.AddParameter("domain", "mg.facturacion.example", ParameterType.UrlSegment);
            request.Resource = "mg.facturacion.example/messages";
            request.AddParameter("from", "BrimeZo <facturas@mg.facturacion.example>");
            request.AddParameter("to", dto.Destinatario);
            // The subject and body become empty strings when omitted, and the same defaults are
            // stored in the record.
            request.AddParameter("subject", dto.Asunto ?? "");
            request.AddParameter("text", dto.Mensaje ?? "");
            // The attachment is named by folio, so folio 1532 gives Cotizacion-1532.pdf, the same
            // name GetPdf returns.
            request.AddFile("attachment", bytesDeArchivo, $"Cotizacion-{orden.FolioCotizacion}.pdf");
            request.Method = Method.POST;

            // Execute reports HTTP and connection failures in the response instead of throwing, so
            // success is read from IsSuccessful below.
            var response = client.Execute(request);

            // Built before the result is checked, so its status text can drive the error message.
            // It stores the API's status text and raw response body.
            var nuevoCorreo = new Correo
            {
                Destinatario = dto.Destinatario,
                Asunto = dto.Asunto ?? "",
                Mensaje = dto.Mensaje ?? "",
                Fecha_envio = DateTime.Now,
                Estado_Mensajes = response.StatusDescription,
                Recepcion_mensajes = response.Content?.ToString(),
                InquilinoId = inquilinoId
            };

            // A status description of "BAD REQUEST" is reported as a wrong recipient address. Any
            // other failure shows the status description, then the client error message, then a
            // generic connection text.
            if (!response.IsSuccessful)
            {
                // Si el envío falla no se guarda el correo.
                var detalleError = nuevoCorreo.Estado_Mensajes == "BAD REQUEST"
                    ? "El correo del destinatario es incorrecto"
                    : "No se pudo enviar el correo: " + (response.StatusDescription ?? response.ErrorMessage ?? "error de conexión");
                return BadRequest(detalleError);
            }

            // Reached only after a successful send, so every stored Correo matches a message the
            // API accepted.
            context.Add(nuevoCorreo);
            await context.SaveChangesAsync();

            return nuevoCorreo.CorreoId;
        }

        [HttpGet("pdf/{id:guid}")]
        public async Task<ActionResult<ArchivoMongo>> GetPdf(Guid id)
        {
            // Renders the PDF on each request and returns its bytes with a folio-based file name;
            // nothing is stored.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            if (usuario?.Inquilino == null) return BadRequest("Este usuario no pertenece a ninguna Empresa");

            var orden = await CargarCotizacionCompleta(id, usuario.Inquilino.InquilinoId);

            if (orden == null) return NotFound("No se encontro la cotización");

            var report = new Brimezo.Server.Reportes.PDF_Cotizacion(context, _assetStore);
            return new ArchivoMongo
            {
                NombreArchivo = $"Cotizacion-{orden.FolioCotizacion}.pdf",
                ArchivoEnBytes = report.Report(orden)
            };
        }

        /// <summary>
        /// Loads everything the PDF report reads: client, address, contact, buyer, payment method,
        /// payments with bank accounts and details, cart items with products, and article
        /// transactions with their details. Filtering by tenant makes another tenant's order id
        /// return null, which both callers turn into 404.
        /// </summary>
        private Task<Orden?> CargarCotizacionCompleta(Guid ordenId, Guid inquilinoId)
        {
            return context.Ordenes
                .Include(c => c.Cliente)
                .Include(c => c.Direccion)
                .Include(c => c.Contacto)
                .Include(c => c.Comprador)
                .Include(c => c.MetododePago)
                .Include(c => c.ListaDePagos).ThenInclude(x => x.Pago).ThenInclude(x => x.CuentasBancarias)
                .Include(c => c.ListaDePagos).ThenInclude(x => x.Pago).ThenInclude(x => x.DetalledePagos)
                .Include(c => c.Carrito).ThenInclude(x => x.Articulos).ThenInclude(s => s.Producto)
                .Include(c => c.ListaTransaccionesArticulos).ThenInclude(s => s.TransaccionArticulos).ThenInclude(n => n.DetalleDeTransaccionArticulos)
                .Where(x => x.OrdenId == ordenId && x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();
        }
    }
}
