/*
 * Receives gateway webhook posts on a legacy route and a per-account route, and both run through
 * one pipeline. The account comes from the route key or the payload's instance id, and is
 * authenticated by query token or HMAC header when it has a secret. Echoes, non-"@c.us" chats,
 * empty messages and duplicates are acknowledged without storing anything. Each chat maps to one
 * work order through a conversation row, and embedded media is stored before the interaction is
 * saved in a single SaveChangesAsync. Text messages are then queued for classification through
 * Hangfire, and failures answer 503 so the gateway redelivers.
 */
using System.Text.Json;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Embarques;
using Brimezo.Server.Services.Crm;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.Ocr;
using Brimezo.Server.Services.WhatsApp;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.WhatsApp;

/// <summary>
/// Framework authentication is turned off here; the only check is the per-account secret inside
/// ProcesarMensaje, and it runs only when that account has a secret configured.
/// </summary>
[ApiController]
[Route("webhooks/waapi")]
[AllowAnonymous]
public class WaapiWebhookController : ControllerBase
{
    /// <summary>
    /// Shared by the normal path and the DbUpdateException handler, which clears its change tracker
    /// before querying again.
    /// </summary>
    private readonly ApplicationDbContext context;
    /// <summary>
    /// Read once from opts.Value at construction, so the account list is whatever the options held
    /// when this controller was created.
    /// </summary>
    private readonly WaapiOptions _opts;
    private readonly IFolioService _folios;
    private readonly IWaapiMediaFetcher _media;
    private readonly IImageFileStore _archivos;
    private readonly ILogger<WaapiWebhookController> _logger;

    public WaapiWebhookController(
        ApplicationDbContext context,
        IOptions<WaapiOptions> opts,
        IFolioService folios,
        IWaapiMediaFetcher media,
        IImageFileStore archivos,
        ILogger<WaapiWebhookController> logger)
    {
        this.context = context;
        _opts = opts.Value;
        _folios = folios;
        _media = media;
        _archivos = archivos;
        _logger = logger;
    }

    // Compatibilidad con la URL ya configurada con muchas cuentas en el servicio WAAPI.
    // Al no incluir cuentaKey, se resuelve por la instancia incluida en el payload.
    [RequestSizeLimit(24L * 1024 * 1024)]
    [HttpPost("message")]
    public Task<IActionResult> MessageLegacy([FromQuery] string? token)
        => LeerYProcesarMensaje(cuentaKey: null, token);

    // Nueva ruta por cuenta: especifica qué cuenta de cada inquilino recibió el mensaje.
    [RequestSizeLimit(24L * 1024 * 1024)]
    [HttpPost("{cuentaKey}/message")]
    public Task<IActionResult> Message(string cuentaKey, [FromQuery] string? token)
        => LeerYProcesarMensaje(cuentaKey, token);

    /// <summary>
    /// Reads the whole body as a string because the HMAC check needs the exact bytes that were
    /// sent. The JSON is parsed from that same text, so the signature and the payload always agree.
    /// </summary>
    private async Task<IActionResult> LeerYProcesarMensaje(string? cuentaKey, string? token)
    {
        using var reader = new StreamReader(Request.Body);
        var cuerpo = await reader.ReadToEndAsync();

        try
        {
            // The document is disposed when this block ends, so the JsonElement passed down is
            // only valid until ProcesarMensaje finishes; no element may be kept beyond that call.
            using var document = JsonDocument.Parse(cuerpo);
            return await ProcesarMensaje(cuentaKey, document.RootElement, cuerpo, token);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Webhook de WAAPI recibido con JSON invalido");
            return BadRequest();
        }
    }

