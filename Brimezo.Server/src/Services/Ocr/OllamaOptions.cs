/*
 * Holds the Ollama settings bound through IOptions: server URL, model and per-request limits. The
 * coordinator pings BaseUrl. The classifier and PDF reader apply TimeoutSeconds to their
 * HttpClient. Image requests use NumCtx, while text-only PDF requests use NumCtxTexto.
 */
namespace Brimezo.Server.Services.Ocr
{
    /// <summary>Configuración de Ollama: URL, modelo y parámetros de las peticiones.</summary>
    public class OllamaOptions
    {
        public string BaseUrl { get; set; } = "http://127.0.0.1:11434";
        public string Model { get; set; } = "qwen3.6";
        public int MaxTokens { get; set; } = 1024;
        /// <summary>
        /// Zero or negative leaves each HttpClient's own timeout in place.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;
        /// <summary>Cuánto tiempo el modelo se queda en memoria tras una petición (p. ej. "10m").</summary>
        public string KeepAlive { get; set; } = "10m";

        /// <summary>Lado mayor de la imagen enviada al modelo, en píxeles. 0 o negativo desactiva el
        /// reescalado.</summary>
        public int MaxImageEdge { get; set; } = 1024;

        /// <summary>Ventana de contexto pedida a Ollama en las peticiones con imagen.</summary>
        public int NumCtx { get; set; } = 8192;

        /// <summary>Ventana de contexto pedida a Ollama cuando solo se envía el texto del PDF.</summary>
        public int NumCtxTexto { get; set; } = 16384;
    }
}
