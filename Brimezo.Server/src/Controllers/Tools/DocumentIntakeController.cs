/*
 * Checks incoming image bytes, stores them through the file store, records a tracking row and
 * hands only that row's Id to a background job. Every read and write goes through OwnedRequests,
 * which matches rows on the caller's user id and the tenant id that GetOwnerAsync looks up. Upload
 * and Retry follow the same order: commit the row, enqueue the job, then save the job id in a
 * second save, marking the row Failed if enqueueing throws. Listing, detail and download read
 * untracked copies, while Retry and delete load tracked entities so their edits can be saved.
 */
using System.Security.Claims;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Server.Controllers.Tools;

[ApiController]
[Route("api/document-intake")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class DocumentIntakeController : ControllerBase
{
    /// <summary>
    /// Limit on the decoded image bytes, 10,485,760, enforced in Validate; the request size limit
    /// on Upload adds 5 MB on top.
    /// </summary>
    private const int MaxImageBytes = 10 * 1024 * 1024;

    /// <summary>
    /// UserId stays null when the token has no identity claim; InquilinoId stays null when there is
    /// no claim, no matching user row or no linked tenant.
    /// </summary>
    private class Owner
    {
        public string? UserId { get; set; }
        public Guid? InquilinoId { get; set; }
    }

    private readonly ApplicationDbContext _db;
    private readonly IBackgroundJobClient _backgroundJobs;
    private readonly IAiImageAudit _audit;
    /// <summary>
    /// Holds the image bytes; each request row points to its image only through ArchivoId.
    /// </summary>
    private readonly IImageFileStore _files;
    private readonly ILogger<DocumentIntakeController> _logger;

    public DocumentIntakeController(
        ApplicationDbContext db,
        IBackgroundJobClient backgroundJobs,
        IAiImageAudit audit,
        IImageFileStore files,
        ILogger<DocumentIntakeController> logger)
    {
        _db = db;
        _backgroundJobs = backgroundJobs;
        _audit = audit;
        _files = files;
        _logger = logger;
    }

    /// <summary>
    /// With System.Text.Json the byte array arrives as a base64 string, which is about a third
    /// larger than the raw bytes: a 10 MB image becomes roughly 13.3 MB of text, still under the 15
    /// MB body limit.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(MaxImageBytes + 5 * 1024 * 1024)]
    public async Task<ActionResult<DocumentIntakeCreatedDTO>> Upload([FromBody] DocumentIntakeUploadDTO dto, CancellationToken cancellationToken)
    {
        // Validation runs before any database or file work, so rejected input leaves nothing
        // behind.
        var validationError = Validate(dto);
        if (validationError is not null) return BadRequest(validationError);

        var owner = await GetOwnerAsync(cancellationToken);
        // Upload is the only action that also requires a tenant, because the image is stored under
        // it.
        if (owner.UserId is null || owner.InquilinoId is null) return Unauthorized();

        // Drops any directory part before the name is stored or sent back on download, e.g.
        // "a/b/recibo.jpg" becomes "recibo.jpg".
        var safeName = Path.GetFileName(dto.FileName);
        if (safeName.Length > 260) return BadRequest("El nombre de la imagen excede 260 caracteres.");

        // These three values tell the catch block how far the sequence got: whether an image
        // exists, whether an entity was built, and whether its row was committed.
        var archivoId = Guid.Empty;
        DocumentIntakeRequest? request = null;
        var registered = false;
        try
        {
            // The image is saved first because the new row needs the returned ArchivoId.
            archivoId = _files.Save(dto.Content, safeName, owner.InquilinoId.Value);

            request = new DocumentIntakeRequest
            {
                Id = Guid.NewGuid(),
                UserId = owner.UserId,
                InquilinoId = owner.InquilinoId,
                ArchivoId = archivoId,
                FileName = safeName,
                ContentType = NormalizeContentType(dto.ContentType, dto.Content),
                SizeBytes = dto.Content.LongLength,
                Status = DocumentIntakeStatus.Queued,
                Progress = 5,
                Stage = "Imagen almacenada · en cola",
                DocumentType = DocumentIntakeType.Unknown,
                CreatedAtUtc = DateTime.UtcNow
            };
            _db.DocumentIntakeRequests.Add(request);
            // The job receives only the request Id, so the row is committed before anything is
            // enqueued.
            await _db.SaveChangesAsync(cancellationToken);
            // Set only after the first save succeeds; from here on a failure leaves a visible
            // Failed row rather than removing data.
            registered = true;

            // El ID de Hangfire se persiste en un segundo paso, una vez registrada la solicitud.
            request.HangfireJobId = _backgroundJobs.Enqueue<IDocumentIntakeJobProcessor>(
                processor => processor.ProcessAsync(request.Id));
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "No se pudo registrar la imagen para clasificación. Solicitud {RequestId}", request?.Id);
            // ArchivoId is sent as null when the store never returned an id, so the audit only
            // points at an image that was actually saved.
            await _audit.RecordFailureAsync(new AiImageAuditContext
            {
                Imagen = dto.Content,
                MediaType = NormalizeContentType(dto.ContentType, dto.Content),
                ArchivoId = archivoId == Guid.Empty ? (Guid?)null : archivoId,
                InquilinoId = owner.InquilinoId,
                UserId = owner.UserId,
                Origen = "base64",
                Flujo = "document-intake",
                SolicitudId = request?.Id,
                Intento = 0
            }, ex);

            try
            {
                if (registered)
                {
                    // Con la solicitud ya confirmada, el fallo queda registrado en vez de
                    // abandonarla.
                    request!.Status = DocumentIntakeStatus.Failed;
                    // Uses CancellationToken.None when saving so a cancelled client request still
                    // leaves the failure recorded.
                    request.Progress = 100;
                    request.Stage = "No se pudo encolar";
                    request.ErrorMessage = Truncate(ex.Message, 2000);
                    request.CompletedAtUtc = DateTime.UtcNow;
                    await _db.SaveChangesAsync(CancellationToken.None);
                }
                else
                {
                    // Nada quedó confirmado: se descarta la entrada y se elimina la imagen.
                    if (request is not null) _db.Entry(request).State = EntityState.Detached;
                    if (archivoId != Guid.Empty) _files.Delete(archivoId);
                }
            }
            catch (Exception cleanupError)
            {
                _logger.LogWarning(cleanupError, "No se pudo guardar el estado del fallo o limpiar la imagen. Archivo {ArchivoId}", archivoId);
            }

            // Both cleanup paths end in the same 500 response; the caller never gets a request id
            // it could query.
            return StatusCode(StatusCodes.Status500InternalServerError, "La imagen no pudo registrarse para clasificación.");
        }

        return Accepted(new DocumentIntakeCreatedDTO
        {
            RequestId = request.Id,
            ArchivoId = request.ArchivoId,
            Status = request.Status
        });
    }

    [HttpGet]
    public async Task<ActionResult<DocumentIntakeDashboardDTO>> GetRequests([FromQuery] int top = 20, CancellationToken cancellationToken = default)
    {
        var owner = await GetOwnerAsync(cancellationToken);
        if (owner.UserId is null) return Unauthorized();
        // Keeps the page size between 1 and 100, e.g. top=0 becomes 1 and top=500 becomes 100.
        top = Math.Clamp(top, 1, 100);

        // The same untracked query feeds two database round trips: counts over every owned
        // request, then only the newest top rows.
        var requests = OwnedRequests(owner).AsNoTracking();
        // GroupBy yields only statuses that occur, so a status with no rows is missing from the
        // dictionary and Count reports it as 0.
        var counts = await requests
            .GroupBy(x => x.Status)
            .Select(group => new { Status = group.Key, Count = group.Count() })
            .ToDictionaryAsync(x => x.Status, x => x.Count, cancellationToken);

        var items = await requests
            .OrderByDescending(x => x.CreatedAtUtc)
            .Take(top)
            .ToListAsync(cancellationToken);

        // Total is the sum of every group, not just of the four named fields.
        return new DocumentIntakeDashboardDTO
        {
            Total = counts.Values.Sum(),
            Queued = Count(counts, DocumentIntakeStatus.Queued),
            Processing = Count(counts, DocumentIntakeStatus.Processing),
            Completed = Count(counts, DocumentIntakeStatus.Completed),
            Failed = Count(counts, DocumentIntakeStatus.Failed),
            Requests = items.Select(ToDto).ToList()
        };
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<DocumentIntakeItemDTO>> GetRequest(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);
        if (owner.UserId is null) return Unauthorized();

        var request = await OwnedRequests(owner)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        // A request owned by another user or tenant is filtered out by the query and gets the same
        // 404 as a missing id.
        return request is null ? NotFound() : ToDto(request);
    }

    // Visualización del comprobante original. El mismo filtro por solicitud y por
    // inquilino impide abrir comprobantes ajenos.
    [HttpGet("{id:guid}/file")]
    public async Task<IActionResult> GetFile(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);
        if (owner.UserId is null) return Unauthorized();

        var request = await OwnedRequests(owner)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (request is null) return NotFound();

        var archivo = _files.Get(request.ArchivoId);
        // The stored file's own tenant must match the request's tenant; a missing file and a
        // mismatch both answer 404.
        if (archivo?.ArchivoEnBytes is null || archivo.InquilinoId != request.InquilinoId) return NotFound();

        // Passing a download name makes the response an attachment under the stored file name; a
        // null content type falls back to a generic binary type.
        return File(archivo.ArchivoEnBytes, request.ContentType ?? "application/octet-stream", request.FileName);
    }

    [HttpPost("{id:guid}/retry")]
    public async Task<ActionResult<DocumentIntakeCreatedDTO>> Retry(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);
        if (owner.UserId is null) return Unauthorized();

        // Loaded with tracking so the reset and later edits are saved by SaveChanges.
        var request = await OwnedRequests(owner).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (request is null) return NotFound();
        // Only Completed or Failed requests can be retried, which keeps a second job from running
        // on an active request.
        if (request.Status is DocumentIntakeStatus.Queued or DocumentIntakeStatus.Processing)
            return BadRequest("La solicitud ya está activa.");

        // Checked before the reset so a missing image leaves the earlier results and status
        // untouched.
        var archivo = _files.Get(request.ArchivoId);
        if (archivo?.ArchivoEnBytes is null || archivo.InquilinoId != request.InquilinoId)
            return BadRequest("La imagen almacenada ya no está disponible.");

        ResetForRetry(request);
        // The cleared row is committed before enqueueing so the job starts from the Queued state
        // and never sees old results.
        await _db.SaveChangesAsync(cancellationToken);

        try
        {
            request.HangfireJobId = _backgroundJobs.Enqueue<IDocumentIntakeJobProcessor>(
                processor => processor.ProcessAsync(request.Id));
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Same failure state as Upload writes when enqueueing fails, so both paths look alike
            // on the dashboard.
            request.Status = DocumentIntakeStatus.Failed;
            request.Progress = 100;
            request.Stage = "No se pudo encolar";
            request.ErrorMessage = Truncate(ex.Message, 2000);
            request.CompletedAtUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);
            return StatusCode(StatusCodes.Status500InternalServerError, "No se pudo reiniciar la clasificación.");
        }

        return Accepted(new DocumentIntakeCreatedDTO
        {
            RequestId = request.Id,
            ArchivoId = request.ArchivoId,
            Status = request.Status
        });
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> DeleteRequest(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);
        if (owner.UserId is null) return Unauthorized();

        var request = await OwnedRequests(owner).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (request is null) return NotFound();
        // Queued requests may be deleted; only Processing ones are refused.
        if (request.Status == DocumentIntakeStatus.Processing)
            return BadRequest("Espera a que termine la clasificación antes de eliminar.");

        _db.DocumentIntakeRequests.Remove(request);
        // The row is removed and saved before the image is deleted.
        await _db.SaveChangesAsync(cancellationToken);
        _files.Delete(request.ArchivoId);
        return NoContent();
    }

    /// <summary>
    /// Requires both the user id and the tenant id to match, so one user's requests under another
    /// tenant are not returned.
    /// </summary>
    private IQueryable<DocumentIntakeRequest> OwnedRequests(Owner owner) =>
        _db.DocumentIntakeRequests.Where(x => x.UserId == owner.UserId && x.InquilinoId == owner.InquilinoId);

    private async Task<Owner> GetOwnerAsync(CancellationToken cancellationToken)
    {
        // A missing or blank identity claim returns an empty Owner without touching the database,
        // and callers answer 401.
        var userId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrWhiteSpace(userId)) return new Owner();

        // Projects only the tenant id; a user with no linked tenant, or no user row at all, yields
        // null.
        var inquilinoId = await _db.Users
            .Where(x => x.Id == userId)
            .Select(x => x.Inquilino == null ? (Guid?)null : x.Inquilino.InquilinoId)
            .FirstOrDefaultAsync(cancellationToken);
        return new Owner { UserId = userId, InquilinoId = inquilinoId };
    }

    /// <summary>
    /// Copies the request's status, progress and classification fields; the owning user and tenant
    /// ids are not part of the result.
    /// </summary>
    private static DocumentIntakeItemDTO ToDto(DocumentIntakeRequest request) => new()
    {
        RequestId = request.Id,
        ArchivoId = request.ArchivoId,
        FileName = request.FileName,
        ContentType = request.ContentType,
        SizeBytes = request.SizeBytes,
        Status = request.Status,
        Progress = request.Progress,
        Stage = request.Stage,
        DocumentType = request.DocumentType,
        Confidence = request.Confidence,
        MerchantName = request.MerchantName,
        IssuerRfc = request.IssuerRfc,
        FiscalUuid = request.FiscalUuid,
        DocumentNumber = request.DocumentNumber,
        DocumentDate = request.DocumentDate,
        Total = request.Total,
        Currency = request.Currency,
        RequiresInvoice = request.RequiresInvoice,
        Summary = request.Summary,
        RoutingReason = request.RoutingReason,
        Warnings = request.Warnings,
        SuggestedRoute = request.SuggestedRoute,
        SuggestedRouteLabel = request.SuggestedRouteLabel,
        ErrorMessage = request.ErrorMessage,
        Attempts = request.Attempts,
        CreatedAtUtc = request.CreatedAtUtc,
        StartedAtUtc = request.StartedAtUtc,
        CompletedAtUtc = request.CompletedAtUtc
    };

    // Deja la solicitud lista para una nueva pasada: los resultados anteriores no deben
    // sobrevivir mientras la clasificación se ejecuta.
    private static void ResetForRetry(DocumentIntakeRequest request)
    {
        // Progress restarts at 5, the same value a fresh upload gets, while Attempts and
        // CreatedAtUtc are kept.
        request.Status = DocumentIntakeStatus.Queued;
        request.Progress = 5;
        request.Stage = "En cola";
        request.DocumentType = DocumentIntakeType.Unknown;
        request.Confidence = null;
        request.MerchantName = null;
        request.IssuerRfc = null;
        request.FiscalUuid = null;
        request.DocumentNumber = null;
        request.DocumentDate = null;
        request.Total = null;
        request.Currency = null;
        request.RequiresInvoice = null;
        request.Summary = null;
        request.RoutingReason = null;
        request.Warnings = null;
        request.SuggestedRoute = null;
        request.SuggestedRouteLabel = null;
        request.ErrorMessage = null;
        request.StartedAtUtc = null;
        request.CompletedAtUtc = null;
    }

    /// <summary>
    /// Returns the first failing rule, or null when the upload is valid; an 11 MB file gets the
    /// size message before its format is checked.
    /// </summary>
    private static string? Validate(DocumentIntakeUploadDTO dto)
    {
        if (dto is null) return "La solicitud está vacía.";
        if (dto.Content == null || dto.Content.Length == 0) return "Selecciona una imagen.";
        if (dto.Content.Length > MaxImageBytes) return "La imagen excede el límite de 10 MB.";
        if (string.IsNullOrWhiteSpace(dto.FileName)) return "La imagen no tiene nombre.";
        if (!IsSupportedImage(dto.Content)) return "Formato no compatible. Usa JPG, PNG o WEBP.";
        return null;
    }

    /// <summary>
    /// Compares only the leading signature bytes, for WebP also bytes 8 to 11; each length guard
    /// keeps a short array from being indexed past its end.
    /// </summary>
    private static bool IsSupportedImage(byte[] content)
    {
        var isJpeg = content.Length >= 3
                     && content[0] == 0xFF && content[1] == 0xD8 && content[2] == 0xFF;
        var isPng = content.Length >= 8
                    && content[0] == 0x89 && content[1] == 0x50 && content[2] == 0x4E && content[3] == 0x47;
        var isWebp = content.Length >= 12
                     && content[0] == 0x52 && content[1] == 0x49 && content[2] == 0x46 && content[3] == 0x46
                     && content[8] == 0x57 && content[9] == 0x45 && content[10] == 0x42 && content[11] == 0x50;
        return isJpeg || isPng || isWebp;
    }

    private static string NormalizeContentType(string? contentType, byte[] content)
    {
        // The type is picked from the bytes alone; any image that passed validation and is neither
        // PNG nor WebP is labeled JPEG.
        if (content.Length >= 8 && content[0] == 0x89 && content[1] == 0x50) return "image/png";
        if (content.Length >= 12 && content[0] == 0x52 && content[8] == 0x57) return "image/webp";
        return "image/jpeg";
    }

    private static int Count(IReadOnlyDictionary<DocumentIntakeStatus, int> counts, DocumentIntakeStatus status) =>
        counts.TryGetValue(status, out var value) ? value : 0;

    /// <summary>
    /// Null or blank text is returned unchanged; a 2,500-character message keeps its first 2,000
    /// characters.
    /// </summary>
    private static string? Truncate(string? value, int maxLength) =>
        string.IsNullOrWhiteSpace(value) || value.Length <= maxLength ? value : value[..maxLength];
}
