namespace Brimezo.Server.Services.Facturacion
{
    /// <summary>
    /// Configuración del servicio Multifacturas.
    /// </summary>
    public class MultifacturasOptions
    {
        /// <summary>URL base de la API de Multifacturas.</summary>
        public string BaseUrl { get; set; } = "https://ws.multifacturas.com/api/";
        
        /// <summary>API Key proporcionada por Multifacturas.</summary>
        public string ApiKey { get; set; }
        
        /// <summary>Tiempo de espera en segundos para las llamadas HTTP.</summary>
        public int TimeoutSeconds { get; set; } = 60;
    }
}