    private async Task<IActionResult> ProcesarMensaje(
        string? cuentaKey,
        JsonElement payload,
        string cuerpo,
        string? token)
    {
        // An unknown account, or a route key whose instance does not match the payload, ends in
        // 404 before any authentication or database work.
        var cuenta = ResolverCuenta(cuentaKey, payload);
        if (cuenta is null)
        {
            _logger.LogWarning("Webhook de WAAPI recibido para una cuenta no configurada: {CuentaKey}", cuentaKey);
            return NotFound();
        }

        // Either proof is enough: a non-blank query token equal to the secret, or a valid
        // signature in the x-waapi-hmac header. With a blank secret, every request is accepted.
        if (!string.IsNullOrWhiteSpace(cuenta.WebhookSecret))
        {
            var firma = Request.Headers["x-waapi-hmac"].FirstOrDefault();
            var tokenValido = !string.IsNullOrWhiteSpace(token) && token == cuenta.WebhookSecret;
            var firmaValida = WaapiWebhookSecurity.ValidarFirma(cuerpo, firma, cuenta.WebhookSecret);
            if (!tokenValido && !firmaValida)
                return Unauthorized();
        }

        // A missing or empty tenant id is a configuration problem, so it answers 503 and the
        // delivery is not acknowledged.
        if (!Guid.TryParse(cuenta.InquilinoIdDestino, out var destino) || destino == Guid.Empty)
        {
            _logger.LogError(
                "La cuenta WAAPI {CuentaKey} no tiene un InquilinoIdDestino valido",
                cuenta.Key);
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }

        try
        {
            // Payloads without a message element are acknowledged with 200 so the gateway does not
            // keep resending them.
            if (!TryLeerMensaje(payload, out var message))
                return Ok();

            // Ignoramos nuestros propios mensajes salientes (eco).
            if (message.TryGetProperty("fromMe", out var fromMe) && fromMe.ValueKind == JsonValueKind.True)
                return Ok();

            var from = LeerString(message, "from");
            if (string.IsNullOrWhiteSpace(from)) return Ok();

            var cuerpoTexto = LeerString(message, "body");
            var type = LeerString(message, "type");
            var tieneAdjunto = TieneAdjunto(message, type);

            // Sin texto ni adjunto no hay nada que registrar.
            if (string.IsNullOrWhiteSpace(cuerpoTexto) && !tieneAdjunto)
                return Ok();

            // Conservamos el identificador completo de WhatsApp ("@c.us") para contestar al chat
            // correcto. Por eso el número no debe normalizarse dentro de "from".
            if (!from.EndsWith("@c.us", StringComparison.OrdinalIgnoreCase))
                return Ok();

            var numero = SoloDigitos(from);
            var messageId = WaapiMediaFetcher.LeerMessageId(message);
            // These length limits are checked before any write, and a message that fails them is
            // refused with 422 instead of being stored partly.
            if (string.IsNullOrWhiteSpace(messageId) || messageId.Length > 240
                || from.Length > 160
                || string.IsNullOrWhiteSpace(cuenta.InstanceId) || cuenta.InstanceId.Length > 80)
                return UnprocessableEntity("El mensaje requiere identidad externa y conversación completas.");

            // The duplicate key is tenant, instance and external message id. The DbUpdateException
            // handler checks the same three values again.
            var yaExiste = await context.OrdenTrabajoInteracciones.AnyAsync(x =>
                x.OrigenInquilinoId == destino
                && x.WhatsAppInstancia == cuenta.InstanceId
                && x.MensajeExternoId == messageId);
            if (yaExiste)
                return Ok();

            // SingleOrDefaultAsync throws if two rows match, and the general catch turns that into
            // 503.
            var conversacion = await context.WhatsAppConversaciones.SingleOrDefaultAsync(x =>
                x.InquilinoId == destino
                && x.Instancia == cuenta.InstanceId
                && x.ChatId == from);
            // A conversation whose order can no longer be found is treated like a new chat, so a
            // fresh order is created and the existing conversation row is pointed at it.
            OrdenTrabajo? orden = conversacion is null
                ? null
                : await context.OrdenesTrabajo.FindAsync(conversacion.OrdenTrabajoId);
            if (orden is null)
            {
                orden = new OrdenTrabajo
                {
                    OrdenTrabajoId = Guid.NewGuid(),
                    InquilinoId = destino,
                    FechaCreacion = DateTime.Now,
                    Estado = EstadoOrdenTrabajo.Pendiente,
                    Asunto = "WhatsApp entrante",
                    NombreContacto = LeerNotifyName(message),
                    TelefonoContacto = numero
                };
                // The callback returns the tenant's highest folio, or 0 when it has no orders yet.
                // It is handed to the folio service together with the tenant and the entity name.
                orden.Folio = await _folios.SiguienteAsync(
                    destino,
                    nameof(OrdenTrabajo),
                    async () => await context.OrdenesTrabajo
                        .Where(x => x.InquilinoId == destino)
                        .MaxAsync(x => (int?)x.Folio) ?? 0);
                // The order and conversation are only tracked at this point; they are written
                // together with the interaction by the single SaveChangesAsync below.
                context.OrdenesTrabajo.Add(orden);
                if (conversacion is not null)
                    conversacion.OrdenTrabajoId = orden.OrdenTrabajoId;
                else
                    context.WhatsAppConversaciones.Add(new WhatsAppConversacion
                    {
                        Id = Guid.NewGuid(),
                        InquilinoId = destino,
                        Instancia = cuenta.InstanceId,
                        ChatId = from,
                        OrdenTrabajoId = orden.OrdenTrabajoId
                    });
            }

            WaapiMedia? media = null;
            string? descargaError = null;
            if (tieneAdjunto)
            {
                try
                {
                    // Only media embedded in the payload is read here. A temporary
                    // WaapiMediaException is not caught, so it reaches the general handler and
                    // returns 503, which asks the gateway to retry.
                    media = _media.LeerIncrustado(payload, message);
                }
                catch (WaapiMediaException ex) when (!ex.Temporal)
                {
                    // Un archivo que no puede abrirse no debe reenviarse infinitamente.
                    descargaError = ex.Message;
                }
            }

            Guid? archivoId = null;
            // The file is stored before the database save, and its id is recorded on the
            // interaction.
            if (media is not null)
                archivoId = _archivos.SaveWhatsApp(media.Contenido, media.NombreArchivo, destino);

            var interaccionId = Guid.NewGuid();
            // Attachment state rules: a permanent read error gives Fallo, a stored file gives
            // Descargado, an attachment with nothing stored gives Pendiente, and no attachment
            // gives Ninguno. Only Pendiente gets DescargaSiguienteUtc set to now. Fecha falls back
            // to now, while FechaProveedorUtc stays null when there is no timestamp.
            context.OrdenTrabajoInteracciones.Add(new OrdenTrabajoInteraccion
            {
                OrdenTrabajoInteraccionId = interaccionId,
                OrdenTrabajoId = orden.OrdenTrabajoId,
                Fecha = LeerFechaUtc(message) ?? DateTime.UtcNow,
                Canal = CanalInteraccion.WhatsApp,
                Direccion = DireccionInteraccion.Entrante,
                Contenido = !string.IsNullOrWhiteSpace(cuerpoTexto)
                    ? cuerpoTexto
                    : WhatsAppAdjunto.Describir(type, media?.MimeType, media?.NombreArchivo),
                ContactoTelefono = numero,
                ArchivoId = archivoId,
                ArchivoNombre = media?.NombreArchivo,
                ArchivoTipo = media?.MimeType,
                OrigenInquilinoId = destino,
                WhatsAppCuentaKey = cuenta.Key,
                WhatsAppInstancia = cuenta.InstanceId,
                WhatsAppChatId = from,
                MensajeExternoId = messageId,
                FechaProveedorUtc = LeerFechaUtc(message),
                RecibidoUtc = DateTime.UtcNow,
                ModificadoUtc = DateTime.UtcNow,
                DescargaError = descargaError,
                EstadoAdjunto = descargaError is not null ? EstadoAdjuntoWhatsApp.Error
                    : archivoId.HasValue ? EstadoAdjuntoWhatsApp.Disponible
                    : tieneAdjunto ? EstadoAdjuntoWhatsApp.Pendiente : EstadoAdjuntoWhatsApp.Ninguno,
                DescargaSiguienteUtc = descargaError is null && tieneAdjunto && archivoId is null
                    ? DateTime.UtcNow : null,
                ArchivoSha256 = media is null ? null : EmbarqueService.Hash(media.Contenido),
                ArchivoBytes = media?.Contenido.Length,
            });

            await context.SaveChangesAsync();

            // Attachment-only messages are not classified. A queueing failure is only logged, and
            // the response stays 200 because the message is already saved.
            if (!string.IsNullOrWhiteSpace(cuerpoTexto))
            {
                try
                {
                    BackgroundJob.Enqueue<ICustomerMessageClassificationJobProcessor>(
                        service => service.ProcessAsync(interaccionId));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Mensaje guardado; clasificación no encolada");
                }
            }
        }
        catch (DbUpdateException ex)
        {
            // Clearing drops the order, conversation and interaction that failed to save, so the
            // duplicate query below does not try to save them again.
            context.ChangeTracker.Clear();

            // Otra entrega simultánea del mismo mensaje pudo haberlo guardado ya.
            if (TryLeerMensaje(payload, out var mensajeGuardado))
            {
                // The message id is read again from the payload because the locals from the try
                // block are not in scope here.
                var id = WaapiMediaFetcher.LeerMessageId(mensajeGuardado);
                if (!string.IsNullOrEmpty(id) && await context.OrdenTrabajoInteracciones.AnyAsync(x =>
                        x.OrigenInquilinoId == destino
                        && x.WhatsAppInstancia == cuenta.InstanceId
                        && x.MensajeExternoId == id))
                    return Ok();
            }

            _logger.LogError(ex, "Recepción no persistida; WAAPI debe reintentar");
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "No se pudo procesar un mensaje entrante de la cuenta WAAPI {CuentaKey}",
                cuenta.Key);
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }

