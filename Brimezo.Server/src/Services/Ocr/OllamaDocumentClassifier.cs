/*
 * Classifies a scanned document image with the Ollama vision model. It checks the input and
 * configuration, shrinks the image to the configured longest edge, and builds the request with
 * DocumentIntakeVision. It then posts the request through OllamaShippingLabelReader.PostAsync and
 * normalizes the answer. Any failure after Ollama has replied is rethrown as
 * AiModelResponseException, carrying the raw response text.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using SkiaSharp;

namespace Brimezo.Server.Services.Ocr
{
    /// <summary>Implementación del laboratorio de clasificación documental sobre Ollama.</summary>
    public class OllamaDocumentClassifier : IDocumentIntakeClassifier
    {
        private readonly HttpClient _http;
        private readonly OllamaOptions _options;

        public OllamaDocumentClassifier(HttpClient http, IOptions<OllamaOptions> options)
        {
            _http = http;
            _options = options.Value;
            // The timeout is applied to the injected HttpClient. A zero or negative TimeoutSeconds
            // keeps the client's own timeout.
            if (_options.TimeoutSeconds > 0) _http.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
        }

        public async Task<DocumentIntakeClassification> ClassifyAsync(byte[] image, string contentType,
            CancellationToken cancellationToken = default)
        {
            if (image == null || image.Length == 0)
                throw new InvalidOperationException("La imagen está vacía.");
            if (string.IsNullOrWhiteSpace(_options.BaseUrl) || string.IsNullOrWhiteSpace(_options.Model))
                throw new InvalidOperationException("Ollama no está configurado.");

            var payload = ReduceForModel(image);
            var body = DocumentIntakeVision.BuildRequestBody(_options.Model, Convert.ToBase64String(payload),
                _options.NumCtx, _options.MaxTokens, _options.KeepAlive);
            // Failures of the post itself sit outside the try and reach the caller unwrapped. Only
            // parsing and normalizing errors are wrapped with the response content.
            var content = await OllamaShippingLabelReader.PostAsync(_http, _options, body, cancellationToken);
            try
            {
                var raw = DocumentIntakeVision.ParseResponse(content);
                var normalized = DocumentIntakeVision.Normalize(raw)
                    ?? throw new InvalidOperationException("Ollama no devolvió una clasificación válida.");
                // The full raw response is kept on the result next to the normalized fields.
                normalized.RawModelJson = content;
                return normalized;
            }
            catch (Exception ex)
            {
                // Ollama respondió, pero no con una clasificación válida.
                throw new AiModelResponseException(ex.Message, content, ex);
            }
        }

        // Reescala al lado mayor configurado; al recodificar se pierden también los metadatos (EXIF/GPS).
        private byte[] ReduceForModel(byte[] image)
        {
            var maxEdge = _options.MaxImageEdge;
            // The original bytes are returned unchanged when resizing is off or the image already
            // fits, so in those two cases the format and metadata are kept.
            if (maxEdge <= 0) return image;

            using var bitmap = SKBitmap.Decode(image)
                ?? throw new InvalidOperationException("El formato de imagen no se pudo decodificar.");
            // The image must decode even when it turns out not to need resizing, so an undecodable
            // file with MaxImageEdge above 0 throws here.
            var longest = Math.Max(bitmap.Width, bitmap.Height);
            if (longest <= maxEdge) return image;

            // Example: a 3000×2000 image with maxEdge 1024 gives scale 0.3413, so 1024×683.
            // Math.Max keeps a very thin side from rounding down to 0.
            var scale = (double)maxEdge / longest;
            var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
            var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            using var resized = bitmap.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                ?? throw new InvalidOperationException("No se pudo reducir la imagen.");
            using var snapshot = SKImage.FromBitmap(resized);
            // Output is always JPEG at quality 88, whatever the input format was.
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 88);
            return data.ToArray();
        }
    }
}
