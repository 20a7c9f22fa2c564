/*
 * Stands in for the Mailgun API under /mailgun/v3, as CuentasController, CorreoController and
 * Cotizar2Controller call it through RestSharp with basic auth "api:<key>": POST {domain}/messages
 * (from, to, subject, text or html, attachment files) answers {"id":"<...>","message":"Queued.
 * Thank you."}, or 400 with the reason phrase "BAD REQUEST" for a bad address; GET
 * {domain}/events?message-id= lists the message's events (accepted, then delivered) in the items
 * shape CorreoController reads. The messages are kept in memory, as the local mailbox:
 * GET {domain}/messages lists them with their text, html and attachment names. With
 * Mailgun:ApiKey set, only that key is accepted.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace ServiciosExternos
{
    public class Mailgun
    {
        private class Correo
        {
            public string Id { get; set; }
            public string Dominio { get; set; }
            public string De { get; set; }
            public string[] Para { get; set; }
            public string Asunto { get; set; }
            public string Texto { get; set; }
            public string Html { get; set; }
            public List<string> Adjuntos { get; } = new();
            public List<(string Evento, double Timestamp, string Destinatario)> Eventos { get; } = new();
        }

        private readonly ConcurrentQueue<Correo> correos = new();

        public static void Mapear(WebApplication app)
        {
            app.MapPost("/mailgun/v3/{domain}/messages", async (string domain, HttpContext http, Mailgun mg, IConfiguration conf) =>
            {
                if (!Autorizado(http.Request, conf)) return Results.Text("Forbidden", statusCode: 401);
                var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
                string Campo(string nombre) => form?[nombre].ToString();
                var para = (Campo("to") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                string problema =
                    string.IsNullOrWhiteSpace(Campo("from")) ? "from parameter is missing"
                    : !MailAddress.TryCreate(Campo("from"), out _) ? "from parameter is not a valid address. please check documentation"
                    : para.Length == 0 ? "to parameter is missing"
                    : para.Any(x => !MailAddress.TryCreate(x, out _)) ? "to parameter is not a valid address. please check documentation"
                    : string.IsNullOrEmpty(Campo("text")) && string.IsNullOrEmpty(Campo("html")) ? "Need at least one of 'text' or 'html' parameters specified"
                    : null;
                if (problema != null)
                {
                    http.Response.StatusCode = 400;
                    http.Features.Get<IHttpResponseFeature>().ReasonPhrase = "BAD REQUEST";
                    return Results.Json(new JsonObject { ["message"] = problema }, statusCode: 400);
                }

                var ahora = DateTimeOffset.UtcNow;
                var correo = new Correo
                {
                    Id = $"{ahora:yyyyMMddHHmmss}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}@{domain}",
                    Dominio = domain,
                    De = Campo("from"),
                    Para = para,
                    Asunto = Campo("subject"),
                    Texto = Campo("text"),
                    Html = Campo("html"),
                };
                foreach (var archivo in form.Files.Where(f => f.Name == "attachment"))
                    correo.Adjuntos.Add(archivo.FileName);
                // Aceptado y, como el buzón es este mismo programa, entregado a cada destinatario.
                var segundos = ahora.ToUnixTimeMilliseconds() / 1000.0;
                // Each recipient gets an accepted and a delivered event at the same instant.
                // Mailgun records delivery only later, once the receiving server takes the
                // message, and may record a failure instead.
                foreach (var destinatario in para)
                {
                    correo.Eventos.Add(("accepted", segundos, destinatario));
                    correo.Eventos.Add(("delivered", segundos, destinatario));
                }
                mg.correos.Enqueue(correo);
                return Results.Json(new JsonObject { ["id"] = $"<{correo.Id}>", ["message"] = "Queued. Thank you." });
            });

            app.MapGet("/mailgun/v3/{domain}/events", (string domain, HttpRequest request, Mailgun mg, IConfiguration conf) =>
            {
                if (!Autorizado(request, conf)) return Results.Text("Forbidden", statusCode: 401);
                var id = request.Query["message-id"].ToString().Trim('<', '>');
                var items = new JsonArray();
                foreach (var correo in mg.correos.Where(c => c.Dominio == domain && (id.Length == 0 || c.Id == id)))
                    foreach (var (evento, timestamp, destinatario) in correo.Eventos)
                        items.Add(new JsonObject
                        {
                            ["id"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(correo.Id + evento + destinatario)))[..22],
                            ["event"] = evento,
                            ["timestamp"] = timestamp,
                            ["recipient"] = destinatario,
                            ["message"] = new JsonObject
                            {
                                ["headers"] = new JsonObject
                                {
                                    ["message-id"] = correo.Id, ["from"] = correo.De,
                                    ["to"] = string.Join(", ", correo.Para), ["subject"] = correo.Asunto,
                                },
                            },
                        });
                return Results.Json(new JsonObject { ["items"] = items });
            });

            app.MapGet("/mailgun/v3/{domain}/messages", (string domain, HttpRequest request, Mailgun mg, IConfiguration conf) =>
            {
                if (!Autorizado(request, conf)) return Results.Text("Forbidden", statusCode: 401);
                return Results.Json(new JsonObject
                {
                    ["items"] = new JsonArray(mg.correos.Where(c => c.Dominio == domain).Select(c => (JsonNode)new JsonObject
                    {
                        ["id"] = $"<{c.Id}>", ["from"] = c.De, ["to"] = string.Join(", ", c.Para), ["subject"] = c.Asunto,
                        ["text"] = c.Texto, ["html"] = c.Html,
                        ["attachments"] = new JsonArray(c.Adjuntos.Select(a => (JsonNode)a).ToArray()),
                    }).ToArray()),
                });
            });
        }

        private static bool Autorizado(HttpRequest request, IConfiguration conf)
        {
            var valor = request.Headers.Authorization.ToString();
            if (!valor.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            string credencial;
            try { credencial = Encoding.UTF8.GetString(Convert.FromBase64String(valor[6..].Trim())); }
            catch (FormatException) { return false; }
            var partes = credencial.Split(':', 2);
            // With Mailgun:ApiKey unset, this stub accepts any non-empty key given with user api,
            // whereas Mailgun rejects a key it does not know.
            var clave = conf["Mailgun:ApiKey"];
            return partes.Length == 2 && partes[0] == "api" && partes[1].Length > 0
                && (string.IsNullOrEmpty(clave) || partes[1] == clave);
        }
    }
}
