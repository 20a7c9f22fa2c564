namespace Brimezo.Server.Services.MercadoLibre;

/// <summary>Falla de la integración con el código HTTP que se devuelve al cliente.</summary>
public class MercadoLibreException : Exception
{
    public MercadoLibreException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
