/*
 * Holds the classifier's JSON reply as received, with its snake_case keys mapped through
 * JsonPropertyName. Every property is nullable, so a missing or null field deserializes without
 * error, and DocumentIntakeVision.Normalize later trims, clamps and converts the values.
 */
using System.Text.Json.Serialization;

namespace Brimezo.Shared.Helpers;

public class DocumentIntakeRaw
{
    [JsonPropertyName("document_type")] public string? DocumentType { get; set; }
    /// <summary>
    /// Not range-checked here; Normalize clamps it into 0..1.
    /// </summary>
    [JsonPropertyName("confidence")] public double? Confidence { get; set; }
    [JsonPropertyName("merchant_name")] public string? MerchantName { get; set; }
    [JsonPropertyName("issuer_rfc")] public string? IssuerRfc { get; set; }
    [JsonPropertyName("fiscal_uuid")] public string? FiscalUuid { get; set; }
    [JsonPropertyName("document_number")] public string? DocumentNumber { get; set; }
    [JsonPropertyName("document_date")] public string? DocumentDate { get; set; }
    [JsonPropertyName("total")] public double? Total { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("requires_invoice")] public bool? RequiresInvoice { get; set; }
    [JsonPropertyName("summary")] public string? Summary { get; set; }
    [JsonPropertyName("routing_reason")] public string? RoutingReason { get; set; }
    /// <summary>
    /// Free text from the model, kept as one string rather than a list.
    /// </summary>
    [JsonPropertyName("warnings")] public string? Warnings { get; set; }
}
