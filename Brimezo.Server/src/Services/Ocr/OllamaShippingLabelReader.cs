/*
 * Turns a photo of a shipping label into a normalized ShippingLabelResult. The image is shrunk
 * when needed, base64-encoded and posted as a chat request to the configured Ollama endpoint, and
 * the reply is parsed. ReadAsync drives the whole path: it checks configuration and input, then
 * calls ReducirSiHaceFalta, the static PostAsync, ShippingLabelVision.ParseRespuesta and
 * ShippingLabelParser.Normalize in that order. Every failure, whether a validation failure or an
 * exception, comes back as a result built by Fallido rather than being thrown. When a raw reply is
 * available it is attached to that result.
 */
using Microsoft.Extensions.Options;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using SkiaSharp;
using System.Net.Http.Json;
using System.Text.Json;

namespace Brimezo.Server.Services.Ocr;

/// <summary>
/// Lector de etiquetas basado en un modelo de visión servido por Ollama. El modelo y
/// el endpoint se leen de la configuración (<c>Ollama:*</c>), por lo que cambiar de
/// modelo no exige recompilar.
/// </summary>
public class OllamaShippingLabelReader : IShippingLabelReader
{
    private readonly HttpClient _http;
    private readonly OllamaOptions _opts;

    public OllamaShippingLabelReader(HttpClient http, IOptions<OllamaOptions> opts)
    {
        _http = http;
        _opts = opts.Value;
        // The timeout is overridden only when it is positive; zero or a negative value leaves the
        // injected HttpClient's own timeout in place.
        if (_opts.TimeoutSeconds > 0)
            _http.Timeout = TimeSpan.FromSeconds(_opts.TimeoutSeconds);
    }

    /// <summary>
    /// Both BaseUrl and Model must be non-blank, and ReadAsync checks this first, so the fallback
    /// base URL in PostAsync is never reached from ReadAsync.
    /// </summary>
    public bool Configurado => !string.IsNullOrWhiteSpace(_opts.BaseUrl)
        && !string.IsNullOrWhiteSpace(_opts.Model);

    public async Task<ShippingLabelResult?> ReadAsync(byte[] image, string mediaType, CancellationToken ct = default)
    {
        if (!Configurado)
            return Fallido("Ollama (vision) no está configurado en el servidor.");
        if (image == null || image.Length == 0)
            return Fallido("La imagen está vacía.");

        // Declared outside the try so the catch can attach whatever reply arrived before the
        // failure.
        string? responseBody = null;
        try
        {
            // Las fotos de etiqueta modernas pesan varios MB; enviarlas tal cual manda
            // megabytes de base64 sin ningún beneficio, así que se reducen antes.
            var payload = ReducirSiHaceFalta(image);
            var base64 = Convert.ToBase64String(payload);
            var body = ShippingLabelVision.BuildRequestBody(
                _opts.Model, base64, _opts.NumCtx, _opts.MaxTokens, _opts.KeepAlive);

            responseBody = await PostAsync(_http, _opts, body, ct);

            var raw = ShippingLabelVision.ParseRespuesta(responseBody);
            // A reply that parsed to nothing still becomes a failure result carrying the raw body
            // for inspection.
            if (raw is null)
                return Fallido("El modelo no devolvió datos legibles.", responseBody);

            var result = ShippingLabelParser.Normalize(raw);
            // The raw reply stays on a successful result; the job processor reads it for
            // generation stats and treats a blank value as a failure.
            result.RawModelJson = responseBody;
            return result;
        }
        catch (Exception ex)
        {
            // When PostAsync fails on a non-success status, responseBody is still null here, so
            // the body is taken from the AiModelResponseException it threw.
            return Fallido($"No se pudo leer la etiqueta: {ex.Message}",
                responseBody ?? (ex as AiModelResponseException)?.RawModelJson);
        }
    }

    internal static async Task<string> PostAsync(HttpClient http, OllamaOptions opts, object body, CancellationToken ct)
    {
        // A blank BaseUrl falls back to a local default, and trailing slashes are trimmed so
        // appending "/api/chat" never yields a double slash.
        var baseUrl = (string.IsNullOrWhiteSpace(opts.BaseUrl) ? "http://127.0.0.1:11434" : opts.BaseUrl).TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat")
        {
            Content = JsonContent.Create(body)
        };
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check so that error replies can be quoted in the
        // exception.
        var responseBody = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new AiModelResponseException(
                $"Ollama respondió {(int)response.StatusCode}: {Recortar(responseBody)}", responseBody);
        return responseBody;
    }

    /// <summary>
    /// Reduce la imagen cuando su lado mayor excede <c>Ollama:MaxImageEdge</c>; de lo
    /// contrario la devuelve intacta.
    /// </summary>
    private byte[] ReducirSiHaceFalta(byte[] image)
    {
        var maxEdge = _opts.MaxImageEdge;
        // A MaxImageEdge of zero or less turns resizing off entirely.
        if (maxEdge <= 0) return image;

        using var original = SKBitmap.Decode(image);
        if (original is null) return image; // no se pudo decodificar; se manda como vino

        var ladoMayor = Math.Max(original.Width, original.Height);
        if (ladoMayor <= maxEdge) return image; // ya es lo bastante pequeña

        // Example: a 4000×3000 photo with MaxImageEdge 1600 gives escala 0.4 and a 1600×1200
        // result, so the aspect ratio is kept.
        var escala = (double)maxEdge / ladoMayor;
        // Math.Max(1, …) stops a very thin image from rounding a side to zero; for example, 5000×2
        // at 1600 gives 0.64, which is forced up to 1.
        var ancho = Math.Max(1, (int)Math.Round(original.Width * escala));
        var alto = Math.Max(1, (int)Math.Round(original.Height * escala));

        using var reescalada = original.Resize(new SKImageInfo(ancho, alto), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        if (reescalada is null) return image;
        using var imagen = SKImage.FromBitmap(reescalada);
        // A resized image is always re-encoded as JPEG at quality 85, whatever format it arrived
        // in.
        using var jpg = imagen.Encode(SKEncodedImageFormat.Jpeg, 85);
        return jpg.ToArray();
    }

    /// <summary>
    /// Strings of 500 characters or fewer, null and empty strings are returned unchanged.
    /// </summary>
    private static string Recortar(string s) => !string.IsNullOrEmpty(s) && s.Length > 500 ? s[..500] : s;

    /// <summary>
    /// Notes and ErrorMessage both get the same text; the job processor treats a non-empty
    /// ErrorMessage as failure and shows Notes to the user.
    /// </summary>
    private static ShippingLabelResult Fallido(string nota, string? rawModelJson = null) => new ShippingLabelResult
    {
        Kind = ShippingLabelKind.Unknown,
        Carrier = ShippingCarrier.Unknown,
        Notes = nota,
        ErrorMessage = nota,
        RawModelJson = rawModelJson,
    };
}
