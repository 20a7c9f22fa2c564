/*
 * Both calls take the same key-value JSON payload and return a TimbradoResult, one for general
 * execution and one for stamping.
 */
namespace Brimezo.Server.Services.Facturacion;

public interface ITimbradoService
{
    Task<TimbradoResult> EjecutarJsonAsync(IDictionary<string, object> payload, CancellationToken cancellationToken = default);

    Task<TimbradoResult> TimbrarJsonAsync(IDictionary<string, object> payload, CancellationToken cancellationToken = default);
}
