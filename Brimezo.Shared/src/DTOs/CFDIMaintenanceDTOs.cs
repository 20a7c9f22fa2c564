/*
 * Requests and answers of the CFDI maintenance jobs: the job that was queued, and which invoices to
 * ask the SAT about (a list of UUIDs, or else the uncancelled ones issued within a date range).
 */
namespace Brimezo.Shared.DTOs;

public class CFDIMaintenanceJobResponse
{
    public Guid RunId { get; set; }
    public string? HangfireJobId { get; set; }
}

public class ConsultSatRequest
{
    public Guid[]? Uuids { get; set; }
    public DateTime? RangeStart { get; set; }
    public DateTime? RangeEnd { get; set; }
}
