/*
 * Sends email through the Mailgun HTTP API and keeps a per-tenant record of each message and its
 * delivery status. Post optionally attaches a stored file found by id in the shared MongoDB
 * context, sends the message, and saves the Correo only when Mailgun answers OK, keeping the raw
 * response body. The paged Get later parses the message id out of that stored body, asks Mailgun's
 * events endpoint about it, and advances the status to delivered or opened before saving. Every
 * action first resolves the signed-in user's tenant and limits reads and writes to it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Correos;
using MongoDB.Driver;
using System.Net;
using SkiaSharp;
using Brimezo.Shared.Models;
using System.Web;
using RestSharp.Authenticators;
using RestSharp;

namespace Brimezo.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class CorreoController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<CorreoController> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Because the field is static, it is created once and shared by all requests and instances of
    /// the controller.
    /// </summary>
    private static MongoDbContext mongo = new MongoDbContext();

    public CorreoController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<CorreoController> logger,
        IConfiguration configuration)
    {
        this.context = context;
        _userManager = userManager;
        _logger = logger;
        _configuration = configuration;
    }

    [HttpPost]
    public async Task<ActionResult<Guid>> Post(Correo correo)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users
            .Where(x => x.Id == user.Id)
            .Include(x => x.Inquilino)
            .FirstOrDefault();
        var lista = mongo.Archivos.Find(x => x.ArchivoId == correo.ArchivoId).FirstOrDefault();
        string nombreimagen = "";
        string nombreArchivo = "";
        string zip = "";
        string extension = "";
        // These buffers are only sent when the matching file name below has been set.
        byte[] archivo = new byte[10];
        byte[] pdf = new byte[10];
        byte[] xml = new byte[10];
        if (lista != null)
        {
            // The extension is the text after the last dot, lower-cased, so "Foto.PNG" gives "png"
            // and a name with no dot yields the whole name.
            extension = lista.NombreArchivo.ToString().Split('.').Last().ToLowerInvariant();
            if (extension == "jpg" || extension == "jpeg" || extension == "png")
            {
                nombreimagen = lista.NombreArchivo;
                var archivoImagen = ArchivosRepositorio.ObtenerArchivoPorNombre(nombreimagen);
                archivo = archivoImagen.ArchivoEnBytes;
            }
            else
            {
                // For any other extension, both names take the stored file name and the bytes are
                // read from the file repository under it.
                nombreArchivo = lista.NombreArchivo;
                zip = lista.NombreArchivo;
                var archivoPdf = ArchivosRepositorio.ObtenerArchivoPorNombre(nombreArchivo);
                var archivoXml = ArchivosRepositorio.ObtenerArchivoPorNombre(zip);
                pdf = archivoPdf.ArchivoEnBytes;
                xml = archivoXml.ArchivoEnBytes;
            }

        }
        // The base URL comes from configuration, falling back to the public Mailgun v3 endpoint;
        // the API key is sent as the basic-auth password with user "api".
        var client = new RestClient(_configuration["Mailgun:BaseUrl"] ?? "https://api.mailgun.net/v3");
        client.Authenticator =
            new HttpBasicAuthenticator("api",
                                      MailgunConfiguration.ApiKey(_configuration));
        var request = new RestRequest();

        request.AddParameter("domain",
                           "mg.brimezo.example", ParameterType.UrlSegment);
        request.Resource = "mg.brimezo.example/messages";
        request.AddParameter("from", "BrimeZo <facturas@mg.brimezo.example>");
        request.AddParameter("to", correo.Destinatario);
        request.AddParameter("subject", correo.Asunto);
        request.AddParameter("text", correo.Mensaje);
        // Attachments are added only for names set above, so a message without a matching stored
        // file goes out as plain text.
        if (nombreArchivo != "") request.AddFile("attachment", pdf, nombreArchivo);
        if (zip != "") request.AddFile("attachment", xml, zip);
        if (nombreimagen != "") request.AddFile("attachment", archivo, nombreimagen);

        request.Method = Method.POST;
        // The call is synchronous; its status description and raw body are copied onto the Correo
        // before the status checks.
        IRestResponse response = client.Execute(request);

        correo.Fecha_envio = DateTime.Now;
        correo.Estado_Mensajes = response.StatusDescription;
        correo.Recepcion_mensajes = response.Content.ToString();
        correo.InquilinoId = usercontodo.Inquilino.InquilinoId;

        // A "BAD REQUEST" status description is reported as a wrong recipient address and nothing
        // is saved.
        if (correo.Estado_Mensajes == "BAD REQUEST")
        {
            string mensaje = $"El correo del destinatario es incorrecto";
            return BadRequest(mensaje);

        }
        // Only an "OK" answer stores the record; any other status description returns 502 Bad
        // Gateway without saving.
        if (correo.Estado_Mensajes == "OK")
        {
            context.Add(correo);
            await context.SaveChangesAsync();
        }
        else
        {
            return StatusCode((int)HttpStatusCode.BadGateway, "No se pudo enviar el correo");
        }
        return correo.CorreoId;
    }

    [HttpGet]
    public async Task<ActionResult<List<Correo>>> Get([FromQuery] PaginacionDTO paginacion)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users
        .Where(x => x.Id == user.Id)
        .Include(x => x.Inquilino)
        .FirstOrDefault();
        var queryable = context.Correos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId).AsQueryable();
        // Pagination headers are written from the full tenant-filtered query before the page
        // itself is taken.
        await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
        var listado = await queryable.Paginar(paginacion).ToListAsync();
        var client = new RestClient(_configuration["Mailgun:BaseUrl"] ?? "https://api.mailgun.net/v3");
        client.Authenticator =
            new HttpBasicAuthenticator("api",
                                      MailgunConfiguration.ApiKey(_configuration));

        foreach (var item in listado)
        {
            // Only records still at "OK" or "delivered" are refreshed; records already "opened" or
            // in any other state keep their stored status.
            if ((item.Estado_Mensajes == "OK" || item.Estado_Mensajes == "delivered") &&
                item.Estado_Mensajes != "failed" &&
                item.Estado_Mensajes != "opened")
            {
                var request = new RestRequest();
                request.Resource = "mg.brimezo.example/events";
                // Recepcion_mensajes holds the JSON body Mailgun returned at send time; its "id"
                // field, minus the surrounding angle brackets, is the message-id filter for the
                // events query.
                string IdMessage = JObject.Parse(item.Recepcion_mensajes)["id"].ToString();
                IdMessage = IdMessage.Trim(new[] { '<', '>' });
                request.AddParameter("message-id", IdMessage);
                request.Method = Method.GET;
                IRestResponse response = client.Execute(request);
                var content = response.Content;
                eventResponse resultado = JsonConvert.DeserializeObject<eventResponse>(content);
                foreach (Item evento in resultado.items)
                {
                    // Once a message is marked opened, later events in the list are ignored: for
                    // events delivered, opened, delivered the final state is opened with the
                    // opened event's timestamp.
                    if (item.Estado_Mensajes != "opened")
                    {
                        switch (evento.evento)
                        {
                            case "delivered":
                                item.Estado_Mensajes = "delivered";
                                item.Hora_evento = evento.timestamp;
                                _logger.LogDebug("Correo {CorreoId} actualizado a {Estado} con marca de tiempo {Timestamp}", item.CorreoId, item.Estado_Mensajes, evento.timestamp);
                                break;

                            case "opened":
                                item.Estado_Mensajes = "opened";
                                item.Hora_evento = evento.timestamp;
                                _logger.LogDebug("Correo {CorreoId} actualizado a {Estado} con marca de tiempo {Timestamp}", item.CorreoId, item.Estado_Mensajes, evento.timestamp);
                                break;

                            // Other event types leave the status and timestamp unchanged.
                            default:

                                break;
                        }
                    }
                }
                // Marked for update here and saved in one batch after the loop, so the returned
                // page already carries the refreshed statuses.
                context.Update(item);
            }
        }
        await context.SaveChangesAsync();
        return listado;
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<Correo>> Get(Guid id)
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var usercontodo = context.Users
        .Where(x => x.Id == user.Id)
        .Include(x => x.Inquilino)
        .FirstOrDefault();
        var inquilinoId = usercontodo.Inquilino.InquilinoId;
        // The tenant filter means another tenant's message id yields 404 rather than the record.
        var correo = await context.Correos
            .FirstOrDefaultAsync(x => x.CorreoId == id && x.InquilinoId == inquilinoId);
        if (correo == null)
        {
            return NotFound();
        }
        return correo;
    }
}
