using System.Collections.Concurrent;

namespace Brimezo.Server.Services.MercadoLibre;

/// <summary>
/// Un semáforo por empresa, compartido por todo el proceso: las lecturas-modificaciones de la
/// cuenta de una misma empresa se ejecutan una tras otra.
/// </summary>
public class MercadoLibreAccountLock : IMercadoLibreAccountLock
{
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> Semaforos = new();

    public async Task<IAsyncDisposable> AcquireAsync(Guid tenant, CancellationToken ct)
    {
        var semaforo = Semaforos.GetOrAdd(tenant, _ => new SemaphoreSlim(1, 1));
        await semaforo.WaitAsync(ct);
        return new Liberacion(semaforo);
    }

    private sealed class Liberacion(SemaphoreSlim semaforo) : IAsyncDisposable
    {
        private int liberado;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref liberado, 1) == 0) semaforo.Release();
            return ValueTask.CompletedTask;
        }
    }
}
