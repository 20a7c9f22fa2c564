/*
 * Sends text messages through WAAPI from an account that belongs to the requesting tenant.
 * Accounts come from WaapiOptions.ObtenerCuentas and are then narrowed to those with a key, an
 * instance, a token and a non-empty tenant GUID. Sending picks an account, normalizes the phone
 * number into a chat identifier and POSTs to the instance's send-message action. Every outcome,
 * including network errors and timeouts, is returned as an ok flag with a message instead of an
 * exception.
 */
using Microsoft.Extensions.Options;

namespace Brimezo.Server.Services.WhatsApp;

/// <summary>Cuenta seleccionable para el envío de un mensaje.</summary>
public class WhatsAppAccountInfo
{
    public string? Key { get; set; }
    public string? Nombre { get; set; }
}

/// <summary>
/// Envío de mensajes por WhatsApp vía WAAPI (waapi.app).
/// </summary>
public class WaapiWhatsAppSender : IWhatsAppSender
{
    private readonly HttpClient _http;
    private readonly WaapiOptions _opts;

    public WaapiWhatsAppSender(HttpClient http, IOptions<WaapiOptions> opts)
    {
        _http = http;
        _opts = opts.Value;
        // A value of zero or less leaves the HttpClient's existing timeout unchanged.
        if (_opts.TimeoutSeconds > 0)
            _http.Timeout = TimeSpan.FromSeconds(_opts.TimeoutSeconds);
    }

    /// <summary>
    /// True when any usable account exists, for any tenant.
    /// </summary>
    public bool Configurado => CuentasConfiguradas().Count > 0;

    public IReadOnlyList<WhatsAppAccountInfo> ObtenerCuentas(Guid inquilinoId)
        => CuentasConfiguradas()
            .Where(x => PerteneceAInquilino(x, inquilinoId))
            .Select(x => new WhatsAppAccountInfo { Key = x.Key, Nombre = string.IsNullOrWhiteSpace(x.Nombre) ? x.Key : x.Nombre })
            .ToList();

    /// <summary>Envía un mensaje vía POST. Devuelve (ok, respuesta o mensaje de error).</summary>
    public async Task<(bool, string)> EnviarTextoAsync(Guid inquilinoId, string? cuentaKey, string telefono, string mensaje, CancellationToken ct = default)
    {
        var cuentas = CuentasConfiguradas()
            .Where(x => PerteneceAInquilino(x, inquilinoId))
            .ToList();
        WaapiAccountOptions? cuenta;
        if (!string.IsNullOrWhiteSpace(cuentaKey))
        {
            // The key comparison ignores case. A key that belongs to another tenant counts as
            // unavailable.
            cuenta = cuentas.FirstOrDefault(x => string.Equals(x.Key, cuentaKey, StringComparison.OrdinalIgnoreCase));
            if (cuenta == null) return (false, "La cuenta de WhatsApp seleccionada no está disponible para esta empresa");
        }
        else if (cuentas.Count == 1)
        {
            cuenta = cuentas[0];
        }
        else
        {
            // Without a key, sending proceeds only when the tenant has exactly one account; with
            // several, the caller must choose one.
            return cuentas.Count == 0
                ? (false, "WhatsApp (WAAPI) no está configurado para esta empresa")
                : (false, "Selecciona la cuenta de WhatsApp desde la que se enviará el mensaje");
        }

        var chatId = NormalizarChatId(telefono);
        if (chatId == null) return (false, "El teléfono del cliente no es válido");

        // A blank BaseUrl falls back to the default, and a trailing slash is trimmed so the path
        // does not get a double slash.
        var baseUrl = (string.IsNullOrWhiteSpace(_opts.BaseUrl) ? "https://waapi.app/api/v1" : _opts.BaseUrl).TrimEnd('/');
        var url = baseUrl + "/instances/" + cuenta.InstanceId + "/client/action/send-message";

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cuenta.Token);
        request.Content = System.Net.Http.Json.JsonContent.Create(new { chatId, message = mensaje });

        try
        {
            using var response = await _http.SendAsync(request, ct);
            // The body is read before the status check so that error responses include WAAPI's
            // text.
            var contenido = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return (false, $"WAAPI respondió {(int)response.StatusCode}: {contenido}");
            return (true, contenido);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This catch handles timeouts, where the caller's token was not cancelled. If the
            // caller does cancel, the filter fails and the general catch below reports it.
            return (false, "WAAPI no respondió antes de que terminara el tiempo de espera");
        }
        catch (Exception ex)
        {
            return (false, "No se pudo contactar a WAAPI: " + ex.Message);
        }
    }

    /// <summary>
    /// An account whose InquilinoIdDestino is missing, not a GUID, or Guid.Empty is dropped.
    /// </summary>
    private List<WaapiAccountOptions> CuentasConfiguradas()
        => _opts.ObtenerCuentas()
            .Where(x => !string.IsNullOrWhiteSpace(x.Key)
                && !string.IsNullOrWhiteSpace(x.InstanceId)
                && !string.IsNullOrWhiteSpace(x.Token)
                && Guid.TryParse(x.InquilinoIdDestino, out var idEmpresa)
                && idEmpresa != Guid.Empty)
            .ToList();

    /// <summary>
    /// An unparsable tenant identifier never matches.
    /// </summary>
    private static bool PerteneceAInquilino(WaapiAccountOptions cuenta, Guid inquilinoId)
        => Guid.TryParse(cuenta.InquilinoIdDestino, out var tenant) && tenant == inquilinoId;

    /// <summary>
    /// WAAPI espera chatId en formato "número@c.us" (número completo con código de país, sin espacios).
    /// El sistema almacena celulares de México sin código de país; aquí los normalizamos.
    /// </summary>
    internal static string? NormalizarChatId(string? telefono)
    {
        if (string.IsNullOrWhiteSpace(telefono)) return null;

        var digitos = new string(telefono.Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return null;

        // Example: "0052 55 1234 5678" becomes 525512345678, 12 digits, which is left as it is.
        if (digitos.StartsWith("00")) digitos = digitos[2..];   // prefijo internacional 00

        if (digitos.Length == 10)                              // celular mexicano sin código de país
            digitos = "52" + digitos;

        return digitos + "@c.us";
    }
}
