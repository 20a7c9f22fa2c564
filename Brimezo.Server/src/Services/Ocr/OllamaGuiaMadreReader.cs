/*
 * Reads a GuiaMadre from a PDF. It extracts the cover-page text with GuiaMadrePdfText, sends only
 * that text to Ollama through GuiaMadreVision, and normalizes the reply with GuiaMadreParser.
 * Expected problems do not throw: an unconfigured server, an empty PDF, a missing text layer, an
 * unreadable reply or any exception during extraction all return a GuiaMadre with ImportesCuadran
 * false and one warning giving the reason.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using Microsoft.Extensions.Options;

namespace Brimezo.Server.Services.Ocr
{
    /// <summary>
    /// Implementación de <see cref="IGuiaMadreReader"/> sobre Ollama: extrae la carátula del PDF como
    /// texto y pide al modelo los datos de la guía. Si el PDF no tiene capa de texto, la guía necesita
    /// captura manual.
    /// </summary>
    public class OllamaGuiaMadreReader : IGuiaMadreReader
    {
        private readonly HttpClient _http;
        private readonly OllamaOptions _opts;

        public OllamaGuiaMadreReader(HttpClient http, IOptions<OllamaOptions> opts)
        {
            _http = http;
            _opts = opts.Value;
            if (_opts.TimeoutSeconds > 0)
                _http.Timeout = TimeSpan.FromSeconds(_opts.TimeoutSeconds);
        }

        /// <summary>
        /// Only BaseUrl is checked. Model is passed to the request body as configured.
        /// </summary>
        public bool Configurado => !string.IsNullOrWhiteSpace(_opts.BaseUrl);

        public async Task<GuiaMadre> ReadAsync(byte[] pdf, CancellationToken ct = default)
        {
            if (!Configurado)
                return Fallida("Ollama no está configurado en el servidor.");
            if (pdf == null || pdf.Length == 0)
                return Fallida("El PDF está vacío.");

            string caratula;
            try { caratula = GuiaMadrePdfText.ExtraerCaratula(pdf); }
            catch (Exception ex) { return Fallida("No se pudo leer el PDF: " + ex.Message); }

            // An empty or whitespace-only cover text is treated as a PDF without a text layer.
            if (string.IsNullOrWhiteSpace(caratula))
                return Fallida("El PDF no tiene capa de texto; esta guía necesita captura manual.");

            try
            {
                // Solo texto: no se envía imagen al modelo, con su propia ventana de contexto.
                var body = GuiaMadreVision.BuildRequestBody(_opts.Model, caratula, _opts.NumCtxTexto, _opts.KeepAlive);
                // Uses the same post helper as the image readers, so the timeout set on this
                // HttpClient applies.
                var content = await OllamaShippingLabelReader.PostAsync(_http, _opts, body, ct);

                var raw = GuiaMadreVision.ParseRespuesta(content);
                if (raw == null)
                    return Fallida("El modelo no devolvió datos legibles de la guía.");

                return GuiaMadreParser.Normalize(raw);
            }
            catch (Exception ex)
            {
                return Fallida("No se pudo extraer la guía: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the failure result. Its single entry in Advertencias is the only place the reason
        /// is reported.
        /// </summary>
        private static GuiaMadre Fallida(string advertencia)
        {
            var guia = new GuiaMadre { ImportesCuadran = false };
            guia.Advertencias.Add(advertencia);
            return guia;
        }
    }
}
