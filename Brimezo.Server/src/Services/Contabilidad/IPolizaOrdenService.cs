/*
 * A per-tenant gate plus two sync actions: ActivaAsync answers whether syncing may go ahead,
 * ErrorDeConfiguracionAsync returns text, and the Sincronizar methods take an order or payment id
 * with the acting userId.
 */
namespace Brimezo.Server.Services.Contabilidad;

/// <summary>
/// Sincroniza con SAT la póliza de venta de una orden y la de un pago a
/// partir de las cuentas configuradas.
/// </summary>
public interface IPolizaOrdenService
{
    /// <summary>
    /// Indica si la orden sí puede enviarse al SAT: la licencia del inquilino
    /// lo tiene contratado, el RFC/régimen de su contabilidad están listos y
    /// hay cuentas configuradas para la empresa de la orden. Lo comprueban los
    /// puentes de sincronización antes de encolar nada.
    /// </summary>
    Task<bool> ActivaAsync(Guid inquilinoId);

    Task<string> ErrorDeConfiguracionAsync(Guid inquilinoId);

    /// <summary>
    /// Tenant and order come as Guid, while the user arrives as a string id.
    /// </summary>
    Task SincronizarOrdenAsync(Guid inquilinoId, Guid ordenId, string userId);

    Task SincronizarPagoAsync(Guid inquilinoId, Guid pagoId, string userId);
}
