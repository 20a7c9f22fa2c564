/*
 * Wraps an AI image classification call so that every outcome, whether a result or an exception,
 * is written as one audit record to a store; the shown store is MongoDB. ClassifyAsync runs the
 * classifier and keeps its result or exception. Its finally block passes both to TryRecordAsync,
 * which builds the context, works out success and error text from the result type, and inserts the
 * document. The caller always gets the classifier's own result or exception, because audit
 * failures are only logged. RecordFailureAsync records an error without running any classifier.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using Brimezo.Server.Contexts;
using Brimezo.Server.Models.Ocr;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Server.Services.Ocr;

/// <summary>
/// Metadata stored next to the image in each audit record; Intento starts at 1 and is copied as the
/// attempt number.
/// </summary>
public class AiImageAuditContext
{
    public byte[] Imagen { get; set; }
    public string MediaType { get; set; }
    public Guid? InquilinoId { get; set; }
    public string UserId { get; set; }
    public string Origen { get; set; }
    public Guid? ArchivoId { get; set; }
    public string Flujo { get; set; }
    public Guid? SolicitudId { get; set; }
    public int Intento { get; set; } = 1;
}

public class MongoAiImageAuditStore : IAiImageAuditStore
{
    /// <summary>
    /// Opens a new MongoDbContext for each insert and passes no insert options.
    /// </summary>
    public Task InsertAsync(AiImageClasificacion document, CancellationToken cancellationToken) =>
        new MongoDbContext().AiImages.InsertOneAsync(document, null, cancellationToken);
}

public class AiImageAudit : IAiImageAudit
{
    /// <summary>
    /// Enums in the serialized result are written as their names, not as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IAiImageAuditStore _store;
    private readonly ILogger<AiImageAudit> _logger;

    public AiImageAudit(IAiImageAuditStore store, ILogger<AiImageAudit> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Wraps an already built context in a factory that ignores the cancellation token.
    /// </summary>
    public Task<T> ClassifyAsync<T>(AiImageAuditContext context, Func<Task<T>> classify) where T : class =>
        ClassifyAsync<T>(_ => Task.FromResult(context), classify);

    /// <summary>
    /// The context factory runs only after the classifier finishes, inside TryRecordAsync, under
    /// that method's time limit.
    /// </summary>
    public async Task<T> ClassifyAsync<T>(Func<CancellationToken, Task<AiImageAuditContext>> contextFactory, Func<Task<T>> classify) where T : class
    {
        T result = null;
        Exception error = null;
        try
        {
            result = await classify();
            return result;
        }
        catch (Exception ex)
        {
            error = ex;
            throw;
        }
        finally
        {
            // Because this runs in finally, a record is written both when classify returns and
            // when it throws; TryRecordAsync never throws, so the original exception still
            // propagates.
            await TryRecordAsync(contextFactory, result, error);
        }
    }

    public Task RecordFailureAsync(AiImageAuditContext context, Exception error) =>
        TryRecordAsync(_ => Task.FromResult(context), null, error);

    // La consulta al contexto puede seguir pendiente mientras hace cancelación. La cancelación
    // del documento entrante no debe perder la imagen ni el resultado auditable del modelo.
    private async Task TryRecordAsync(Func<CancellationToken, Task<AiImageAuditContext>> contextFactory,
                                      object result, Exception error)
    {
        AiImageAuditContext context = null;
        try
        {
            // One five-second budget covers both building the context and the insert; when it runs
            // out, the operation is canceled and the catch logs a warning.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            context = await contextFactory(cancellation.Token);
            var shippingResult = result as Brimezo.Shared.DTOs.ShippingLabelResult;
            var documentResult = result as DocumentIntakeClassification;
            // Success needs no exception plus either a ShippingLabelResult with no error message
            // and a known Kind, or a DocumentIntakeClassification with a known DocumentType; any
            // other result type counts as failure.
            var exitoso = error is null && (shippingResult is not null
                ? string.IsNullOrEmpty(shippingResult.ErrorMessage) && shippingResult.Kind != ShippingLabelKind.Unknown
                : documentResult is not null && documentResult.DocumentType != DocumentIntakeType.Unknown);
            var errorMessage = error?.Message ?? shippingResult?.ErrorMessage;
            // With no result, an anonymous object holding the error message is stored instead,
            // plus the raw model JSON when the error is AiModelResponseException, so Resultado is
            // never empty.
            var resultado = result ?? new { ErrorMessage = errorMessage ?? "El modelo no devolvió una clasificación.", RawModelJson = (error as AiModelResponseException)?.RawModelJson };
            await _store.InsertAsync(new AiImageClasificacion
            {
                Imagen = context.Imagen,
                MediaType = context.MediaType,
                Carrier = shippingResult?.Carrier.ToString(),
                Kind = shippingResult?.Kind.ToString() ?? documentResult?.DocumentType.ToString() ?? nameof(DocumentIntakeType.Unknown),
                Resultado = BsonDocument.Parse(JsonSerializer.Serialize(resultado, resultado.GetType(), JsonOptions)),
                Exitoso = exitoso,
                Error = errorMessage,
                InquilinoId = context.InquilinoId,
                UserId = context.UserId,
                Origen = context.Origen,
                ArchivoId = context.ArchivoId,
                Flujo = context.Flujo,
                SolicitudId = context.SolicitudId,
                Intento = context.Intento
            }, cancellation.Token);
        }
        catch (Exception ex)
        {
            // context is still null if the factory itself failed, which is why the fields are read
            // with null-conditional access.
            _logger.LogWarning(ex, "No se pudo guardar la auditoría en AI_Images. Flujo {Flujo}, solicitud {SolicitudId}",
                context?.Flujo, context?.SolicitudId);
        }
    }
}
