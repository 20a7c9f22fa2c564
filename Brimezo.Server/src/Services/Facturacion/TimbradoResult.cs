/*
 * Holds the outcome of a stamping or operation call: a success flag, code, message, optional UUID
 * and XML bytes, and the raw reply text.
 */
namespace Brimezo.Server.Services.Facturacion;

public class TimbradoResult
{
    public bool Success { get; set; }
    public string? Uuid { get; set; }
    public string? Codigo { get; set; }
    public string? Mensaje { get; set; }
    public byte[]? XmlBytes { get; set; }
    public string? RawResponse { get; set; }

    /// <summary>
    /// Builds a failed result; Uuid and XmlBytes stay null.
    /// </summary>
    public static TimbradoResult Error(string? codigo, string? mensaje, string? rawResponse = null)
    {
        return new TimbradoResult
        {
            Success = false,
            Codigo = codigo,
            Mensaje = mensaje,
            RawResponse = rawResponse
        };
    }
}
