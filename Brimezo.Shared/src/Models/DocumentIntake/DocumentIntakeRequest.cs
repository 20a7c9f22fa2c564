/*
 * Tracks one uploaded document through background processing. The upload fields identify the
 * stored file, and Status, Progress and Stage report how far processing has got. The extracted
 * fields, the summary and the suggested route record what was read and where the document should
 * go.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.DocumentIntake
{
    public class DocumentIntakeRequest
    {
        [Key]
        public Guid Id { get; set; }
        /// <summary>
        /// null! only silences nullable warnings, so UserId, FileName and ContentType still have to
        /// be set before saving.
        /// </summary>
        public string UserId { get; set; } = null!;
        public Guid? InquilinoId { get; set; }

        // Returned by the archive upload endpoint.
        public Guid ArchivoId { get; set; }
        public string FileName { get; set; } = null!;
        public string ContentType { get; set; } = null!;
        public long SizeBytes { get; set; }

        public DocumentIntakeStatus Status { get; set; }
        public int Progress { get; set; }
        public string? Stage { get; set; }

        // Classification and extracted values.
        public DocumentIntakeType DocumentType { get; set; }
        public double? Confidence { get; set; }
        public string? MerchantName { get; set; }
        public string? IssuerRfc { get; set; }
        public string? FiscalUuid { get; set; }
        public string? DocumentNumber { get; set; }
        public DateTime? DocumentDate { get; set; }
        public decimal? Total { get; set; }
        public string? Currency { get; set; }
        /// <summary>
        /// Nullable, so besides true or false, null means not yet determined.
        /// </summary>
        public bool? RequiresInvoice { get; set; }

        public string? Summary { get; set; }
        public string? RoutingReason { get; set; }
        public string? Warnings { get; set; }
        public string? SuggestedRoute { get; set; }
        public string? SuggestedRouteLabel { get; set; }

        public string? ErrorMessage { get; set; }
        public string? HangfireJobId { get; set; }
        /// <summary>
        /// Attempts is a plain counter, and no retry limit is set here.
        /// </summary>
        public int Attempts { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
    }
}
