/*
 * One run of a CFDI maintenance job (rebuild metadata, backfill payment links, integrity check,
 * SAT status query): its kind, state, the Hangfire job that runs it and a summary of the result.
 */
namespace Brimezo.Shared.Models.CFDI
{
    public class CFDIMaintenanceRun
    {
        public Guid Id { get; set; }
        public CFDIMaintenanceKind Kind { get; set; }
        public CFDIMaintenanceState State { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string? HangfireJobId { get; set; }
        public string? Summary { get; set; }
    }
}
