/*
 * Runs one queued label-reading job stored in ShippingLabelOcrJobs. It serializes inference
 * through OcrInferenceGate and skips rows that are finished or owned by another live attempt. It
 * then hands the image to the reader through the audit wrapper. While inference runs, it writes
 * progress and elapsed time to the row every five seconds, so anyone polling the row sees it move.
 * The row ends as Completado, with serialized result JSON and the image cleared, or as Fallido
 * with a message. The gate is released in finally on every path, including the early returns.
 */
using Hangfire;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Observability;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ocr;
using System.Text.Json;

namespace Brimezo.Server.Services.Ocr;

public class ShippingLabelOcrJobProcessor : IShippingLabelOcrJobProcessor
{
    private readonly ApplicationDbContext _db;
    private readonly IShippingLabelReader _reader;
    private readonly IAiImageAudit _audit;

    public ShippingLabelOcrJobProcessor(ApplicationDbContext db, IShippingLabelReader reader, IAiImageAudit audit)
    {
        _db = db;
        _reader = reader;
        _audit = audit;
    }

    /// <summary>
    /// Hangfire retries are off; failures are recorded on the row as Fallido instead.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task ProcessAsync(Guid jobId, PerformContext? context = null)
    {
        // Una sola inferencia a la vez en todo el servidor: el modelo de visión es el
        // cuello de botella.
        await OcrInferenceGate.Instancia.WaitAsync();
        // Declared outside the try so the catch can reuse the tracked entity; if the lookup itself
        // threw, the catch loads the row again.
        ShippingLabelOcrJob? job = null;
        try
        {
            job = await _db.ShippingLabelOcrJobs.FindAsync(jobId);
            // Missing or already completed rows return quietly, and finally still releases the
            // gate.
            if (job == null || job.Status == ShippingLabelOcrJobStatus.Succeeded)
                return;

            var hangfireJobId = context?.BackgroundJob?.Id;
            // The ownership check applies only when both IDs exist, so a run without a Hangfire
            // context or a row without a recorded ID goes ahead.
            if (hangfireJobId != null && !string.IsNullOrEmpty(job.HangfireJobId)
                && job.HangfireJobId != hangfireJobId)
                return; // ya hay otro intento vigente

            // Si otro intento sigue vigente (todavía dentro de la ventana de ejecución),
            // éste no hace nada.
            if (job.Status == ShippingLabelOcrJobStatus.Processing
                && job.StartedAtUtc.HasValue
                && DateTime.UtcNow - job.StartedAtUtc.Value < TimeSpan.FromMinutes(15))
                return;

            job.Status = ShippingLabelOcrJobStatus.Processing;
            job.ProcessedBy = Environment.MachineName;
            job.Progress = 15;
            job.Stage = "Preparando imagen";
            // ??= keeps the first start time when a stale attempt is taken over.
            job.StartedAtUtc ??= DateTime.UtcNow;
            job.CompletedAtUtc = null;
            job.ErrorMessage = null;
            job.Attempts++;
            // This first save makes Procesando visible to pollers before the slow inference
            // begins.
            await _db.SaveChangesAsync();

            job.Progress = 25;
            job.Stage = "Analizando con Qwen 3.6";
            await _db.SaveChangesAsync();

            // La inferencia se ejecuta en segundo plano y se inspecciona por intervalos:
            // aunque no haya texto intermedio (el modelo responde de una vez), el usuario
            // ve avanzar el progreso y el tiempo transcurrido en lugar de un bloqueo mudo.
            var started = DateTime.UtcNow;
            // The reader call is passed to ClassifyAsync as a delegate together with the job's
            // identifiers and attempt number; no cancellation token reaches ReadAsync.
            var inferenceTask = _audit.ClassifyAsync(new AiImageAuditContext
            {
                Imagen = job.ImageData, MediaType = job.MediaType,
                Origen = job.ArchivoId.HasValue ? "archivo" : "base64",
                ArchivoId = job.ArchivoId, Flujo = "shipping-label",
                SolicitudId = job.Id, InquilinoId = job.InquilinoId, UserId = job.UserId,
                Intento = job.Attempts
            }, () => _reader.ReadAsync(job.ImageData, job.MediaType));

            while (!inferenceTask.IsCompleted)
            {
                var delay = Task.Delay(TimeSpan.FromSeconds(5));
                // WhenAny returns as soon as the inference finishes, so the loop never waits out a
                // full five seconds after completion.
                if (await Task.WhenAny(inferenceTask, delay) == inferenceTask) break;
                var elapsed = DateTime.UtcNow - started;
                // Progress rises by 3 every five seconds from 25; at 30 seconds it is 25 + 6×3 =
                // 43, and it reaches the 90 cap at 110 seconds.
                job.Progress = Math.Min(90, 25 + (int)(elapsed.TotalSeconds / 5) * 3);
                job.Stage = $"Analizando con Qwen 3.6 · {elapsed:mm\\:ss}";
                await _db.SaveChangesAsync();
            }

            // Si la tarea falló, el await rethrow y el catch externo lo registra.
            var result = await inferenceTask;
            // The time is measured from just before the task was created, so it covers everything
            // ClassifyAsync does around the read.
            job.InferenceSeconds = Math.Round((DateTime.UtcNow - started).TotalSeconds, 2);

            // Un "resultado" sin error pero sin datos legibles (término de generación
            // inesperado) cae en la misma rama de fallo que una excepción: mensaje
            // claro y Fallido. Nunca Completado contra un "{}" vacío.
            if (result is null || !string.IsNullOrEmpty(result.ErrorMessage)
                || string.IsNullOrWhiteSpace(result.RawModelJson))
            {
                job.Status = ShippingLabelOcrJobStatus.Failed;
                job.Progress = 100;
                job.Stage = "No se pudo procesar";
                // Fallido fills Notes with the reader's failure text, so that text becomes the
                // job's error message.
                job.ErrorMessage = result?.Notes ?? "El modelo local no devolvió un resultado.";
                job.CompletedAtUtc = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                return;
            }

            // Eval stats are read from the raw reply before it is cleared below.
            var stats = OllamaVision.ParseEvalStats(result.RawModelJson);
            job.TokensPerSecond = stats?.TokensPerSecond is { } tps ? Math.Round(tps, 2) : null;
            // Clearing the raw reply keeps the model's full response out of the stored ResultJson.
            result.RawModelJson = null;
            job.ResultJson = JsonSerializer.Serialize(result);
            job.Status = ShippingLabelOcrJobStatus.Succeeded;
            job.Progress = 100;
            job.Stage = "Completado";
            job.CompletedAtUtc = DateTime.UtcNow;
            // Una vez procesada, la imagen ya no se conserva en esta fila.
            job.ImageData = null;
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // If this reload or the save below throws, the exception leaves ProcessAsync, though
            // finally still releases the gate.
            job ??= await _db.ShippingLabelOcrJobs.FindAsync(jobId);
            if (job != null)
            {
                job.Status = ShippingLabelOcrJobStatus.Failed;
                job.Progress = 100;
                job.Stage = "Error";
                // Exception messages are stored cut to 2000 characters.
                job.ErrorMessage = Truncate(ex.Message, 2000);
                job.CompletedAtUtc = DateTime.UtcNow;
                await _db.SaveChangesAsync();
            }
        }
        finally
        {
            // This pairs with the WaitAsync at the top; because the wait sits outside the try, a
            // failed wait never triggers a release.
            OcrInferenceGate.Instancia.Release();
        }
    }

    /// <summary>
    /// Null, whitespace-only and short values are returned unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length > maxLength ? value[..maxLength] : value;
}
