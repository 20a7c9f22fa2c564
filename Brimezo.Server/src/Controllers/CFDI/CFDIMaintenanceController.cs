/*
 * Admin-only endpoints that start CFDI maintenance work in the background. Each POST inserts a run
 * record in the Queued state, enqueues the matching service method through Hangfire with that
 * run's id, then stores the returned Hangfire job id on the record. The GET endpoints read runs
 * and the latest integrity report back through the service, so callers poll using the RunId they
 * were given.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Contexts;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;

namespace Brimezo.Server.Controllers.CFDI;

/// <summary>
/// Endpoints administrativos del módulo de mantenimiento de CFDIs.
/// Solo admin. Cada acción encola un job de Hangfire y devuelve
/// el RunId para hacer polling con /status.
/// </summary>
[ApiController]
[Route("api/cfdi/maintenance")]
[Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
public class CFDIMaintenanceController : ControllerBase
{
    private readonly ApplicationDbContext _db;
    private readonly IBackgroundJobClient _jobs;
    private readonly ICFDIMaintenanceService _service;

    public CFDIMaintenanceController(
        ApplicationDbContext db,
        IBackgroundJobClient jobs,
        ICFDIMaintenanceService service)
    {
        _db = db;
        _jobs = jobs;
        _service = service;
    }

    /// <summary>
    /// Hangfire stores this call expression and resolves its own ICFDIMaintenanceService when the
    /// job runs, so runId is the job's only link to its run row.
    /// </summary>
    [HttpPost("rebuild-metadata")]
    public ActionResult<CFDIMaintenanceJobResponse> RebuildMetadata()
        => EnqueueAndRecord(
            CFDIMaintenanceKind.RebuildMetadata,
            runId => _jobs.Enqueue<ICFDIMaintenanceService>(s => s.RebuildMetadata(runId)));

    [HttpPost("backfill-pago-links")]
    public ActionResult<CFDIMaintenanceJobResponse> BackfillPagoLinks()
        => EnqueueAndRecord(
            CFDIMaintenanceKind.BackfillPagoLinks,
            runId => _jobs.Enqueue<ICFDIMaintenanceService>(s => s.BackfillPagoLinks(runId)));

    [HttpPost("detect-integrity")]
    public ActionResult<CFDIMaintenanceJobResponse> DetectIntegrity()
        => EnqueueAndRecord(
            CFDIMaintenanceKind.DetectIntegrityIssues,
            runId => _jobs.Enqueue<ICFDIMaintenanceService>(s => s.DetectIntegrityIssues(runId)));

    /// <summary>
    /// safeRequest is stored with the job at enqueue time, so later changes to it do not reach the
    /// job.
    /// </summary>
    [HttpPost("consult-sat")]
    public ActionResult<CFDIMaintenanceJobResponse> ConsultSat(
        [FromBody] ConsultSatRequest? request)
    {
        // Body opcional: si no se manda (o viene null) defaults al service.
        var safeRequest = request ?? new ConsultSatRequest();
        return EnqueueAndRecord(
            CFDIMaintenanceKind.ConsultSatCancelStatus,
            runId => _jobs.Enqueue<ICFDIMaintenanceService>(s =>
                s.ConsultSatCancelStatus(runId, safeRequest)));
    }

    /// <summary>
    /// top goes to the service without bounds checking; it defaults to 20.
    /// </summary>
    [HttpGet("status")]
    public ActionResult<IReadOnlyList<CFDIMaintenanceRun>> GetStatus(int top = 20)
        => Ok(_service.GetRecentRuns(top));

    /// <summary>
    /// Devuelve el último reporte de integridad. 404 si no existe ninguno.
    /// </summary>
    [HttpGet("integrity-report")]
    public ActionResult<CFDIIntegrityReport> GetIntegrityReport()
    {
        var report = _service.GetLatestIntegrityReport();
        // When no report has ever been stored, the endpoint returns 404 instead of an empty body.
        if (report == null) return NotFound();
        return Ok(report);
    }

    /// <summary>
    /// The run row is saved before enqueuing, so it already exists when a worker picks the job up.
    /// If enqueue throws, the row stays Queued with no HangfireJobId.
    /// </summary>
    private ActionResult<CFDIMaintenanceJobResponse> EnqueueAndRecord(
        CFDIMaintenanceKind kind,
        Func<Guid, string> enqueue)
    {
        // The id is generated here instead of by the database so it can be passed to the job and
        // returned to the caller.
        var runId = Guid.NewGuid();
        var run = new CFDIMaintenanceRun
        {
            Id = runId,
            Kind = kind,
            State = CFDIMaintenanceState.Queued,
            StartedAt = DateTime.UtcNow
        };
        _db.CFDIMaintenanceRuns.Add(run);
        _db.SaveChanges();

        var hangfireJobId = enqueue(runId);
        run.HangfireJobId = hangfireJobId;
        // Second save updates the same tracked entity with the job id.
        _db.SaveChanges();

        return Ok(new CFDIMaintenanceJobResponse
        {
            RunId = runId,
            HangfireJobId = hangfireJobId
        });
    }
}
