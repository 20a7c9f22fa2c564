/*
 * Runs an operation inside a database transaction under the context's execution strategy, so a
 * transient failure reruns the whole operation with a new transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace Brimezo.Server.Helpers;

public static class TransaccionResiliente
{
    /// <summary>
    /// Uses the provider's default isolation level.
    /// </summary>
    public static Task<T> EjecutarAsync<T>(
        DbContext context,
        Func<IDbContextTransaction, Task<T>> operacion,
        bool limpiarSeguimientoEnReintento = true)
        => EjecutarAsync(context, null, operacion, limpiarSeguimientoEnReintento);

    public static async Task<T> EjecutarAsync<T>(
        DbContext context,
        IsolationLevel? nivelAislamiento,
        Func<IDbContextTransaction, Task<T>> operacion,
        bool limpiarSeguimientoEnReintento = true)
    {
        var estrategia = context.Database.CreateExecutionStrategy();
        var primerIntento = true;

        return await estrategia.ExecuteAsync(async () =>
        {
            // The flag lives in the closure; clearing tracked entities on retries stops changes
            // from a failed attempt from being saved again.
            if (!primerIntento && limpiarSeguimientoEnReintento)
            {
                context.ChangeTracker.Clear();
            }

            primerIntento = false;

            var tx = nivelAislamiento is null
                ? await context.Database.BeginTransactionAsync()
                : await context.Database.BeginTransactionAsync(nivelAislamiento.Value);

            try
            {
                // The operation must commit through tx itself; disposing an uncommitted
                // transaction rolls it back.
                return await operacion(tx);
            }
            finally
            {
                if (tx is not null)
                {
                    await tx.DisposeAsync();
                }
            }
        });
    }
}
