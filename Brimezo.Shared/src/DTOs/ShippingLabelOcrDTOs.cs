/*
 * The shipping-label OCR screens: the image to read (base64 or a stored file), the job created for
 * it, each job's state and result, and the dashboard of jobs and OCR nodes.
 */
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Shared.DTOs
{
    /// <summary>La imagen va en base64 o se toma del archivo guardado con ArchivoId.</summary>
    public class OcrLabelRequestDTO
    {
        /// <summary>
        /// MediaType describes the base64 bytes. All three fields may arrive null, and nothing here
        /// checks which one is filled.
        /// </summary>
        public string? ImageBase64 { get; set; }
        public string? MediaType { get; set; }
        public Guid? ArchivoId { get; set; }
    }

    public class ShippingLabelOcrJobCreatedDTO
    {
        public Guid JobId { get; set; }
        /// <summary>
        /// Status uses the same enum as ShippingLabelOcrJobDTO.Status, so a client can compare the
        /// two directly.
        /// </summary>
        public ShippingLabelOcrJobStatus Status { get; set; }
    }

    public class ShippingLabelOcrJobDTO
    {
        public Guid JobId { get; set; }
        public ShippingLabelOcrJobStatus Status { get; set; }
        /// <summary>
        /// Progress is an int with no bounds set here; Stage is free text next to it.
        /// </summary>
        public int Progress { get; set; }
        public string? Stage { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public string? ErrorMessage { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// Holds the normalized ShippingLabelResult rather than the raw model answer, which travels
        /// inside it as RawModelJson.
        /// </summary>
        public ShippingLabelResult? Result { get; set; }
        public string? ProcessedBy { get; set; }
        public double? InferenceSeconds { get; set; }
        public double? TokensPerSecond { get; set; }
    }

    public class OcrNodeDTO
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned even though its type is not marked
        /// nullable.
        /// </summary>
        public string MachineName { get; set; }
        public bool Online { get; set; }
        public bool IsPreferred { get; set; }
        public bool OllamaHealthy { get; set; }
        public string? Model { get; set; }
        public string? OllamaVersion { get; set; }
        public string? QueueName { get; set; }
        public DateTime? LastHeartbeatUtc { get; set; }
        public double? BenchmarkSeconds { get; set; }
        public double? BenchmarkTokensPerSecond { get; set; }
        public DateTime? BenchmarkAtUtc { get; set; }
        public bool BenchmarkPending { get; set; }
        public double? AvgJobSeconds { get; set; }
        public int JobsSucceeded { get; set; }
        public string? LastError { get; set; }
    }

    /// <summary>
    /// The five counts are stored apart from Jobs and from each other. Nothing here keeps Total
    /// equal to Queued + Processing + Succeeded + Failed or to Jobs.Count.
    /// </summary>
    public class ShippingLabelOcrDashboardDTO
    {
        public int Total { get; set; }
        public int Queued { get; set; }
        public int Processing { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public List<ShippingLabelOcrJobDTO> Jobs { get; set; } = new();
        public List<OcrNodeDTO> Nodes { get; set; } = new();
    }
}
