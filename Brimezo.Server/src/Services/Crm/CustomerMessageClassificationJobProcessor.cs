/*
 * Classifies one stored customer interaction inside a Hangfire background job and saves the
 * resulting category. Each run waits on the inference gate shared with OCR, so classification
 * takes its turn with OCR inference. It then loads the row, skips it when missing or already
 * classified, and writes the classifier's result.
 */
using Hangfire;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.Models.Ordenes;
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Services.Crm;

// Sin reintentos automaticos: si falla se registra y queda esperando revision
// manual, en vez de reejecutar inferencia sobre las mismas filas.
public class CustomerMessageClassificationJobProcessor : ICustomerMessageClassificationJobProcessor
{
    private readonly ApplicationDbContext _db;
    private readonly ICustomerMessageClassifier _classifier;
    private readonly ILogger<CustomerMessageClassificationJobProcessor> _logger;

    public CustomerMessageClassificationJobProcessor(
        ApplicationDbContext db,
        ICustomerMessageClassifier classifier,
        ILogger<CustomerMessageClassificationJobProcessor> logger)
    {
        _db = db;
        _classifier = classifier;
        _logger = logger;
    }

    /// <summary>
    /// Attempts = 0 turns off Hangfire's automatic retries for this job.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ProcessAsync(Guid interaccionId)
    {
        // Comparte la compuerta de inferencia con el OCR.
        await OcrInferenceGate.Instancia.WaitAsync();
        try
        {
            var interaccion = await _db.OrdenTrabajoInteracciones.FindAsync(interaccionId);
            // Una interaccion ya catalogada no se vuelve a clasificar.
            if (interaccion is null || interaccion.Categoria.HasValue) return;

            // Categoria is only assigned after the classifier returns, and if classification or
            // saving throws, the stored row stays unclassified.
            interaccion.Categoria = await _classifier.ClassifyAsync(interaccion.Contenido);
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so Hangfire sees the job as completed and
            // nothing runs it again automatically.
            _logger.LogWarning(ex,
                "No se pudo catalogar la interaccion {InteraccionId}", interaccionId);
        }
        finally
        {
            OcrInferenceGate.Instancia.Release();
        }
    }
}
