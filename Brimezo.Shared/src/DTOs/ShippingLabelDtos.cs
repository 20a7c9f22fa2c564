/*
 * Shipping label data read by the vision model. ShippingLabelRaw is the model's answer as it comes
 * (JSON names fixed by the schema in ShippingLabelVision); ShippingLabelResult is what
 * ShippingLabelParser.Normalize makes of it: tracking without separators, carrier as an enum,
 * parsed check-in date and the label kind.
 */
using System.Text.Json.Serialization;

namespace Brimezo.Shared.DTOs;

public class ShippingLabelRaw
{
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("carrier")] public string? Carrier { get; set; }
    [JsonPropertyName("tracking_number")] public string? TrackingNumber { get; set; }
    [JsonPropertyName("recipient")] public string? Recipient { get; set; }
    [JsonPropertyName("sender")] public string? Sender { get; set; }
    [JsonPropertyName("ship_to_address")] public string? ShipToAddress { get; set; }
    [JsonPropertyName("checked_in_date")] public string? CheckedInDate { get; set; }
    [JsonPropertyName("warehouse_bin")] public string? WarehouseBin { get; set; }
    [JsonPropertyName("shelf_code")] public string? ShelfCode { get; set; }
    [JsonPropertyName("internal_barcode")] public string? InternalBarcode { get; set; }
    [JsonPropertyName("weight")] public string? Weight { get; set; }
    [JsonPropertyName("service_level")] public string? ServiceLevel { get; set; }
    [JsonPropertyName("package_type")] public string? PackageType { get; set; }
    [JsonPropertyName("qc_stamped")] public bool? QcStamped { get; set; }
    [JsonPropertyName("confidence")] public double? Confidence { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

public class ShippingLabelResult
{
    public ShippingLabelKind Kind { get; set; }
    public ShippingCarrier Carrier { get; set; }
    public string? CarrierRaw { get; set; }
    public string? TrackingNumber { get; set; }
    public string? Recipient { get; set; }
    public string? Sender { get; set; }
    public string? ShipToAddress { get; set; }
    public DateTime? CheckedInDate { get; set; }
    public string? WarehouseBin { get; set; }
    public string? ShelfCode { get; set; }
    public string? InternalBarcode { get; set; }
    public string? Weight { get; set; }
    public string? ServiceLevel { get; set; }
    public string? PackageType { get; set; }
    public bool? QcStamped { get; set; }
    public double? Confidence { get; set; }
    public string? Notes { get; set; }

    /// <summary>La respuesta del modelo tal como llegó, para revisarla.</summary>
    public string? RawModelJson { get; set; }
    /// <summary>Por qué no se pudo leer la etiqueta, si falló.</summary>
    public string? ErrorMessage { get; set; }
}
