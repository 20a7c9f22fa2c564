/*
 * Builds the request that sends one photo of a shipping label to the local vision model, and reads
 * back the model's unnormalized answer. The system prompt describes the two label kinds, a
 * forwarder's intake label and a carrier's original label. The schema's "kind" enum and the
 * "carrier" and "tracking_number" fields ask for literal text, because ShippingLabelParser
 * normalizes it afterwards. BuildRequestBody sends the image through OllamaVision.CuerpoConImagen
 * with a default limit of 1024 tokens. ParseRespuesta returns the raw DTO or null.
 */
using System.Collections.Generic;
using System.Text.Json;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Arma la peticion a Ollama para leer una etiqueta de envio y parsea su respuesta.
/// Vive aqui (y no en el controlador) para poder probarse sin levantar el servidor.
/// </summary>
public static class ShippingLabelVision
{
    /// <summary>
    /// The prompt tells the model to copy tracking numbers and carrier text exactly as printed.
    /// Normalization happens afterwards in ShippingLabelParser, so a change here must keep that
    /// split.
    /// </summary>
    public const string SystemPrompt =
        "Eres un extractor de datos de etiquetas de paqueteria. Recibes la FOTO (posiblemente recortada,\n" +
        "girada, con brillo o curva) de UNA etiqueta de envio y devuelves sus datos en JSON.\n\n" +
        "Hay dos tipos de etiqueta:\n" +
        "1) \"forwarder_intake\": la etiqueta que imprime el almacen reexpedidor al recibir el paquete.\n" +
        "   Tiene un numero grande de ubicacion (bin), \"Checked in:\" con fecha, \"Recipient:\", un codigo de\n" +
        "   estante tipo S1L1, \"Carrier:\" con el transportista, el numero de guia del transportista,\n" +
        "   \"Package type: Box\", una casilla \"QC\" y un codigo de barras interno (ej 113056).\n" +
        "2) \"carrier_original\": la etiqueta original del transportista (UPS, FedEx, DHL, USPS).\n" +
        "   Tiene direccion de origen y destino, peso, nivel de servicio (ej \"UPS GROUND\") y el numero de guia.\n\n" +
        "Reglas:\n" +
        "- El texto puede estar girado 90 grados; leelo igual.\n" +
        "- Usa null en cualquier campo que no este presente o no sea legible. No inventes.\n" +
        "- tracking_number: transcribelo tal cual aparece (con o sin espacios); ya se normaliza despues.\n" +
        "- carrier: el texto literal del transportista tal cual lo veas (\"Other\", \"UPS\", \"Fed Ex\"...).\n" +
        "- warehouse_bin es el numero grande de ubicacion (ej 113) y shelf_code el codigo de estante\n" +
        "  (ej S1L3): son campos DISTINTOS, no repitas el mismo valor en ambos.\n" +
        "- internal_barcode solo si hay un numero impreso bajo el codigo de barras; si no lo ves, null.\n" +
        "- qc_stamped: true si hay una casilla o sello \"QC\" visible.\n" +
        "- confidence: tu confianza global 0..1.";

    private const string Instruccion = "Lee esta etiqueta de envio y devuelve sus datos en JSON.";

    public static Dictionary<string, object> Schema()
    {
        var propiedades = new Dictionary<string, object>();

        // Every property is required. Only "kind" and "qc_stamped" cannot be null, so the model
        // must always choose one of the three kind values and must always give a boolean for QC.
        propiedades["kind"] = OllamaVision.Enumeracion("Tipo de etiqueta.", "forwarder_intake", "carrier_original", "unknown");
        propiedades["carrier"] = OllamaVision.Texto("Texto literal del transportista tal cual aparece.");
        propiedades["tracking_number"] = OllamaVision.Texto("Numero de guia tal cual aparece.");
        propiedades["recipient"] = OllamaVision.Texto("Nombre del destinatario.");
        propiedades["sender"] = OllamaVision.Texto("Remitente / direccion de origen.");
        propiedades["ship_to_address"] = OllamaVision.Texto("Direccion de destino.");
        propiedades["checked_in_date"] = OllamaVision.Texto("Fecha de 'Checked in:' como texto.");
        propiedades["warehouse_bin"] = OllamaVision.Texto("Numero grande de ubicacion/bin, ej 113.");
        propiedades["shelf_code"] = OllamaVision.Texto("Codigo de estante, ej S1L1.");
        propiedades["internal_barcode"] = OllamaVision.Texto("Codigo de barras interno del almacen.");
        propiedades["weight"] = OllamaVision.Texto("Peso, ej '33 LBS'.");
        propiedades["service_level"] = OllamaVision.Texto("Nivel de servicio, ej 'UPS GROUND'.");
        propiedades["package_type"] = OllamaVision.Texto("Tipo de paquete, ej 'Box'.");
        propiedades["qc_stamped"] = OllamaVision.Booleano("True si hay casilla/sello QC.");
        propiedades["confidence"] = OllamaVision.Numero("Confianza global 0..1.");
        propiedades["notes"] = OllamaVision.Texto("Cualquier observacion o campo dudoso.");

        return OllamaVision.Schema(propiedades);
    }

    /// <summary>
    /// The image must already be base64-encoded. The default limit of 1024 tokens applies unless
    /// the caller passes 0 or a negative value to lift it.
    /// </summary>
    public static Dictionary<string, object> BuildRequestBody(string modelo, string base64Imagen, int numCtx, int maxTokens = 1024, string keepAlive = "10m")
    {
        return OllamaVision.CuerpoConImagen(
            modelo, SystemPrompt, Instruccion, base64Imagen, Schema(), numCtx, maxTokens, keepAlive);
    }

    /// <summary>Devuelve la salida cruda del modelo; quien llama normaliza con <see cref="ShippingLabelParser"/>.</summary>
    public static ShippingLabelRaw? ParseRespuesta(string responseJson)
    {
        // Malformed JSON raises an exception. Blank input or missing content gives null.
        return OllamaVision.ParseRespuesta<ShippingLabelRaw>(responseJson);
    }
}
