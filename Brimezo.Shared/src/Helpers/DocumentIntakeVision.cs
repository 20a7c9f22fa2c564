/*
 * Builds the request that asks the vision model to put one scanned document into a fixed set of
 * categories and extract its visible fields, then turns the model's JSON reply into a
 * DocumentIntakeClassification with a suggested screen to send it to. Callers send
 * BuildRequestBody's result, pass the response text to ParseResponse, and feed that result to
 * Normalize; the three share only the constant prompts and schema. Normalize never fails on
 * unreadable fields: an unknown category becomes Unknown, and a bad date or blank text becomes
 * null.
 */
using System.Globalization;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Shared.Helpers;

public static class DocumentIntakeVision
{
    /// <summary>
    /// The Spanish system prompt tells the model to report only what is visible and not to treat a
    /// ticket that merely invites invoicing as a CFDI.
    /// </summary>
    private const string SystemPrompt =
        "Eres un clasificador fiscal y operativo de documentos mexicanos. " +
        "Analiza solamente lo visible. No inventes RFC, UUID, importes ni fechas. " +
        "Un CFDI real normalmente muestra UUID/folio fiscal, RFC y datos fiscales; " +
        "un ticket con leyendas para facturar o portal de facturacion no es todavia un CFDI.";

    /// <summary>
    /// The category codes listed here must stay identical to the schema enumeration below and to
    /// the strings ParseType accepts; a code that drifts in one place ends up as Unknown.
    /// </summary>
    private const string Instruction =
        "Clasifica la imagen en exactamente una categoria: " +
        "invoice_cfdi (factura o representacion impresa de CFDI no combustible), " +
        "fuel_ticket_pending_invoice (ticket de gasolinera que aun requiere factura), " +
        "fuel_cfdi (factura/CFDI fiscal de combustible), " +
        "purchase_ticket_pending_invoice (ticket de compra no combustible que requiere factura), " +
        "expense_receipt (comprobante simple de gasto sin indicios claros de factura pendiente), " +
        "payment_proof (transferencia, deposito o comprobante de pago), " +
        "shipping_label (etiqueta de paqueteria), " +
        "delivery_or_packing_slip (remision, recepcion, packing list o documento de entrega), " +
        "other_document, o unknown si no es legible. " +
        "Extrae solo campos visibles. Usa fecha ISO yyyy-MM-dd, moneda MXN/USD y confidence 0..1.";

    /// <summary>
    /// JSON schema handed to OllamaVision.CuerpoConImagen together with the prompts; its keys match
    /// the JsonPropertyName attributes on DocumentIntakeRaw, so the two must be renamed together.
    /// </summary>
    private static readonly Dictionary<string, object?> Schema =
        OllamaVision.Schema(
            new()
            {
                ["document_type"] = OllamaVision.Enumeracion("Categoria operativa principal.",
                    "invoice_cfdi", "fuel_ticket_pending_invoice", "fuel_cfdi",
                    "purchase_ticket_pending_invoice", "expense_receipt", "payment_proof",
                    "shipping_label", "delivery_or_packing_slip", "other_document", "unknown"),
                ["confidence"] = OllamaVision.Numero("Confianza entre 0 y 1."),
                ["merchant_name"] = OllamaVision.Texto("Comercio, emisor o proveedor visible."),
                ["issuer_rfc"] = OllamaVision.Texto("RFC del emisor visible."),
                ["fiscal_uuid"] = OllamaVision.Texto("UUID o folio fiscal visible."),
                ["document_number"] = OllamaVision.Texto("Folio, ticket, operacion o numero principal."),
                ["document_date"] = OllamaVision.Texto("Fecha visible en formato yyyy-MM-dd."),
                ["total"] = OllamaVision.Numero("Total monetario visible, sin simbolos."),
                ["currency"] = OllamaVision.Texto("MXN, USD u otra moneda visible."),
                ["requires_invoice"] = new Dictionary<string, object?>
                {
                    ["type"] = new object?[] { "boolean", "null" },
                    ["description"] = "True si el comprobante aun debe facturarse; false si ya es CFDI."
                },
                ["summary"] = OllamaVision.Texto("Resumen breve en espanol."),
                ["routing_reason"] = OllamaVision.Texto("Evidencia visual que determino la categoria."),
                ["warnings"] = OllamaVision.Texto("Datos dudosos o ilegibles.")
            });

