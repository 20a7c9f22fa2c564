/*
 * Runs CFDI maintenance jobs, each tagged with a runId, and reads back recent runs and the latest
 * integrity report.
 */
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;

namespace Brimezo.Server.Objects.CFDI;

public interface ICFDIMaintenanceService
{
    Task RebuildMetadata(Guid runId);
    Task BackfillPagoLinks(Guid runId);
    Task DetectIntegrityIssues(Guid runId);
    Task ConsultSatCancelStatus(Guid runId, ConsultSatRequest request);
    IReadOnlyList<CFDIMaintenanceRun> GetRecentRuns(int top);
    CFDIIntegrityReport GetLatestIntegrityReport();
}
