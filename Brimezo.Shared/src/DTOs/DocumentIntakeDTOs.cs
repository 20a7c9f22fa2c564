/*
 * Contracts for automated document intake. An upload carries the file name, content type and raw
 * bytes, and the created response returns the request and file ids with a status. Item records
 * then track status, progress, attempts and timestamps along with the fields read from the
 * document. DocumentIntakeClassification holds those read fields plus the raw model JSON, and the
 * dashboard pairs per-status counts with the item list.
 */
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Shared.DTOs;

public class DocumentIntakeUploadDTO
{
    public string FileName { get; set; } = null!;
    public string ContentType { get; set; } = null!;
    public byte[] Content { get; set; } = null!;
}

public class DocumentIntakeCreatedDTO
{
    public Guid RequestId { get; set; }
    public Guid ArchivoId { get; set; }
    public DocumentIntakeStatus Status { get; set; }
}

public class DocumentIntakeItemDTO
{
    public Guid RequestId { get; set; }
    public Guid ArchivoId { get; set; }
    public string FileName { get; set; } = null!;
    public string ContentType { get; set; } = null!;
    public long SizeBytes { get; set; }
    public DocumentIntakeStatus Status { get; set; }
    public int Progress { get; set; }
    public string? Stage { get; set; }
    public DocumentIntakeType DocumentType { get; set; }
    /// <summary>
    /// Confidence and the other read fields are nullable, so a field the document did not yield
    /// stays null rather than zero or empty.
    /// </summary>
    public double? Confidence { get; set; }
    public string? MerchantName { get; set; }
    public string? IssuerRfc { get; set; }
    public string? FiscalUuid { get; set; }
    public string? DocumentNumber { get; set; }
    public DateTime? DocumentDate { get; set; }
    public decimal? Total { get; set; }
    public string? Currency { get; set; }
    public bool? RequiresInvoice { get; set; }
    public string? Summary { get; set; }
    public string? RoutingReason { get; set; }
    public string? Warnings { get; set; }
    public string? SuggestedRoute { get; set; }
    public string? SuggestedRouteLabel { get; set; }
    public string? ErrorMessage { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// Only CreatedAtUtc is required; the start and completion times are nullable, so a request can
    /// be listed before either exists.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}

public class DocumentIntakeDashboardDTO
{
    /// <summary>
    /// Independent counters: nothing here makes Total equal the sum of the status counts or
    /// Requests.Count.
    /// </summary>
    public int Total { get; set; }
    public int Queued { get; set; }
    public int Processing { get; set; }
    public int Completed { get; set; }
    public int Failed { get; set; }
    public List<DocumentIntakeItemDTO> Requests { get; set; } = [];
}

public class DocumentIntakeClassification
{
    /// <summary>
    /// Keeps the unparsed model response beside the typed fields; DocumentIntakeItemDTO has no
    /// matching member.
    /// </summary>
    public string? RawModelJson { get; set; }
    public DocumentIntakeType DocumentType { get; set; }
    public double? Confidence { get; set; }
    public string? MerchantName { get; set; }
    public string? IssuerRfc { get; set; }
    public string? FiscalUuid { get; set; }
    public string? DocumentNumber { get; set; }
    public DateTime? DocumentDate { get; set; }
    public decimal? Total { get; set; }
    public string? Currency { get; set; }
    public bool? RequiresInvoice { get; set; }
    public string? Summary { get; set; }
    public string? RoutingReason { get; set; }
    public string? Warnings { get; set; }
    public string? SuggestedRoute { get; set; }
    public string? SuggestedRouteLabel { get; set; }
}
