/*
 * Posts a dictionary payload to an external invoice-stamping service as a form field and turns the
 * JSON reply into a TimbradoResult. Both public methods share EnviarJsonAsync for transport and
 * differ only in the parser: ParseResponse also demands a UUID and XML on success, while
 * ParseOperationResponse reads only code and message. Both parsers find fields through GetString,
 * which accepts several spellings, any letter case and nesting under a data object.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Brimezo.Server.Services.Facturacion;

public class MultifacturasRestTimbradoService : ITimbradoService
{
    /// <summary>
    /// Shared by every call; null-valued properties of objects inside the payload are left out of
    /// the JSON that is sent.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly MultifacturasOptions _options;

    public MultifacturasRestTimbradoService(
        HttpClient httpClient,
        IOptions<MultifacturasOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;

        // A blank BaseUrl leaves BaseAddress as the injected client has it, and requests post to
        // an empty relative URI, so a base address must come from one source or the other.
        if (!string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            _httpClient.BaseAddress = new Uri(_options.BaseUrl);
        }

        // Zero or a negative value keeps the client's existing timeout.
        if (_options.TimeoutSeconds > 0)
        {
            _httpClient.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
        }
    }

    /// <summary>
    /// Stamps an invoice: a non-success HTTP status becomes an error, and any other reply goes
    /// through ParseResponse, which requires a UUID and XML on success.
    /// </summary>
    public async Task<TimbradoResult> TimbrarJsonAsync(IDictionary<string, object> payload, CancellationToken cancellationToken = default)
    {
        var (success, statusCode, raw) = await EnviarJsonAsync(payload, cancellationToken);
        if (!success)
        {
            // A 500 reply with body B gives Codigo "500", with Mensaje and RawResponse both set to
            // B.
            return TimbradoResult.Error(statusCode, raw, raw);
        }

        return ParseResponse(raw);
    }

    /// <summary>
    /// Uses the same transport for service operations that return no invoice, so success depends
    /// only on the code or status field.
    /// </summary>
    public async Task<TimbradoResult> EjecutarJsonAsync(IDictionary<string, object> payload, CancellationToken cancellationToken = default)
    {
        var (success, statusCode, raw) = await EnviarJsonAsync(payload, cancellationToken);
        if (!success)
        {
            return TimbradoResult.Error(statusCode, raw, raw);
        }

        return ParseOperationResponse(raw);
    }

    /// <summary>
    /// Returns the numeric HTTP status as text along with the body; exceptions from serialization
    /// or SendAsync, including timeouts and cancellation, reach the caller.
    /// </summary>
    private async Task<(bool Success, string StatusCode, string Raw)> EnviarJsonAsync(IDictionary<string, object> payload, CancellationToken cancellationToken)
    {
        var jsonPayload = JsonSerializer.Serialize(payload, JsonOptions);

        using var request = new HttpRequestMessage(HttpMethod.Post, string.Empty);
        request.Headers.UserAgent.ParseAdd("Brimezo-Multifacturas-REST");
        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            request.Headers.TryAddWithoutValidation("APIKEY", _options.ApiKey);
        }

        // The payload travels as the form-urlencoded fields modo=JSON and json=<serialized
        // dictionary>, not as a JSON request body.
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["modo"] = "JSON",
            ["json"] = jsonPayload
        });

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so error replies keep their text in the result.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return (false, ((int)response.StatusCode).ToString(), raw);
        }
        return (true, ((int)response.StatusCode).ToString(), raw);
    }

    /// <summary>
    /// Unlike ParseResponse, this method treats any reply that is not JSON as INVALID_JSON, even
    /// when it looks like XML.
    /// </summary>
    private static TimbradoResult ParseOperationResponse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return TimbradoResult.Error("EMPTY", "Respuesta vacia del servicio Multifacturas.");
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var codigo = GetString(root, "codigo_mf_numero", "Codigo_MF_Numero", "codigo", "code", "mf_valor");
            var mensaje = GetString(root, "codigo_mf_texto", "Codigo_MF_Texto", "mensaje", "message", "mf_texto");
            // The call succeeded when the code reads "0" or status is "success" in any letter
            // case; a numeric {"codigo_mf_numero":0} also counts, because numbers come back as
            // their raw text "0".
            var success = string.Equals(codigo, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(GetString(root, "status"), "success", StringComparison.OrdinalIgnoreCase);

            return new TimbradoResult
            {
                Success = success,
                Codigo = codigo,
                Mensaje = mensaje,
                RawResponse = raw
            };
        }
        catch (JsonException)
        {
            return TimbradoResult.Error("INVALID_JSON", "Respuesta no valida del servicio Multifacturas.", raw);
        }
    }

    private static TimbradoResult ParseResponse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return TimbradoResult.Error("EMPTY", "Respuesta vacia del servicio de timbrado.");
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            var codigo = GetString(root, "codigo_mf_numero", "Codigo_MF_Numero", "codigo", "code", "mf_valor");
            var mensaje = GetString(root, "codigo_mf_texto", "Codigo_MF_Texto", "mensaje", "message", "mf_texto");
            var uuid = GetString(root, "uuid", "UUID");
            var xmlBytes = GetXmlBytes(root);
            var success = string.Equals(codigo, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(GetString(root, "status"), "success", StringComparison.OrdinalIgnoreCase);

            // A claimed success without both a UUID and non-empty XML is turned into a failure:
            // {"status":"success"} alone gives Codigo INVALID_RESPONSE, while a code of "0" keeps
            // "0".
            if (success && (string.IsNullOrWhiteSpace(uuid) || xmlBytes == null || xmlBytes.Length == 0))
            {
                return TimbradoResult.Error(
                    codigo ?? "INVALID_RESPONSE",
                    "El servicio respondio exitosamente, pero no incluyo UUID o XML timbrado.",
                    raw);
            }

            return new TimbradoResult
            {
                Success = success,
                Codigo = codigo,
                Mensaje = mensaje,
                Uuid = uuid,
                XmlBytes = xmlBytes,
                RawResponse = raw
            };
        }
        catch (JsonException)
        {
            // A reply that is not JSON but starts with '<' after any leading whitespace is taken
            // as the stamped XML itself, and counts as a success with no UUID or code.
            if (raw.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                return new TimbradoResult
                {
                    Success = true,
                    XmlBytes = Encoding.UTF8.GetBytes(raw),
                    RawResponse = raw
                };
            }

            return TimbradoResult.Error("INVALID_JSON", "Respuesta no valida del servicio de timbrado.", raw);
        }
    }

    /// <summary>
    /// Tries each name at the top level first, in the order given, and searches a data object only
    /// when none of them matched; the first match wins even if its value is empty.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGetProperty(element, name, out var property))
            {
                return ToStringValue(property);
            }
        }

        if (TryGetProperty(element, "data", out var dataProperty))
        {
            foreach (var name in names)
            {
                if (TryGetProperty(dataProperty, name, out var property))
                {
                    return ToStringValue(property);
                }
            }
        }

        return null;
    }

    private static byte[]? GetXmlBytes(JsonElement root)
    {
        // The names are tried in this order, each one also under data; a blank or undecodable
        // value moves on to the next name.
        var xmlNames = new[] { "archivo_xml", "xml", "XML", "cfdi", "archivo", "file_xml" };
        foreach (var name in xmlNames)
        {
            var raw = GetString(root, name);
            var bytes = DecodeXml(raw);
            if (bytes != null)
            {
                return bytes;
            }
        }

        return null;
    }

    private static byte[]? DecodeXml(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // Text starting with '<' is literal XML and is returned as UTF-8 bytes; anything else is
        // read as base64, and invalid base64 gives null instead of throwing.
        if (text.StartsWith("<", StringComparison.Ordinal))
        {
            return Encoding.UTF8.GetBytes(text);
        }

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement property)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in element.EnumerateObject())
            {
                // Matches the first property in document order, ignoring case; an element that is
                // not an object never matches.
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    property = item.Value;
                    return true;
                }
            }
        }

        property = default;
        return false;
    }

    /// <summary>
    /// Strings are unquoted, numbers keep their exact text, booleans become lowercase words, and
    /// any other kind gives its raw JSON text.
    /// </summary>
    private static string? ToStringValue(JsonElement property)
    {
        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => property.GetRawText()
        };
    }
}
