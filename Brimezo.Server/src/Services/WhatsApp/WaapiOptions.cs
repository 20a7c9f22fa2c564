/*
 * Holds the WAAPI settings: base URL, timeout, media limits and per-company accounts.
 * ObtenerCuentas resolves the accounts actually in effect from either the Accounts list or the
 * single-account properties.
 */
namespace Brimezo.Server.Services.WhatsApp;

/// <summary>
/// Configuración de WAAPI (WhatsApp como servicio).
/// </summary>
public class WaapiOptions
{
    /// <summary>URL base de la API de WAAPI. Configurable por si cambia el dominio/versión.</summary>
    public string BaseUrl { get; set; } = "https://waapi.app/api/v1";

    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Entries whose Key, InstanceId, Token and InquilinoIdDestino are all blank are ignored.
    /// </summary>
    public List<WaapiAccountOptions> Accounts { get; set; } = [];

    /// <summary>Compatibilidad con la cuenta única anterior.</summary>
    public string? InstanceId { get; set; }
    public string? Token { get; set; }
    public string? InquilinoIdDestino { get; set; }
    public string? WebhookSecret { get; set; }

    public string MediaAction { get; set; } = "get-message-media";
    public int MaxMediaMegabytes { get; set; } = 15;
    public List<string> MediaDownloadHosts { get; set; } = ["waapi.app"];

    public IReadOnlyList<WaapiAccountOptions> ObtenerCuentas()
    {
        // A null Accounts list is treated as empty.
        var configuradas = Accounts?
            .Where(x => x != null && (!string.IsNullOrWhiteSpace(x.Key) || !string.IsNullOrWhiteSpace(x.InstanceId)
                || !string.IsNullOrWhiteSpace(x.Token) || !string.IsNullOrWhiteSpace(x.InquilinoIdDestino)))
            ?? [];
        var cuentas = configuradas.ToList();
        // Once any entry is configured, only enabled entries are returned, and the single-account
        // properties are ignored. If every configured entry is disabled, the result is empty.
        if (cuentas.Count > 0) return cuentas.Where(x => x.Habilitada).ToList();
        if (string.IsNullOrWhiteSpace(InstanceId) && string.IsNullOrWhiteSpace(Token) && string.IsNullOrWhiteSpace(InquilinoIdDestino))
            return [];
        // A single account built this way always has the key "default" and is always enabled.
        return [new WaapiAccountOptions { Key = "default", Nombre = "WhatsApp", InstanceId = InstanceId!, Token = Token!, InquilinoIdDestino = InquilinoIdDestino!, WebhookSecret = WebhookSecret }];
    }
}

public class WaapiAccountOptions
{
    public string? Key { get; set; }
    public string? Nombre { get; set; }
    public bool Habilitada { get; set; } = true;
    public string? InstanceId { get; set; }
    public string? Token { get; set; }
    public string? InquilinoIdDestino { get; set; }
    public string? WebhookSecret { get; set; }
}
