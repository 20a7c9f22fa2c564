using Brimezo.Server.Services.Ocr;

namespace Brimezo.Server.Services.Crm;

/// <summary>
/// Sección <c>OllamaClasificacionMensajes</c>: el mismo servidor Ollama y parámetros que
/// <see cref="OllamaOptions"/>, con valores propios para un mensaje corto de texto.
/// </summary>
public class CustomerMessageClassifierOptions : OllamaOptions
{
    public CustomerMessageClassifierOptions()
    {
        MaxTokens = 60;
        NumCtx = 2048;
        TimeoutSeconds = 60;
    }
}
