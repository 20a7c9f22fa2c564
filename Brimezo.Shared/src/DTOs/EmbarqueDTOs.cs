/*
 * Data for reading and reviewing shipment waybills. GuiaMadreRaw and PiezaRaw mirror a snake_case
 * JSON document field by field, with dates kept as strings. GuiaMadre and PiezaEmbarque hold the
 * same data under Spanish names, with typed dates, an ImportesCuadran flag and warnings. Proposal
 * and analysis objects group the waybill with packages, stored files and message evidence. Review
 * and link requests carry the confirmed carrier data under DataAnnotations limits.
 */
using System.ComponentModel.DataAnnotations;

using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class GuiaMadreRaw
{
    /// <summary>
    /// Each JsonPropertyName fixes the wire name, so renaming a C# property leaves the JSON
    /// contract unchanged. Editing a name string stops that key from matching, and System.Text.Json
    /// by default ignores the unmatched key, leaving the property null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("carrier")]
    public string? Carrier { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("waybill_number")]
    public string? WaybillNumber { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tracking_barcode")]
    public string? TrackingBarcode { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("origin_branch")]
    public string? OriginBranch { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("destination_branch")]
    public string? DestinationBranch { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("route")]
    public string? Route { get; set; }
    /// <summary>
    /// Dates arrive as raw strings rather than DateTime, so a partial or oddly formatted date still
    /// deserializes; nothing in these classes parses them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("issue_date")]
    public string? IssueDate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("estimated_delivery_date")]
    public string? EstimatedDeliveryDate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("reference")]
    public string? Reference { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sender_account")]
    public string? SenderAccount { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sender_name")]
    public string? SenderName { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sender_address")]
    public string? SenderAddress { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("recipient_account")]
    public string? RecipientAccount { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("recipient_name")]
    public string? RecipientName { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("recipient_address")]
    public string? RecipientAddress { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("recipient_phone")]
    public string? RecipientPhone { get; set; }
    /// <summary>
    /// Nullable decimals, so an absent or JSON null value stays null. Under default
    /// System.Text.Json options a number sent as a quoted string fails deserialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("weight_kg")]
    public decimal? WeightKg { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("volume_m3")]
    public decimal? VolumeM3 { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("declared_value")]
    public decimal? DeclaredValue { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("insurance_policy")]
    public string? InsurancePolicy { get; set; }
    /// <summary>
    /// Null when the JSON omits the array, unlike GuiaMadre.Piezas, which always starts as an empty
    /// list.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("pieces")]
    public List<PiezaRaw>? Pieces { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("freight")]
    public decimal? Freight { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("services")]
    public decimal? Services { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("insurance")]
    public decimal? Insurance { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("subtotal")]
    public decimal? Subtotal { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("vat")]
    public decimal? Vat { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("vat_withheld")]
    public decimal? VatWithheld { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("total")]
    public decimal? Total { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

public class PiezaRaw
{
    [System.Text.Json.Serialization.JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string? Description { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("contents")]
    public string? Contents { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("weight_kg")]
    public decimal? WeightKg { get; set; }
    /// <summary>
    /// Rate is text, unlike the other numeric members of PiezaRaw.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("rate")]
    public string? Rate { get; set; }
}

/// <summary>
/// Spanish-named counterpart of GuiaMadreRaw with the same fields, dates as DateTime?, pieces as
/// PiezaEmbarque, plus ImportesCuadran and Advertencias.
/// </summary>
public class GuiaMadre
{
    public string? Carrier { get; set; }
    public string? NumeroGuia { get; set; }
    public string? CodigoRastreo { get; set; }
    public string? SucursalOrigen { get; set; }
    public string? SucursalDestino { get; set; }
    public string? Ruta { get; set; }
    public DateTime? Fecha { get; set; }
    public DateTime? FechaEstimadaEntrega { get; set; }
    public string? Referencia { get; set; }
    public string? RemitenteCuenta { get; set; }
    public string? RemitenteNombre { get; set; }
    public string? RemitenteDireccion { get; set; }
    public string? DestinatarioCuenta { get; set; }
    public string? DestinatarioNombre { get; set; }
    public string? DestinatarioDireccion { get; set; }
    public string? DestinatarioTelefono { get; set; }
    public decimal? PesoKg { get; set; }
    public decimal? VolumenM3 { get; set; }
    public decimal? ValorDeclarado { get; set; }
    public string? PolizaSeguro { get; set; }
    public decimal? Flete { get; set; }
    public decimal? Servicios { get; set; }
    public decimal? Seguro { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? Iva { get; set; }
    public decimal? IvaRetenido { get; set; }
    public decimal? Total { get; set; }
    /// <summary>
    /// Plain bool that defaults to false; nothing here computes it from Flete, Servicios, Seguro,
    /// Subtotal, Iva, IvaRetenido or Total.
    /// </summary>
    public bool ImportesCuadran { get; set; }
    public string? Notas { get; set; }
    public List<PiezaEmbarque> Piezas { get; set; } = new();
    /// <summary>
    /// Warnings exist here and again on the proposal and analysis objects, so they can be attached
    /// to the waybill or to the whole result.
    /// </summary>
    public List<string> Advertencias { get; set; } = new();
}

public class PiezaEmbarque
{
    public decimal? Cantidad { get; set; }
    public string? Descripcion { get; set; }
    public string? Contenido { get; set; }
    public decimal? PesoKg { get; set; }
    public string? Tarifa { get; set; }
}

/// <summary>
/// Etiqueta and Verificacion are nullable, and ChecksumOk is a nullable bool, so "not set" (null)
/// stays distinct from false. ArchivoIds refer to ArchivoEmbarque entries by id.
/// </summary>
public class PaqueteEmbarque
{
    public Guid PaqueteId { get; set; }
    public ShippingLabelResult? Etiqueta { get; set; }
    public VerificacionPaquete? Verificacion { get; set; }
    public bool? ChecksumOk { get; set; }
    public string? PiezaAsignada { get; set; }
    public string? Proveedor { get; set; }
    public string? Contenido { get; set; }
    public decimal? ValorDeclarado { get; set; }
    public List<Guid> ArchivoIds { get; set; } = new();
}

/// <summary>
/// PaqueteId is nullable, so a file can be listed without belonging to a package; when set it
/// matches a PaqueteEmbarque.PaqueteId.
/// </summary>
public class ArchivoEmbarque
{
    public Guid ArchivoId { get; set; }
    public string? NombreOriginal { get; set; }
    public string? NombreNormalizado { get; set; }
    public TipoArchivoEmbarque Tipo { get; set; }
    public Guid? PaqueteId { get; set; }
    public long Bytes { get; set; }
    public string? Hash { get; set; }
}

public class EmbarquePropuestaDTO
{
    public GuiaMadre? Guia { get; set; }
    public List<PaqueteEmbarque> Paquetes { get; set; } = new();
    public List<ArchivoEmbarque> Archivos { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();
}

public class AnalizarEmbarqueMensajesDTO
{
    public Guid? GuiaInteraccionId { get; set; }
    /// <summary>
    /// Required with MinLength(1) and MaxLength(60) makes DataAnnotations validation reject a null
    /// list, an empty one, or one with more than 60 ids. EtiquetaInteraccionIds may be empty but is
    /// capped at 60 as well.
    /// </summary>
    [Required, MinLength(1), MaxLength(60)]
    public List<Guid> InteraccionIds { get; set; } = new();
    [MaxLength(60)]
    public List<Guid> EtiquetaInteraccionIds { get; set; } = new();
}

public class EmbarqueEvidenciaDTO
{
    public Guid InteraccionId { get; set; }
    public Guid OrdenTrabajoId { get; set; }
    public Guid? ArchivoId { get; set; }
    public string? Nombre { get; set; }
    public string? Mime { get; set; }
    public string? Hash { get; set; }
    public long Bytes { get; set; }
    public string? MensajeExternoId { get; set; }
    public DateTime? FechaProveedorUtc { get; set; }
    public EstadoAdjuntoWhatsApp Estado { get; set; }
    /// <summary>
    /// Defaults to Evidencia, so an entry whose role is never set counts as plain evidence.
    /// </summary>
    public TipoArchivoEmbarque Rol { get; set; } = TipoArchivoEmbarque.Evidencia;
}

public class EmbarqueAnalisisDTO
{
    public Guid AnalisisId { get; set; }
    public GuiaMadre? Guia { get; set; }
    public string? Modelo { get; set; }
    public string? VersionLector { get; set; }
    public DateTime FechaUtc { get; set; }
    public List<EmbarqueEvidenciaDTO> Evidencias { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();
    public List<PaqueteEmbarque> Paquetes { get; set; } = new();
}

public class EmbarqueRevisionDTO
{
    public Guid OperacionId { get; set; }
    public Guid AnalisisId { get; set; }
    /// <summary>
    /// A Guid rather than a counter, so versions can be compared only for equality, not ordered;
    /// EmbarqueEtiquetaDTO carries the same kind of value.
    /// </summary>
    public Guid Version { get; set; }
    /// <summary>
    /// Required fails on null, empty or whitespace-only strings by default, and MaxLength caps the
    /// length. NumeroGuia is the only optional text field in this request.
    /// </summary>
    [Required, MaxLength(100)]
    public string? Tipo { get; set; }
    [Required, MaxLength(120)]
    public string? Paqueteria { get; set; }
    [Required, MaxLength(200)]
    public string? Proveedor { get; set; }
    [Required, MaxLength(120)]
    public string? CodigoRastreo { get; set; }
    [MaxLength(120)]
    public string? NumeroGuia { get; set; }
    public EmbarqueEstado Estado { get; set; }
    /// <summary>
    /// Uses the same 1-to-60 bound as AnalizarEmbarqueMensajesDTO; each link pairs an interaction
    /// id with its file role.
    /// </summary>
    [Required, MinLength(1), MaxLength(60)]
    public List<EmbarqueVinculoDTO> Vinculos { get; set; } = new();
}

public class EmbarqueVinculoDTO
{
    public Guid InteraccionId { get; set; }
    /// <summary>
    /// Defaults to Evidencia, like EmbarqueEvidenciaDTO.Rol, so an unset role means plain evidence.
    /// </summary>
    public TipoArchivoEmbarque Rol { get; set; } = TipoArchivoEmbarque.Evidencia;
}

/// <summary>
/// The record and the analysis are nullable, so a ficha can carry an evidence list with neither.
/// </summary>
public class EmbarqueFichaDTO
{
    public EmbarqueRegistro? Embarque { get; set; }
    public EmbarqueAnalisisDTO? Analisis { get; set; }
    public List<EmbarqueEvidenciaDTO> Evidencias { get; set; } = new();
}

public class EmbarqueEtiquetaDTO
{
    public Guid Id { get; set; }
    public Guid Version { get; set; }
    public string? Tipo { get; set; }
    public string? Paqueteria { get; set; }
    public string? Proveedor { get; set; }
    public string? CodigoRastreo { get; set; }
}
