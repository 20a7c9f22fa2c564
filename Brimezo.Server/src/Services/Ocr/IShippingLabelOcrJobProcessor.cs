/*
 * Processes one shipping-label OCR job by id; the Hangfire PerformContext defaults to null when
 * none is supplied.
 */
using Hangfire;
using Hangfire.Server;

namespace Brimezo.Server.Services.Ocr;

public interface IShippingLabelOcrJobProcessor
{
    /// <summary>
    /// Se ejecuta sin reintentos automáticos de Hangfire.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    Task ProcessAsync(Guid jobId, PerformContext? context = null);
}
