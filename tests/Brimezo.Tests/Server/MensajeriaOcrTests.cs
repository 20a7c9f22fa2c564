/*
 * Covers the WhatsApp webhook, outgoing replies, shipments built from received messages, queued
 * label OCR and document intake, all through the HTTP API. Each test signs in the admin of a new
 * company, and where messages are needed it registers a Waapi account for that company in the
 * shared options at run time. Webhook calls are built the way Waapi sends them, signed with an
 * HMAC of the exact body or carrying a query token. Queued jobs are run in-process through their
 * processors, and their status is then read back through the API.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Brimezo.Server.Services.Ocr;
using Brimezo.Server.Services.WhatsApp;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;
using Brimezo.Shared.Models.Ocr;
using Brimezo.Shared.Models.Ordenes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Brimezo.Tests.Server;

/// <summary>
/// Work orders fed by the WhatsApp webhook, shipments built from those messages, shipping-label OCR and smart
/// document intake, through the server against the Waapi and Ollama stand-ins (127.0.0.1:5099). Hangfire runs no
/// server in the tests, so the queued jobs are run here through the processors Hangfire would call.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class MensajeriaOcrTests(ServidorFixture servidor)
{
    /// <summary>
    /// A base64 PNG, sent as is in the OCR request and decoded to bytes for the webhook and intake
    /// uploads.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    [Fact]
    public async Task UnWhatsAppEntranteAbreUnaOrdenEnLaBandejaYLaRespuestaSalePorWaapi()
    {
        var (http, cuenta) = await ClienteConCuentaAsync();
        // The first message from a chat opens a work order; the signature uses the account's own
        // webhook secret.
        var entrada = await WebhookAsync(http, cuenta, Mensaje("5215511112222@c.us", "Necesito recoger un paquete"), cuenta.WebhookSecret);
        Assert.Equal(HttpStatusCode.OK, entrada.StatusCode);

        var conversacion = Assert.Single((await http.GetFromJsonAsync<List<WhatsAppConversacionDTO>>("api/OrdenTrabajo/whatsapp/conversaciones"))!);
        // The phone number is the chat id without its @c.us suffix.
        Assert.Equal("5215511112222", conversacion.Telefono);
        // The contact name comes from notifyName in the message's _data.
        Assert.Equal("Cliente", conversacion.ContactoNombre);

        // The reply names the account by its key, so it goes out through that account.
        var respuesta = await http.PostAsJsonAsync("api/OrdenTrabajo/whatsapp", new EnviarWhatsAppOrdenTrabajoDTO
        {
            OrdenTrabajoId = conversacion.OrdenTrabajoId, CuentaKey = cuenta.Key, Telefono = conversacion.Telefono, Mensaje = "Pasamos mañana",
        });
        Assert.Equal(HttpStatusCode.NoContent, respuesta.StatusCode);
        var orden = await http.GetFromJsonAsync<OrdenTrabajo>($"api/OrdenTrabajo/{conversacion.OrdenTrabajoId}");
        // The expected order puts the outgoing reply before the incoming message that came first.
        Assert.Equal([DireccionInteraccion.Saliente, DireccionInteraccion.Entrante], orden!.Interacciones!.Select(x => x.Direccion));
    }

    [Fact]
    public async Task ElWebhookSinTokenNiFirmaValidaSeRechazaYUnReenvioNoSeGuardaDosVeces()
    {
        var (http, cuenta) = await ClienteConCuentaAsync();
        var mensaje = Mensaje("5215599998888@c.us", "Hola");
        // A signature made with the wrong secret is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await WebhookAsync(http, cuenta, mensaje, "otro-secreto")).StatusCode);
        // With no signature header, a wrong token in the query string is refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await WebhookAsync(http, cuenta, mensaje, null, token: "otro-secreto")).StatusCode);

        // The right token in the query string is accepted without a signature.
        Assert.Equal(HttpStatusCode.OK, (await WebhookAsync(http, cuenta, mensaje, null, token: cuenta.WebhookSecret)).StatusCode);
        // The same message object, so the same message id; the signed resend is accepted but not
        // stored again.
        Assert.Equal(HttpStatusCode.OK, (await WebhookAsync(http, cuenta, mensaje, cuenta.WebhookSecret)).StatusCode);
        var conversacion = Assert.Single((await http.GetFromJsonAsync<List<WhatsAppConversacionDTO>>("api/OrdenTrabajo/whatsapp/conversaciones"))!);
        Assert.Equal(1, conversacion.TotalMensajes);
    }

    [Fact]
    public async Task UnEmbarqueSeArmaDeLaGuiaYLaEtiquetaQueMandoElClienteYSusMensajesQuedanVinculados()
    {
        var (http, cuenta) = await ClienteConCuentaAsync();
        var constructor = new PdfDocumentBuilder();
        // An A4 page (595 x 842 points) whose only content is the waybill number, in Helvetica
        // near the top.
        constructor.AddPage(595, 842).AddText("GUIA MADRE 7788990011", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 780), constructor.AddStandard14Font(Standard14Font.Helvetica));
        // A PDF document with an empty caption, from the same chat as the image that follows.
        await WebhookAsync(http, cuenta, Mensaje("5215544443333@c.us", "", "application/pdf", constructor.Build()), cuenta.WebhookSecret);
        await WebhookAsync(http, cuenta, Mensaje("5215544443333@c.us", "", "image/png", Convert.FromBase64String(Png)), cuenta.WebhookSecret);
        // Both messages come from one chat, so they land on a single work order.
        var ordenId = Assert.Single((await http.GetFromJsonAsync<List<WhatsAppConversacionDTO>>("api/OrdenTrabajo/whatsapp/conversaciones"))!).OrdenTrabajoId;
        var mensajes = (await http.GetFromJsonAsync<OrdenTrabajo>($"api/OrdenTrabajo/{ordenId}"))!.Interacciones!;
        var guia = mensajes.Single(x => x.ArchivoTipo == "application/pdf").OrdenTrabajoInteraccionId;
        var etiqueta = mensajes.Single(x => x.ArchivoTipo == "image/png").OrdenTrabajoInteraccionId;

        var analisis = await (await http.PostAsJsonAsync("api/embarques/desde-mensajes/analizar", new AnalizarEmbarqueMensajesDTO
        {
            GuiaInteraccionId = guia, InteraccionIds = [guia, etiqueta], EtiquetaInteraccionIds = [etiqueta],
        })).Content.ReadFromJsonAsync<EmbarqueAnalisisDTO>();
        // One piece of evidence for each message analysed: the waybill and the label.
        Assert.Equal(2, analisis!.Evidencias.Count);

        // Each call gives a new operation id but the same analysis and links, so the second save
        // tries to reuse the same messages.
        EmbarqueRevisionDTO Revision() => new()
        {
            OperacionId = Guid.NewGuid(), AnalisisId = analisis.AnalisisId, Tipo = "Importación", Paqueteria = "Estafeta", Proveedor = "Proveedor Uno",
            CodigoRastreo = "7788990011", Vinculos = [new() { InteraccionId = guia, Rol = TipoArchivoEmbarque.Guia }, new() { InteraccionId = etiqueta, Rol = TipoArchivoEmbarque.Etiqueta }],
        };
        var guardado = await http.PostAsJsonAsync("api/embarques", Revision());
        Assert.True(guardado.IsSuccessStatusCode, await guardado.Content.ReadAsStringAsync());
        var ficha = await guardado.Content.ReadFromJsonAsync<EmbarqueFichaDTO>();
        var orden = await http.GetFromJsonAsync<OrdenTrabajo>($"api/OrdenTrabajo/{ordenId}");
        // Every interaction of the work order now points at the saved shipment.
        Assert.All(orden!.Interacciones!, x => Assert.Equal(ficha!.Embarque!.Id, x.Embarque?.Id));

        // A message already in one shipment can't go into a second one.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("api/embarques", Revision())).StatusCode);
    }

    [Fact]
    public async Task UnaEtiquetaEncoladaSeLeeEnLaColaDeLaMaquinaYQuedaCompletada()
    {
        var http = await ClienteAsync();
        // The endpoint only queues the job and answers 202 with its id.
        var creado = await http.PostAsJsonAsync("api/tools/shipping-label/jobs", new OcrLabelRequestDTO { ImageBase64 = Png, MediaType = "image/png" });
        Assert.Equal(HttpStatusCode.Accepted, creado.StatusCode);
        var id = (await creado.Content.ReadFromJsonAsync<ShippingLabelOcrJobCreatedDTO>())!.JobId;

        using (var alcance = servidor.Services.CreateScope())
            await alcance.ServiceProvider.GetRequiredService<IShippingLabelOcrJobProcessor>().ProcessAsync(id);
        var trabajo = await http.GetFromJsonAsync<ShippingLabelOcrJobDTO>($"api/tools/shipping-label/jobs/{id}");
        Assert.Equal(ShippingLabelOcrJobStatus.Succeeded, trabajo!.Status);
        // The job records the machine that processed it.
        Assert.Equal(Environment.MachineName, trabajo.ProcessedBy);
        Assert.NotNull(trabajo.Result);
    }

    [Fact]
    public async Task UnDocumentoSubidoSeClasificaEnSegundoPlanoYUnoQueNoEsImagenSeRechaza()
    {
        var http = await ClienteAsync();
        // A plain-text file is refused before anything is queued.
        var noImagen = await http.PostAsJsonAsync("api/document-intake", new DocumentIntakeUploadDTO { FileName = "nota.txt", ContentType = "text/plain", Content = Encoding.UTF8.GetBytes("hola") });
        Assert.Equal(HttpStatusCode.BadRequest, noImagen.StatusCode);

        var subida = await http.PostAsJsonAsync("api/document-intake", new DocumentIntakeUploadDTO { FileName = "ticket.png", ContentType = "image/png", Content = Convert.FromBase64String(Png) });
        Assert.Equal(HttpStatusCode.Accepted, subida.StatusCode);
        var id = (await subida.Content.ReadFromJsonAsync<DocumentIntakeCreatedDTO>())!.RequestId;
        using (var alcance = servidor.Services.CreateScope())
            await alcance.ServiceProvider.GetRequiredService<IDocumentIntakeJobProcessor>().ProcessAsync(id);
        var solicitud = await http.GetFromJsonAsync<DocumentIntakeItemDTO>($"api/document-intake/{id}");
        Assert.Equal(DocumentIntakeStatus.Completed, solicitud!.Status);
        // A completed request has a suggested route.
        Assert.False(string.IsNullOrEmpty(solicitud.SuggestedRoute));
    }

    private async Task<HttpClient> ClienteAsync()
    {
        // Only the token is needed here; the company id is discarded.
        var (_, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>A signed-in admin of a fresh company, and a Waapi account of that company on the stand-in.</summary>
    private async Task<(HttpClient, WaapiAccountOptions)> ClienteConCuentaAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        // Key, instance id and webhook secret are unique to this company, so accounts added by
        // other tests don't match its webhooks.
        var cuenta = new WaapiAccountOptions
        {
            Key = "pruebas-" + empresa.ToString("N")[..8], Nombre = "WhatsApp", InstanceId = Random.Shared.Next(100000, 999999).ToString(),
            Token = "token-pruebas", InquilinoIdDestino = empresa.ToString(), WebhookSecret = "secreto-" + empresa.ToString("N"),
        };
        // Adds to the list inside the options singleton, so every later request sees the account;
        // the lock serialises writers to that shared list.
        lock (servidor) servidor.Services.GetRequiredService<IOptions<WaapiOptions>>().Value.Accounts.Add(cuenta);
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return (http, cuenta);
    }

    /// <summary>A customer's message as Waapi's "message" event carries it.</summary>
    private static JsonObject Mensaje(string chat, string texto, string tipo = null, byte[] archivo = null) => new()
    {
        ["id"] = new JsonObject { ["_serialized"] = $"false_{chat}_{Guid.NewGuid():N}" },
        ["from"] = chat,
        ["body"] = texto,
        ["type"] = archivo == null ? "chat" : "document",
        ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["hasMedia"] = archivo != null,
        ["_data"] = new JsonObject { ["notifyName"] = "Cliente" },
        ["media"] = archivo == null ? null : new JsonObject { ["mimetype"] = tipo, ["data"] = Convert.ToBase64String(archivo) },
    };

    /// <summary>
    /// Sends a Waapi "message" event to the account's webhook, optionally signed with secreto and
    /// optionally carrying token in the query string.
    /// </summary>
    private static Task<HttpResponseMessage> WebhookAsync(HttpClient http, WaapiAccountOptions cuenta, JsonObject mensaje, string secreto, string token = null)
    {
        // DeepClone is needed because a JsonNode can have only one parent and the same message
        // object is sent more than once.
        string cuerpo = new JsonObject { ["event"] = "message", ["instanceId"] = cuenta.InstanceId, ["data"] = new JsonObject { ["message"] = mensaje.DeepClone() } }.ToJsonString();
        var envio = new HttpRequestMessage(HttpMethod.Post, $"webhooks/waapi/{cuenta.Key}/message" + (token == null ? "" : "?token=" + token))
        {
            Content = new StringContent(cuerpo, Encoding.UTF8, "application/json"),
        };
        // The signature is the upper-case hex HMAC-SHA256 of the exact body string, keyed with the
        // secret, so it covers the bytes actually sent.
        if (secreto != null)
            envio.Headers.Add("x-waapi-hmac", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), Encoding.UTF8.GetBytes(cuerpo))));
        return http.SendAsync(envio);
    }
}
