/*
 * Holds two kinds of record for reading shipping labels. An OcrNode describes one worker machine,
 * keyed by MachineName, with its heartbeat, health, model and benchmark results. A
 * ShippingLabelOcrJob describes one submitted label image with its status, progress, result or
 * error, attempts and timing. A job keeps the image bytes in ImageData and records the queue it
 * was assigned and the node that processed it.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Ocr;

public class OcrNode
{
    [Key]
    public string MachineName { get; set; }
    public string? QueueName { get; set; }
    public DateTime LastHeartbeatUtc { get; set; }
    public bool OllamaHealthy { get; set; }
    public string? Model { get; set; }
    public string? OllamaVersion { get; set; }
    public double? BenchmarkSeconds { get; set; }
    public double? BenchmarkTokensPerSecond { get; set; }
    public DateTime? BenchmarkAtUtc { get; set; }
    public DateTime? BenchmarkRequestedUtc { get; set; }
    public string? LastError { get; set; }
}

public class ShippingLabelOcrJob
{
    [Key]
    public Guid Id { get; set; }
    public string UserId { get; set; }
    public Guid? InquilinoId { get; set; }
    public Guid? ArchivoId { get; set; }
    public ShippingLabelOcrJobStatus Status { get; set; }
    public int Progress { get; set; }
    public string? Stage { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? MediaType { get; set; }
    public byte[]? ImageData { get; set; }
    public string? ResultJson { get; set; }
    public string? ErrorMessage { get; set; }
    public string? HangfireJobId { get; set; }
    public int Attempts { get; set; }
    public string? AssignedQueue { get; set; }
    public string? ProcessedBy { get; set; }
    public double? InferenceSeconds { get; set; }
    public double? TokensPerSecond { get; set; }
}