    public static Dictionary<string, object?> BuildRequestBody(
        string model, string base64Image, int numCtx, int maxTokens = 1024, string keepAlive = "10m")
        => OllamaVision.CuerpoConImagen(model, SystemPrompt, Instruction, base64Image,
            Schema, numCtx, maxTokens, keepAlive);

    public static DocumentIntakeRaw? ParseResponse(string responseJson)
        => OllamaVision.ParseRespuesta<DocumentIntakeRaw>(responseJson);

    /// <summary>
    /// Returns null only when raw is null.
    /// </summary>
    public static DocumentIntakeClassification? Normalize(DocumentIntakeRaw? raw)
    {
        if (raw == null) return null;

        var type = ParseType(raw.DocumentType);
        var route = RouteFor(type);
        DateTime? parsedDate = null;
        // Accepts only an exact yyyy-MM-dd after trimming; any other shape, such as a day-first
        // date, leaves DocumentDate null rather than guessing.
        if (!string.IsNullOrWhiteSpace(raw.DocumentDate) &&
            DateTime.TryParseExact(raw.DocumentDate.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            parsedDate = date;

        return new DocumentIntakeClassification
        {
            DocumentType = type,
            Confidence = raw.Confidence.HasValue
                ? Math.Max(0, Math.Min(1, raw.Confidence.Value)) : null,
            MerchantName = Clean(raw.MerchantName),
            IssuerRfc = Clean(raw.IssuerRfc)?.ToUpperInvariant(),
            FiscalUuid = Clean(raw.FiscalUuid)?.ToUpperInvariant(),
            DocumentNumber = Clean(raw.DocumentNumber),
            DocumentDate = parsedDate,
            Total = raw.Total.HasValue ? Convert.ToDecimal(raw.Total.Value) : null,
            Currency = Clean(raw.Currency)?.ToUpperInvariant(),
            RequiresInvoice = raw.RequiresInvoice,
            Summary = Clean(raw.Summary),
            RoutingReason = Clean(raw.RoutingReason),
            Warnings = Clean(raw.Warnings),
            SuggestedRoute = route.Route,
            SuggestedRouteLabel = route.Label
        };
    }

    /// <summary>
    /// Maps each category to a route and a label; OtherDocument and Unknown fall to the default
    /// inbox. Invoices and fuel CFDIs share one route, and both kinds of pending-invoice ticket
    /// share another.
    /// </summary>
    public static (string Route, string Label) RouteFor(DocumentIntakeType type) => type switch
    {
        DocumentIntakeType.InvoiceCfdi => ("/cfdi", "Repositorio CFDI"),
        DocumentIntakeType.FuelTicketPendingInvoice => ("/caja-chica", "Caja chica · solicitar factura"),
        DocumentIntakeType.FuelCfdi => ("/cfdi", "Repositorio CFDI"),
        DocumentIntakeType.PurchaseTicketPendingInvoice => ("/caja-chica", "Caja chica · solicitar factura"),
        DocumentIntakeType.ExpenseReceipt => ("/caja-chica", "Caja chica · registrar gasto"),
        DocumentIntakeType.PaymentProof => ("/bancos/conciliacion", "Conciliacion bancaria"),
        DocumentIntakeType.ShippingLabel => ("/herramientas/etiqueta-ocr", "OCR de etiquetas"),
        DocumentIntakeType.DeliveryOrPackingSlip => ("/recibos-importacion", "Recibos de importacion"),
        _ => ("/documentos-inteligentes", "Bandeja inteligente")
    };

    /// <summary>
    /// Trims and lower-cases before matching, so " Fuel_CFDI " maps to FuelCfdi; null or any
    /// unlisted code yields Unknown.
    /// </summary>
    private static DocumentIntakeType ParseType(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "invoice_cfdi" => DocumentIntakeType.InvoiceCfdi,
            "fuel_ticket_pending_invoice" => DocumentIntakeType.FuelTicketPendingInvoice,
            "fuel_cfdi" => DocumentIntakeType.FuelCfdi,
            "purchase_ticket_pending_invoice" => DocumentIntakeType.PurchaseTicketPendingInvoice,
            "expense_receipt" => DocumentIntakeType.ExpenseReceipt,
            "payment_proof" => DocumentIntakeType.PaymentProof,
            "shipping_label" => DocumentIntakeType.ShippingLabel,
            "delivery_or_packing_slip" => DocumentIntakeType.DeliveryOrPackingSlip,
            "other_document" => DocumentIntakeType.OtherDocument,
            _ => DocumentIntakeType.Unknown
        };

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims the rest.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
