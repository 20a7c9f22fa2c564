/*
 * Holds one process-wide semaphore with a single slot, so only one inference runs at a time.
 */
using System.Threading;

namespace Brimezo.Server.Services.Ocr;

// El inferencer procesa una petición a la vez. Todos los servicios que lo
// usan deben entrar por aquí.
public static class OcrInferenceGate
{
    public static readonly SemaphoreSlim Instancia = new(1, 1);
}
