/*
 * Acquires a per-tenant hold; disposing the returned handle, as with await using, releases it.
 */
namespace Brimezo.Server.Services.MercadoLibre;

public interface IMercadoLibreAccountLock
{
    Task<IAsyncDisposable> AcquireAsync(Guid tenant, CancellationToken ct);
}
