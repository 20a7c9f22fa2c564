/*
 * Stands in for WAAPI (WhatsApp as a service) under /waapi/api/v1, as WaapiWhatsAppSender and
 * WaapiMediaFetcher call it: POST instances/{id}/client/action/send-message {chatId, message} and
 * POST instances/{id}/client/action/get-message-media {messageId, includeMedia}, both with a Bearer
 * token. Each instance keeps the messages it sent and received. Incoming messages (what a customer
 * would send) are given to POST /waapi/entrantes/{instanceId} {from, body, notifyName,
 * media{mimetype, filename, data}}; like WAAPI, the instance then posts the "message" webhook to
 * Waapi:WebhookUrl ({instanceId} is replaced; default the local server's webhooks/waapi/message),
 * signed in x-waapi-hmac with Waapi:WebhookSecret (default the secret the server's settings give
 * its local account), and serves the attachment through get-message-media.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiciosExternos
{
    public class MensajeWhatsApp
    {
        public string Id { get; set; }
        public string ChatId { get; set; }
        public string De { get; set; }
        public string Para { get; set; }
        public string Texto { get; set; }
        public bool FromMe { get; set; }
        public long Timestamp { get; set; }
        public string Tipo { get; set; }
        public string MimeType { get; set; }
        public string NombreArchivo { get; set; }
        public byte[] Contenido { get; set; }

        public JsonObject Json() => new()
        {
            ["id"] = new JsonObject { ["fromMe"] = FromMe, ["remote"] = ChatId, ["id"] = Id.Split('_').Last(), ["_serialized"] = Id },
            ["from"] = De,
            ["to"] = Para,
            ["body"] = Texto,
            ["type"] = Tipo,
            ["timestamp"] = Timestamp,
            ["fromMe"] = FromMe,
            ["hasMedia"] = Contenido != null,
        };
    }

    public class Waapi
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, MensajeWhatsApp>> instancias = new();

        /// <summary>
        /// Any instance id is served, and its store is made on first use, whereas WAAPI answers
        /// only for instances that exist on the account.
        /// </summary>
        private ConcurrentDictionary<string, MensajeWhatsApp> Mensajes(string instanceId) =>
            instancias.GetOrAdd(instanceId, _ => new());

        private static string NumeroDeInstancia(string instanceId) => $"52000{instanceId}@c.us";

        public static void Mapear(WebApplication app)
        {
            app.MapPost("/waapi/api/v1/instances/{instanceId}/client/action/{accion}",
                async (string instanceId, string accion, HttpRequest request, Waapi waapi) =>
                {
                    // Only the form of the header is checked: any non-empty Bearer token passes,
                    // whereas WAAPI rejects a token it did not issue.
                    if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                        || request.Headers.Authorization.ToString().Length <= "Bearer ".Length)
                        return Results.Json(new JsonObject { ["status"] = "error", ["message"] = "Unauthenticated." }, statusCode: 401);
                    JsonObject cuerpo;
                    try { cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject; }
                    catch (System.Text.Json.JsonException) { cuerpo = null; }
                    if (cuerpo == null) return Fallo(400, "El cuerpo debe ser un objeto JSON.");
                    return accion switch
                    {
                        "send-message" => waapi.Enviar(instanceId, cuerpo),
                        "get-message-media" => waapi.Media(instanceId, cuerpo),
                        _ => Fallo(404, $"Acción desconocida: {accion}"),
                    };
                });

            app.MapPost("/waapi/entrantes/{instanceId}", async (string instanceId, HttpRequest request, Waapi waapi,
                IHttpClientFactory http, IConfiguration configuracion) =>
            {
                var cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject;
                var de = cuerpo?["from"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(de)) return Fallo(400, "Falta from.");
                var chatId = de.Contains('@') ? de : new string(de.Where(char.IsDigit).ToArray()) + "@c.us";
                var media = cuerpo["media"] as JsonObject;
                var mensaje = new MensajeWhatsApp
                {
                    Id = $"false_{chatId}_{Convert.ToHexString(RandomNumberGenerator.GetBytes(10))}",
                    ChatId = chatId,
                    De = chatId,
                    Para = NumeroDeInstancia(instanceId),
                    Texto = cuerpo["body"]?.GetValue<string>() ?? "",
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    Tipo = "chat",
                };
                if (media != null)
                {
                    mensaje.MimeType = media["mimetype"]?.GetValue<string>() ?? "application/octet-stream";
                    mensaje.NombreArchivo = media["filename"]?.GetValue<string>();
                    mensaje.Contenido = Convert.FromBase64String(media["data"]?.GetValue<string>() ?? "");
                    mensaje.Tipo = mensaje.MimeType.StartsWith("image/") ? "image"
                        : mensaje.MimeType.StartsWith("video/") ? "video"
                        : mensaje.MimeType.StartsWith("audio/") ? "audio" : "document";
                }
                waapi.Mensajes(instanceId)[mensaje.Id] = mensaje;

                var datosMensaje = mensaje.Json();
                datosMensaje["_data"] = new JsonObject
                {
                    ["notifyName"] = cuerpo["notifyName"]?.GetValue<string>(),
                    ["mimetype"] = mensaje.MimeType,
                };
                var webhook = new JsonObject
                {
                    ["event"] = "message",
                    ["instanceId"] = instanceId,
                    ["data"] = new JsonObject { ["message"] = datosMensaje },
                }.ToJsonString();

                var resultado = new JsonObject { ["messageId"] = mensaje.Id, ["webhook"] = JsonNode.Parse(webhook) };
                var url = configuracion["Waapi:WebhookUrl"] ?? "http://127.0.0.1:8080/webhooks/waapi/message";
                if (!string.IsNullOrWhiteSpace(url))
                {
                    using var envio = new HttpRequestMessage(HttpMethod.Post, url.Replace("{instanceId}", instanceId))
                    {
                        Content = new StringContent(webhook, Encoding.UTF8, "application/json")
                    };
                    var secreto = configuracion["Waapi:WebhookSecret"] ?? "local-waapi-secret";
                    if (!string.IsNullOrWhiteSpace(secreto))
                        envio.Headers.Add("x-waapi-hmac", Convert.ToHexString(
                            HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), Encoding.UTF8.GetBytes(webhook))).ToLowerInvariant());
                    try
                    {
                        using var respuesta = await http.CreateClient().SendAsync(envio);
                        resultado["webhookStatus"] = (int)respuesta.StatusCode;
                    }
                    catch (HttpRequestException ex) { resultado["webhookError"] = ex.Message; }
                }
                return Results.Json(resultado);
            });
        }

        private IResult Enviar(string instanceId, JsonObject cuerpo)
        {
            var chatId = cuerpo["chatId"]?.GetValue<string>();
            var texto = cuerpo["message"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(chatId) || !(chatId.EndsWith("@c.us") || chatId.EndsWith("@g.us"))
                || chatId.Split('@')[0].Any(c => !char.IsDigit(c) && c != '-'))
                return Fallo(422, "chatId debe tener la forma <número>@c.us.");
            if (string.IsNullOrWhiteSpace(texto)) return Fallo(422, "message es obligatorio.");

            var mensaje = new MensajeWhatsApp
            {
                Id = $"true_{chatId}_{Convert.ToHexString(RandomNumberGenerator.GetBytes(10))}",
                ChatId = chatId,
                De = NumeroDeInstancia(instanceId),
                Para = chatId,
                Texto = texto,
                FromMe = true,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Tipo = "chat",
            };
            // The message is only stored in this instance's memory, and nothing is delivered to
            // WhatsApp as WAAPI would do.
            Mensajes(instanceId)[mensaje.Id] = mensaje;
            return Exito(instanceId, mensaje.Json());
        }

        private IResult Media(string instanceId, JsonObject cuerpo)
        {
            var id = cuerpo["messageId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id) || !Mensajes(instanceId).TryGetValue(id, out var mensaje))
                return Fallo(404, "Mensaje no encontrado.");
            if (mensaje.Contenido == null)
                return Fallo(404, "El mensaje no tiene archivo adjunto.");
            return Exito(instanceId, new JsonObject
            {
                ["media"] = new JsonObject
                {
                    ["mimetype"] = mensaje.MimeType,
                    ["filename"] = mensaje.NombreArchivo,
                    ["data"] = Convert.ToBase64String(mensaje.Contenido),
                }
            });
        }

        private static IResult Exito(string instanceId, JsonObject datos) => Results.Json(new JsonObject
        {
            ["status"] = "success",
            ["data"] = new JsonObject { ["status"] = "success", ["instanceId"] = instanceId, ["data"] = datos },
        });

        private static IResult Fallo(int estado, string mensaje) =>
            Results.Json(new JsonObject { ["status"] = "error", ["message"] = mensaje }, statusCode: estado);
    }
}
