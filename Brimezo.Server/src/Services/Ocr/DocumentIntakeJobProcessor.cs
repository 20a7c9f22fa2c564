/*
 * Runs one document-intake request as a Hangfire background job. It waits on the global inference
 * semaphore, loads the request, checks that the stored image belongs to the same tenant, and
 * classifies the image through the audit wrapper. While the model runs, it saves progress every
 * five seconds, then copies the classification onto the request and marks it completed. Any
 * exception marks the request failed with a truncated message instead of propagating, and the
 * semaphore is released in every case. All saves go through one DbContext, so status changes are
 * written in sequence.
 */
using System;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Server.Services.Ocr;

public class DocumentIntakeJobProcessor : IDocumentIntakeJobProcessor
{
    private readonly ApplicationDbContext _db;
    private readonly IDocumentIntakeClassifier _classifier;
    private readonly IAiImageAudit _audit;
    private readonly IImageFileStore _files;

    public DocumentIntakeJobProcessor(ApplicationDbContext db, IDocumentIntakeClassifier classifier, IAiImageAudit audit, IImageFileStore files)
    {
        _db = db;
        _classifier = classifier;
        _audit = audit;
        _files = files;
    }

    /// <summary>
    /// Hangfire retries are off; the catch below handles every exception anyway, so a failure shows
    /// only as the request's Failed status.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ProcessAsync(Guid requestId)
    {
        // El proveedor local procesa una inferencia a la vez; el gancho es global
        // porque la GPU no es un recurso por tenant.
        await OcrInferenceGate.Instancia.WaitAsync();
        DocumentIntakeRequest request = null;
        try
        {
            request = await _db.DocumentIntakeRequests.FindAsync(requestId);
            // Missing and already completed requests are skipped, so re-running a finished job
            // does nothing; this return still releases the gate in finally.
            if (request is null || request.Status == DocumentIntakeStatus.Completed) return;
            request.Status = DocumentIntakeStatus.Processing;
            request.Progress = 12;
            request.Stage = "Recuperando imagen";
            // StartedAtUtc keeps the first start across attempts, while CompletedAtUtc and
            // ErrorMessage are cleared for this run.
            request.StartedAtUtc ??= DateTime.UtcNow;
            request.CompletedAtUtc = null;
            request.ErrorMessage = null;
            request.Attempts++;
            await _db.SaveChangesAsync();

            var image = _files.Get(request.ArchivoId);
            // A missing or empty file, or one owned by another tenant, fails the request before
            // any model call is made.
            if (image?.ArchivoEnBytes is not { Length: > 0 } || image.InquilinoId != request.InquilinoId)
                throw new InvalidOperationException("La imagen almacenada no está disponible.");

            request.Progress = 25;
            request.Stage = "Clasificando con Qwen 3.6";
            await _db.SaveChangesAsync();

            var started = DateTime.UtcNow;
            // The classifier gets a default cancellation token, so nothing here can cancel a
            // classification once it starts.
            var classificationTask = _audit.ClassifyAsync(new AiImageAuditContext
            {
                Imagen = image.ArchivoEnBytes,
                MediaType = request.ContentType,
                InquilinoId = request.InquilinoId,
                UserId = request.UserId,
                Origen = "archivo",
                ArchivoId = request.ArchivoId,
                Flujo = "document-intake",
                SolicitudId = request.Id,
                Intento = request.Attempts
            }, () => _classifier.ClassifyAsync(image.ArchivoEnBytes, request.ContentType, default));

            // Each pass waits up to five seconds; when the delay wins, progress is saved and the
            // loop waits again on the same task.
            while (await Task.WhenAny(classificationTask, Task.Delay(TimeSpan.FromSeconds(5))) != classificationTask)
            {
                var elapsed = DateTime.UtcNow - started;
                // Progress rises 3 points per full five seconds from 25 and is capped at 92: after
                // 17 seconds it is 25 + 3*3 = 34, and after 115 seconds 94 is capped to 92.
                request.Progress = Math.Min(92, 25 + (int)(elapsed.TotalSeconds / 5) * 3);
                request.Stage = $"Clasificando con Qwen 3.6 · {elapsed:mm\\:ss}";
                await _db.SaveChangesAsync();
            }

            // Awaiting the finished task rethrows any classifier exception, which sends control to
            // the catch.
            var classification = await classificationTask;
            ApplyClassification(request, classification);
            request.Status = DocumentIntakeStatus.Completed;
            request.Progress = 100;
            request.Stage = "Clasificado y enrutado";
            request.CompletedAtUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // If the failure came before request was assigned, the request is loaded again so its
            // failed status can still be saved.
            request ??= await _db.DocumentIntakeRequests.FirstOrDefaultAsync(x => x.Id == requestId);
            if (request is not null)
            {
                request.Status = DocumentIntakeStatus.Failed;
                request.Progress = 100;
                request.Stage = "Error de clasificación";
                request.ErrorMessage = Truncate(ex.Message, 2000);
                request.CompletedAtUtc = DateTime.UtcNow;
                await _db.SaveChangesAsync();
            }
        }
        finally
        {
            OcrInferenceGate.Instancia.Release();
        }
    }

    private static void ApplyClassification(DocumentIntakeRequest request, DocumentIntakeClassification classification)
    {
        request.DocumentType = classification.DocumentType;
        request.Confidence = classification.Confidence;
        request.MerchantName = classification.MerchantName;
        request.IssuerRfc = classification.IssuerRfc;
        request.FiscalUuid = classification.FiscalUuid;
        request.DocumentNumber = classification.DocumentNumber;
        request.DocumentDate = classification.DocumentDate;
        request.Total = classification.Total;
        request.Currency = classification.Currency;
        request.RequiresInvoice = classification.RequiresInvoice;
        request.Summary = classification.Summary;
        request.RoutingReason = classification.RoutingReason;
        request.Warnings = classification.Warnings;
        request.SuggestedRoute = classification.SuggestedRoute;
        request.SuggestedRouteLabel = classification.SuggestedRouteLabel;
    }

    /// <summary>
    /// Null values, blank values and values no longer than maxLength come back unchanged; longer
    /// values are cut to maxLength characters.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        !string.IsNullOrWhiteSpace(value) && value.Length > maxLength ? value[..maxLength] : value;
}
