namespace Brimezo.Server.Services.MercadoLibre;

/// <summary>Sección <c>MercadoLibre</c> de la configuración (aplicación registrada en DevCenter).</summary>
public class MercadoLibreOptions
{
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? RedirectUri { get; set; }

    /// <summary>Página de autorización (OAuth) a la que se envía al usuario.</summary>
    public string AuthorizationUrl { get; set; } = "https://auth.mercadolibre.com.mx/authorization";

    /// <summary>Raíz del API REST; en este equipo apunta al servicio local que la sustituye.</summary>
    public string ApiBaseUrl { get; set; } = "https://api.mercadolibre.com/";

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(ClientSecret)
        && !string.IsNullOrWhiteSpace(RedirectUri);
}