        return Ok();
    }

    /// <summary>
    /// With a route key, the key must match ignoring case and, if the payload names an instance,
    /// that instance must match too. For example, key "ventas" plus payload instance "77" only
    /// finds the "ventas" account whose InstanceId is "77". Without a key, the first account whose
    /// instance matches ignoring case is used.
    /// </summary>
    private WaapiAccountOptions? ResolverCuenta(string? cuentaKey, JsonElement payload)
    {
        var cuentas = _opts.ObtenerCuentas();
        var instanceId = LeerInstanceId(payload);

        if (!string.IsNullOrWhiteSpace(cuentaKey))
        {
            return cuentas.FirstOrDefault(x =>
                string.Equals(x.Key, cuentaKey, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(instanceId)
                    || x.InstanceId == instanceId));
        }

        if (!string.IsNullOrWhiteSpace(instanceId))
        {
            return cuentas.FirstOrDefault(x =>
                string.Equals(x.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    /// <summary>
    /// Expects whole Unix seconds as a JSON number, e.g. 60 gives 1970-01-01 00:01:00 UTC. String
    /// timestamps and values outside DateTimeOffset's range give null.
    /// </summary>
    internal static DateTime? LeerFechaUtc(JsonElement message)
    {
        if (message.TryGetProperty("timestamp", out var ts)
            && ts.ValueKind == JsonValueKind.Number
            && ts.TryGetInt64(out var unix))
        {
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        return null;
    }

    // WAAPI anida el mensaje real dentro de "data.message"; en otros formatos viene en raíz.
    private static bool TryLeerMensaje(JsonElement payload, out JsonElement message)
    {
        if (payload.TryGetProperty("data", out var data) && data.TryGetProperty("message", out message))
            return true;

        return payload.TryGetProperty("message", out message);
    }

    // WAAPI no usa siempre la misma propiedad: algunos eventos traen instanceId en la raíz
    // y otros dentro de data. También puede llegar como string o number.
    private static string? LeerInstanceId(JsonElement payload)
    {
        var directo = LeerValorComoString(payload, "instanceId");
        if (!string.IsNullOrWhiteSpace(directo))
            return directo;

        if (!payload.TryGetProperty("data", out var data))
            return null;

        return LeerValorComoString(data, "instanceId");
    }

    /// <summary>
    /// Any kind other than string or number, including null and objects, counts as absent.
    /// </summary>
    private static string? LeerValorComoString(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var p))
            return null;

        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString(),
            JsonValueKind.Number => p.GetRawText(),
            _ => null
        };
    }

    // Tipos de mensaje que traen archivo adjunto: imagen, video, audio y nota de voz,
    // documento o sticker.
    private static readonly HashSet<string> TiposConArchivo = new(StringComparer.OrdinalIgnoreCase)
    {
        "image", "video", "audio", "ptt", "document", "sticker"
    };

    /// <summary>
    /// Checks run in order: an explicit true hasMedia, then the trimmed message type, then a
    /// non-blank _data.mimetype. A false hasMedia does not stop the later checks.
    /// </summary>
    internal static bool TieneAdjunto(JsonElement message, string? tipoMensaje)
    {
        // WAAPI puede marcar el adjunto explícitamente con hasMedia; si no, se recurre
        // al tipo de mensaje y al mimetype incluido en _data.
        if (message.TryGetProperty("hasMedia", out var flag) && flag.ValueKind == JsonValueKind.True)
            return true;
        if (!string.IsNullOrWhiteSpace(tipoMensaje) && TiposConArchivo.Contains(tipoMensaje.Trim()))
            return true;

        return message.TryGetProperty("_data", out var data)
            && !string.IsNullOrWhiteSpace(LeerString(data, "mimetype"));
    }

    /// <summary>
    /// Non-string values such as numbers or null give null rather than throwing.
    /// </summary>
    private static string? LeerString(JsonElement obj, string prop)
    {
        return obj.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
    }

    /// <summary>
    /// The display name comes from _data.notifyName and is only used to fill the contact name when
    /// a new order is created.
    /// </summary>
    private static string? LeerNotifyName(JsonElement message)
    {
        return message.TryGetProperty("_data", out var data) ? LeerString(data, "notifyName") : null;
    }

    private static string SoloDigitos(string? s) =>
        string.IsNullOrEmpty(s) ? "" : new string(s.Where(char.IsDigit).ToArray());

    private static string Ultimos(string? s, int n) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s[^n..]);
}
