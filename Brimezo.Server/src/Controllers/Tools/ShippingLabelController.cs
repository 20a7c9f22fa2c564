/*
 * Runs shipping-label text reading for admin users, either inline through the audit wrapper or as
 * queued database-backed jobs that a Hangfire processor picks up. Both paths first turn the
 * request into image bytes and a media type, taking them from a stored file or from base64. Queued
 * jobs are saved first, then sent to the queue the router prefers, then saved again with their
 * queue assignment. Every job query is scoped to the caller's user and tenant. The dashboard adds
 * per-node health, preference and average timings from the router and from finished jobs.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Ocr;
using System.Text.Json;

namespace Brimezo.Server.Controllers.Tools;

/// <summary>
/// Only bearer-authenticated callers in the admin role reach these actions; the per-user and
/// per-tenant scoping below is applied on top of that.
/// </summary>
[ApiController]
[Route("api/tools/shipping-label")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class ShippingLabelController : ControllerBase
{
    private const int MaxBytes = 8 * 1024 * 1024; // 8 MB sobre la imagen ya decodificada
    private readonly IShippingLabelReader _reader;
    private readonly ApplicationDbContext _db;
    private readonly IBackgroundJobClient _backgroundJobs;
    private readonly IAiImageAudit _audit;
    private readonly IImageFileStore _files;
    private readonly IOcrQueueRouter _router;

    public ShippingLabelController(IShippingLabelReader reader, ApplicationDbContext db, IBackgroundJobClient backgroundJobs, IAiImageAudit audit, IImageFileStore files, IOcrQueueRouter router)
    {
        _reader = reader;
        _db = db;
        _backgroundJobs = backgroundJobs;
        _audit = audit;
        _files = files;
        _router = router;
    }

    /// <summary>
    /// The read happens during the request and nothing is stored as a job. The audit context is
    /// built lazily from the same resolved bytes, and the reader is cancelled when the client
    /// aborts the request.
    /// </summary>
    [HttpPost("ocr")]
    public async Task<ActionResult<ShippingLabelResult>> Ocr([FromBody] OcrLabelRequestDTO dto)
    {
        if (!TryResolveImage(dto, out var bytes, out var mediaType, out var error))
        {
            // error is always set whenever TryResolveImage returns false, so the null-forgiving
            // operator holds here.
            return error!;
        }

        // The owner lookup is inside the context factory, so ClassifyAsync decides when the
        // database is touched. No UserId check is made here, so a missing claim yields a context
        // with null user and tenant.
        var result = await _audit.ClassifyAsync(
            async cancellationToken =>
            {
                var owner = await GetOwnerAsync(cancellationToken);

                return new AiImageAuditContext
                {
                    Imagen = bytes,
                    MediaType = mediaType,
                    InquilinoId = owner.InquilinoId,
                    UserId = owner.UserId,
                    Origen = SourceArchivoId(dto) != null ? "archivo" : "base64",
                    ArchivoId = SourceArchivoId(dto),
                    Flujo = "shipping-label",
                };
            },
            () => _reader.ReadAsync(bytes, mediaType, HttpContext.RequestAborted));

        return result;
    }

    [HttpPost("jobs")]
    public async Task<ActionResult<ShippingLabelOcrJobCreatedDTO>> CreateJob([FromBody] OcrLabelRequestDTO dto, CancellationToken cancellationToken)
    {
        if (!TryResolveImage(dto, out var bytes, out var mediaType, out var error))
        {
            return error!;
        }

        // Images are resolved before the owner check, so a bad image gets 400/404 even for a
        // caller without an identity claim.
        var owner = await GetOwnerAsync(cancellationToken);

        if (owner.UserId == null)
        {
            return Unauthorized();
        }

        // Progress starts at 5 so a freshly queued job already shows some movement; the image
        // bytes are kept on the row so the processor and later retries can read them.
        var job = new ShippingLabelOcrJob
        {
            Id = Guid.NewGuid(),
            UserId = owner.UserId,
            InquilinoId = owner.InquilinoId,
            ArchivoId = SourceArchivoId(dto),
            Status = ShippingLabelOcrJobStatus.Queued,
            Progress = 5,
            Stage = "En cola",
            CreatedAtUtc = DateTime.UtcNow,
            MediaType = mediaType,
            ImageData = bytes
        };

        _db.ShippingLabelOcrJobs.Add(job);
        // The row is saved before enqueueing, so the background processor can always find the job
        // id it receives.
        await _db.SaveChangesAsync(cancellationToken);

        try
        {
            await EncolarAsync(job, cancellationToken);
            // This second save stores AssignedQueue and HangfireJobId, which EncolarAsync sets
            // only after the job exists in Hangfire.
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            job.Status = ShippingLabelOcrJobStatus.Failed;
            job.Progress = 100;
            job.Stage = "No se pudo encolar";
            job.ErrorMessage = Truncate(ex.Message, 2000);
            job.CompletedAtUtc = DateTime.UtcNow;
            // CancellationToken.None makes the Failed state persist even if the request token was
            // the cause of the failure.
            await _db.SaveChangesAsync(CancellationToken.None);

            return StatusCode(StatusCodes.Status500InternalServerError, "No se pudo iniciar el procesamiento en segundo plano.");
        }

        return Accepted(new ShippingLabelOcrJobCreatedDTO
        {
            JobId = job.Id,
            Status = job.Status
        });
    }

    [HttpGet("jobs")]
    public async Task<ActionResult<ShippingLabelOcrDashboardDTO>> GetJobs([FromQuery] int top = 50, CancellationToken cancellationToken = default)
    {
        var owner = await GetOwnerAsync(cancellationToken);

        if (owner.UserId == null)
        {
            return Unauthorized();
        }

        // Clamps the page size, so top=0 becomes 1 and top=500 becomes 100.
        top = Math.Clamp(top, 1, 100);
        var asignadas = OwnedJobs(owner).AsNoTracking();

        // Counts cover every owned job, not just the top rows returned below, so the totals stay
        // correct beyond the page size.
        var counts = await asignadas
            .GroupBy(x => x.Status)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, cancellationToken);

        var jobs = await asignadas.OrderByDescending(x => x.CreatedAtUtc).Take(top).ToListAsync(cancellationToken);

        // Statuses with no rows are missing from counts, and Count returns 0 for them. Total sums
        // every group, so it can exceed the four listed buckets if other statuses exist.
        var dashboard = new ShippingLabelOcrDashboardDTO
        {
            Total = counts.Values.Sum(),
            Queued = Count(counts, ShippingLabelOcrJobStatus.Queued),
            Processing = Count(counts, ShippingLabelOcrJobStatus.Processing),
            Succeeded = Count(counts, ShippingLabelOcrJobStatus.Succeeded),
            Failed = Count(counts, ShippingLabelOcrJobStatus.Failed),
            Jobs = jobs.Select(ToDto).ToList(),
        };

        dashboard.Nodes = await ObtenerNodosAsync(cancellationToken);
        return dashboard;
    }

    [HttpPost("nodes/benchmark")]
    public async Task<ActionResult> RequestBenchmark(CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);

        if (owner.UserId == null)
        {
            return Unauthorized();
        }

        // Sin filtro: se solicita a todos los nodos, en línea o no
        await _db.Database.ExecuteSqlRawAsync("UPDATE OcrNodes SET BenchmarkRequestedUtc = GETUTCDATE()", cancellationToken);

        return Ok();
    }

    /// <summary>
    /// Builds the node list for the dashboard, sorted by machine name, with liveness and preference
    /// judged at one shared database timestamp.
    /// </summary>
    private async Task<List<OcrNodeDTO>> ObtenerNodosAsync(CancellationToken cancellationToken)
    {
        var nodos = await _router.NodosAsync(cancellationToken);

        if (nodos.Count == 0)
        {
            return new List<OcrNodeDTO>();
        }

        // Using the database clock for both Preferido and EstaVivo keeps them comparing heartbeats
        // against the same time source that wrote them.
        var ahora = await _router.AhoraDbAsync(cancellationToken);
        var preferido = OcrCola.Preferido(nodos, ahora);

        // These averages span all succeeded jobs with timing data, across every user and tenant,
        // grouped by the machine that processed them.
        var agregados = await _db.ShippingLabelOcrJobs
            .Where(x => x.Status == ShippingLabelOcrJobStatus.Succeeded && x.ProcessedBy != null && x.InferenceSeconds != null)
            .GroupBy(x => x.ProcessedBy!)
            .Select(x => new
            {
                Maquina = x.Key,
                Promedio = x.Average(y => y.InferenceSeconds),
                Cuantos = x.Count(),
            })
            .ToListAsync(cancellationToken);

        return nodos
            .OrderBy(x => x.MachineName)
            .Select(nodo =>
            {
                // A node with no succeeded jobs finds no aggregate here, so it reports a null
                // average and 0 jobs.
                var dto = agregados.FirstOrDefault(a => a.Maquina == nodo.MachineName);

                // BenchmarkPending is true when a request exists and no benchmark ran since.
                // Example: requested 10:05 and last run 10:00 gives true; last run 10:06 gives
                // false; never run gives true. An average of 3.456 s is shown as 3.46.
                return new OcrNodeDTO
                {
                    MachineName = nodo.MachineName,
                    Online = OcrCola.EstaVivo(nodo, ahora),
                    IsPreferred = preferido != null && preferido.MachineName == nodo.MachineName,
                    OllamaHealthy = nodo.OllamaHealthy,
                    Model = nodo.Model,
                    OllamaVersion = nodo.OllamaVersion,
                    QueueName = nodo.QueueName,
                    LastHeartbeatUtc = nodo.LastHeartbeatUtc,
                    BenchmarkSeconds = nodo.BenchmarkSeconds,
                    BenchmarkTokensPerSecond = nodo.BenchmarkTokensPerSecond,
                    BenchmarkAtUtc = nodo.BenchmarkAtUtc,
                    BenchmarkPending = nodo.BenchmarkRequestedUtc != null && (nodo.BenchmarkAtUtc == null || nodo.BenchmarkRequestedUtc > nodo.BenchmarkAtUtc),
                    AvgJobSeconds = dto?.Promedio is { } promedio ? Math.Round(promedio, 2) : null,
                    JobsSucceeded = dto?.Cuantos ?? 0,
                    LastError = nodo.LastError
                };
            })
            .ToList();
    }

    /// <summary>
    /// Mutates the tracked job but does not save it; callers must call SaveChangesAsync afterwards
    /// to persist the queue name and Hangfire id.
    /// </summary>
    private async Task EncolarAsync(ShippingLabelOcrJob job, CancellationToken cancellationToken)
    {
        var preferida = await _router.ColaPreferidaAsync(cancellationToken);

        // null = cola genérica por defecto
        job.AssignedQueue = preferida;
        // With no preferred queue the job goes to Hangfire's default queue; otherwise Create
        // places it straight into the named queue through an EnqueuedState.
        job.HangfireJobId = preferida == null
            ? _backgroundJobs.Enqueue<IShippingLabelOcrJobProcessor>(processor => processor.ProcessAsync(job.Id, null))
            : _backgroundJobs.Create<IShippingLabelOcrJobProcessor>(processor => processor.ProcessAsync(job.Id, null), new Hangfire.States.EnqueuedState(preferida));
    }

    [HttpGet("jobs/{id:guid}")]
    public async Task<ActionResult<ShippingLabelOcrJobDTO>> GetJob(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);

        if (owner.UserId == null)
        {
            return Unauthorized();
        }

        var job = await OwnedJobs(owner)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        // A job owned by another user or tenant is filtered out by OwnedJobs and so returns 404,
        // the same as an id that does not exist.
        return job == null ? NotFound() : ToDto(job);
    }

    [HttpPost("jobs/{id:guid}/retry")]
    public async Task<ActionResult<ShippingLabelOcrJobCreatedDTO>> RetryJob(Guid id, CancellationToken cancellationToken)
    {
        var owner = await GetOwnerAsync(cancellationToken);

        if (owner.UserId == null)
        {
            return Unauthorized();
        }

        // Loaded with tracking, unlike the reads, because the reset below is saved back to this
        // same entity.
        var job = await OwnedJobs(owner).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        if (job == null)
        {
            return NotFound();
        }

        if (job.Status != ShippingLabelOcrJobStatus.Failed)
        {
            return BadRequest("Solo se pueden reintentar solicitudes con error.");
        }

        // Retry reuses the stored image bytes; no new upload is accepted here.
        if (job.ImageData == null || job.ImageData.Length == 0)
        {
            return BadRequest("La imagen original ya no está disponible.");
        }

        // Clears every result and timing field from the failed run so the dashboard does not mix
        // old output with the new attempt, and its Hangfire id so the processor does not take the
        // new job for a stale one before the id is saved. Attempts is left unchanged.
        job.Status = ShippingLabelOcrJobStatus.Queued;
        job.Progress = 5;
        job.Stage = "En cola";
        job.ErrorMessage = null;
        job.ResultJson = null;
        job.StartedAtUtc = null;
        job.CompletedAtUtc = null;
        job.ProcessedBy = null;
        job.InferenceSeconds = null;
        job.TokensPerSecond = null;
        job.HangfireJobId = null;

        // Saved as Queued before enqueueing so the processor never sees the old Failed state for
        // this run.
        await _db.SaveChangesAsync(cancellationToken);

        try
        {
            await EncolarAsync(job, cancellationToken);
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            job.Status = ShippingLabelOcrJobStatus.Failed;
            job.Progress = 100;
            job.Stage = "No se pudo encolar";
            job.ErrorMessage = Truncate(ex.Message, 2000);
            job.CompletedAtUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);

            return StatusCode(StatusCodes.Status500InternalServerError, "No se pudo reiniciar el procesamiento.");
        }

        return Accepted(new ShippingLabelOcrJobCreatedDTO
        {
            JobId = job.Id,
            Status = job.Status
        });
    }

    // ── Helpers ────────────────────────────────────────────────────────

    private IQueryable<ShippingLabelOcrJob> OwnedJobs(Owner owner)
    {
        // Both user and tenant must match, so the same user under a different tenant does not see
        // these jobs.
        return _db.ShippingLabelOcrJobs
            .Where(x => x.UserId == owner.UserId && x.InquilinoId == owner.InquilinoId); // nunca devolver trabajos ajenos
    }

    private class Owner
    {
        public string? UserId { get; set; }
        public Guid? InquilinoId { get; set; }
    }

    /// <summary>
    /// Returns an Owner with null fields when the name-identifier claim is missing or blank;
    /// callers treat a null UserId as unauthorized. A user with no tenant, or no matching user row,
    /// gets a null InquilinoId.
    /// </summary>
    private async Task<Owner> GetOwnerAsync(CancellationToken cancellationToken)
    {
        // This is the standard name-identifier claim type URI that ASP.NET Core uses for the user
        // id.
        var userId = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

        if (string.IsNullOrWhiteSpace(userId))
        {
            return new Owner();
        }

        Guid? inquilinoId = await _db.Users
            .Where(x => x.Id == userId)
            .Select(x => x.Inquilino == null ? (Guid?)null : x.Inquilino.InquilinoId)
            .FirstOrDefaultAsync(cancellationToken);

        return new Owner { UserId = userId, InquilinoId = inquilinoId };
    }

    /// <summary>
    /// Maps a job row to its DTO and parses the stored result JSON, matching property names without
    /// regard to case.
    /// </summary>
    private static ShippingLabelOcrJobDTO ToDto(ShippingLabelOcrJob job)
    {
        ShippingLabelResult? result = null;

        if (!string.IsNullOrWhiteSpace(job.ResultJson))
        {
            try
            {
                // The stored result JSON is parsed afresh on every call.
                result = JsonSerializer.Deserialize<ShippingLabelResult>(job.ResultJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException)
            {
                // Si el JSON no coincide, se devuelve solo el estado.
            }
        }

        return new ShippingLabelOcrJobDTO
        {
            JobId = job.Id,
            Status = job.Status,
            Progress = job.Progress,
            Stage = job.Stage,
            CreatedAtUtc = job.CreatedAtUtc,
            StartedAtUtc = job.StartedAtUtc,
            CompletedAtUtc = job.CompletedAtUtc,
            ErrorMessage = job.ErrorMessage,
            Attempts = job.Attempts,
            Result = result,
            ProcessedBy = job.ProcessedBy,
            InferenceSeconds = job.InferenceSeconds,
            TokensPerSecond = job.TokensPerSecond
        };
    }

    /// <summary>
    /// Dictionary lookup that returns 0 for absent keys, so a status with no jobs still appears in
    /// the dashboard.
    /// </summary>
    private static int Count(IReadOnlyDictionary<ShippingLabelOcrJobStatus, int> counts, ShippingLabelOcrJobStatus status)
    {
        return counts.TryGetValue(status, out var value) ? value : 0;
    }

    /// <summary>
    /// Returns true with bytes and mediaType set, or false with error set to the response to
    /// return. A non-empty ArchivoId wins over ImageBase64 when both are sent, and Guid.Empty
    /// counts as no file.
    /// </summary>
    private bool TryResolveImage(OcrLabelRequestDTO dto, out byte[]? bytes, out string? mediaType, out ActionResult? error)
    {
        bytes = null;
        mediaType = null;
        error = null;

        if (dto == null)
        {
            error = BadRequest("Petición vacía.");
            return false;
        }

        if (dto.ArchivoId is { } archivoId && archivoId != Guid.Empty)
        {
            // La imagen ya vive en Mongo; se lee en memoria.
            var archivo = _files.Get(archivoId);

            // A missing file and a zero-length file both produce 404.
            if (archivo?.ArchivoEnBytes == null || archivo.ArchivoEnBytes.Length == 0)
            {
                error = NotFound("No se encontró el archivo.");
                return false;
            }

            bytes = archivo.ArchivoEnBytes;
            // The media type comes only from the stored file name; the DTO's MediaType is ignored
            // on this branch.
            mediaType = TipoPorNombre(archivo.NombreArchivo);
        }
        else if (!string.IsNullOrWhiteSpace(dto.ImageBase64))
        {
            try
            {
                // An input of only "data:image/png;base64," strips to an empty string, which
                // decodes to zero bytes and fails the empty check below.
                bytes = Convert.FromBase64String(QuitarPrefijoDataUrl(dto.ImageBase64));
            }
            catch (FormatException)
            {
                error = BadRequest("La imagen en base64 no es válida.");
                return false;
            }

            if (bytes.Length == 0)
            {
                error = BadRequest("La imagen está vacía.");
                return false;
            }

            // The limit applies to decoded bytes: 8 * 1024 * 1024 = 8,388,608. One byte more is
            // rejected. The check sits on the base64 branch only.
            if (bytes.Length > MaxBytes)
            {
                error = BadRequest("La imagen es demasiado grande; recórtala antes de enviarla.");
                return false;
            }

            // A blank MediaType falls back to image/jpeg; any other value is passed through
            // without checking.
            mediaType = string.IsNullOrWhiteSpace(dto.MediaType) ? "image/jpeg" : dto.MediaType;
        }
        else
        {
            error = BadRequest("Falta la imagen (ImageBase64 o ArchivoId).");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds the first "base64," in any case and keeps what follows. For
    /// "data:image/png;base64,AAAA" the marker is at index 15, so the slice starts at 22 and leaves
    /// "AAAA".
    /// </summary>
    private static string QuitarPrefijoDataUrl(string value)
    {
        // Acepta tanto "data:image/jpeg;base64,AAAA" como el base64 pelado.
        var marker = value.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        return marker >= 0 ? value[(marker + "base64,".Length)..] : value;
    }

    /// <summary>
    /// Mirrors the precedence rule in TryResolveImage, so the recorded source and ArchivoId always
    /// match the image that was actually read.
    /// </summary>
    private static Guid? SourceArchivoId(OcrLabelRequestDTO dto)
    {
        return dto.ArchivoId is { } id && id != Guid.Empty ? dto.ArchivoId : null;
    }

    /// <summary>
    /// Matches extensions without regard to case, so "Foto.PNG" gives image/png. Unknown
    /// extensions, and a missing or blank name, give image/jpeg; ".jpg" and ".jpeg" also land there
    /// by default.
    /// </summary>
    private static string TipoPorNombre(string? nombre)
    {
        var ext = string.IsNullOrWhiteSpace(nombre) ? "" : Path.GetExtension(nombre).ToLowerInvariant();

        return ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg",
        };
    }

    /// <summary>
    /// Null or whitespace is returned unchanged. A 2,500-character exception message is cut to its
    /// first 2,000 characters so the error column holds it.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        return string.IsNullOrWhiteSpace(value) || value.Length <= maxLength
            ? value
            : value[..maxLength];
    }
}
