using Microsoft.Extensions.Options;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Crm;

/// <summary>
/// Clasifica el texto de un mensaje de cliente con el modelo de texto de Ollama, usando el
/// prompt y el esquema de <see cref="CustomerMessageCategorization"/>.
/// </summary>
public class OllamaCustomerMessageClassifier : ICustomerMessageClassifier
{
    private readonly HttpClient _http;
    private readonly CustomerMessageClassifierOptions _options;

    public OllamaCustomerMessageClassifier(HttpClient http, IOptions<CustomerMessageClassifierOptions> options)
    {
        _http = http;
        _options = options.Value;
        if (_options.TimeoutSeconds > 0) _http.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
    }

    public async Task<CategoriaInteraccion?> ClassifyAsync(string mensaje, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mensaje)) return null;
        var body = CustomerMessageCategorization.BuildRequestBody(
            _options.Model, mensaje, _options.NumCtx, _options.MaxTokens, _options.KeepAlive);
        var content = await OllamaShippingLabelReader.PostAsync(_http, _options, body, ct);
        return CustomerMessageCategorization.Normalize(CustomerMessageCategorization.ParseResponse(content));
    }
}
