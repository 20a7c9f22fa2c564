/*
 * Builds the request that asks the local vision model to extract a waybill's fields from its cover
 * text, and reads back the answer. BuildRequestBody joins the fixed system prompt, the instruction
 * followed by the text, and the JSON schema from Schema(), then hands them to
 * OllamaVision.CuerpoConTexto. The answer returned by that call goes to ParseRespuesta, which
 * yields a GuiaMadreRaw or null. Every text and number field in the schema accepts null, so an
 * unreadable field comes back as null and the other fields are still extracted.
 */
using System.Collections.Generic;
using System.Text.Json;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Pide a Ollama que lea la cara de una Solicitud de Servicio de paqueteria (guia madre) y
/// devuelva sus campos. Se mantiene separado de <see cref="ShippingLabelVision"/> a pesar de
/// que reutiliza el mismo cliente y el mismo transporte, porque los esquemas son disjuntos y la
/// caratula de una guia madre casi no lleva informacion que una etiqueta de parcel devuelva.
/// </summary>
public static class GuiaMadreVision
{
    /// <summary>
    /// The caller must build the cover text with " | " between the columns of each row, because the
    /// prompt tells the model that the left column is the sender and the right column is the
    /// recipient. Text built in another layout would lead the model to mix the two parties.
    /// </summary>
    public const string SystemPrompt =
        "Eres un extractor de datos de guias de embarque mexicanas (Solicitud de Servicio de paqueteria,\n" +
        "ej. Paquetexpress). Recibes el TEXTO de la caratula, con los renglones ya reconstruidos por posicion.\n\n" +
        "MUY IMPORTANTE - el caracter \" | \" separa COLUMNAS del documento original. En el bloque de\n" +
        "remitente/destinatario la columna IZQUIERDA es el REMITENTE y la DERECHA el DESTINATARIO:\n" +
        "  \"AV. DEL EJEMPLO, 1234 | CALLE MUESTRA, 567\"\n" +
        "  -> calle del remitente \"AV. DEL EJEMPLO, 1234\"; calle del destinatario \"CALLE MUESTRA, 567\"\n" +
        "Junta los renglones de cada columna por separado. NUNCA cruces datos de un lado al otro.\n\n" +
        "Reglas:\n" +
        "- waybill_number: el numero de guia tipo \"NLD01WW2534465\".\n" +
        "- tracking_barcode: el numero que sigue a \"RASTREO PAQUETEXPRESS:\" (es distinto del anterior).\n" +
        "- origin_branch / destination_branch: SIEMPRE claves de 5 caracteres tipo \"NLD01\"/\"TRC01\" que\n" +
        "  aparecen juntas en su propio renglon (origen primero, destino despues). Tokens sueltos de 3\n" +
        "  letras como \"CRE\", \"EAD\" o \"ST\" NO son sucursales: ignoralos.\n" +
        "- Importes en pesos \"$ 1,234.56\" -> numero sin simbolo ni comas. \"$ .00\" es 0.\n" +
        "- Fechas en formato dd/MM/yyyy tal cual aparecen.\n" +
        "- El bloque de piezas tiene columnas Cantidad / Descripcion / Que dice Contiene / Peso / Tarifa.\n" +
        "- Usa null en lo que no encuentres. No inventes.";

    /// <summary>
    /// BuildRequestBody puts this line, then a blank line, then the cover text into the single user
    /// message.
    /// </summary>
    private const string Instruccion = "Extrae los datos de esta guia:";

    /// <summary>
    /// A new schema is built on every call. Because OllamaVision.Schema gets no list of required
    /// names, all 29 top-level keys are required, and each one may be null except "pieces".
    /// </summary>
    public static Dictionary<string, object> Schema()
    {
        // Each row of the pieces block requires all five keys, and every key may be null. The
        // "pieces" array itself is typed only as an array, so the model must return an array even
        // when it finds no rows.
        var piezas = OllamaVision.Arreglo("Renglones del bloque de piezas.", OllamaVision.Schema(new Dictionary<string, object>
        {
            ["quantity"] = OllamaVision.Numero("Cantidad."),
            ["description"] = OllamaVision.Texto("Descripcion, ej 'ATADO A'."),
            ["contents"] = OllamaVision.Texto("Que dice contiene, ej 'REFACCIONES'."),
            ["weight_kg"] = OllamaVision.Numero("Peso de la pieza en kg."),
            ["rate"] = OllamaVision.Texto("Tarifa, ej 'T3'."),
        }));

        return OllamaVision.Schema(new Dictionary<string, object>
        {
            ["carrier"] = OllamaVision.Texto("Nombre de la paqueteria."),
            ["waybill_number"] = OllamaVision.Texto("Numero de guia, ej NLD01WW2534465."),
            ["tracking_barcode"] = OllamaVision.Texto("Numero de RASTREO, ej 9211247775141."),
            ["origin_branch"] = OllamaVision.Texto("Clave de sucursal origen, ej NLD01."),
            ["destination_branch"] = OllamaVision.Texto("Clave de sucursal destino, ej TRC01."),
            ["route"] = OllamaVision.Texto("Ruta, ej 'RUTA 4'."),
            ["issue_date"] = OllamaVision.Texto("Fecha de la guia, dd/MM/yyyy."),
            ["estimated_delivery_date"] = OllamaVision.Texto("Fecha estimada de entrega, dd/MM/yyyy."),
            ["reference"] = OllamaVision.Texto("Referencia del documento."),
            ["sender_account"] = OllamaVision.Texto("Numero de cuenta del REMITENTE."),
            ["sender_name"] = OllamaVision.Texto("Nombre del REMITENTE."),
            ["sender_address"] = OllamaVision.Texto("Direccion completa del REMITENTE."),
            ["recipient_account"] = OllamaVision.Texto("Numero de cuenta del DESTINATARIO."),
            ["recipient_name"] = OllamaVision.Texto("Nombre del DESTINATARIO."),
            ["recipient_address"] = OllamaVision.Texto("Direccion completa del DESTINATARIO."),
            ["recipient_phone"] = OllamaVision.Texto("Telefono del destinatario."),
            ["weight_kg"] = OllamaVision.Numero("Peso total en kg."),
            ["volume_m3"] = OllamaVision.Numero("Volumen en m3."),
            ["declared_value"] = OllamaVision.Numero("Valor declarado."),
            ["insurance_policy"] = OllamaVision.Texto("Numero de poliza del seguro."),
            ["pieces"] = piezas,
            ["freight"] = OllamaVision.Numero("Flete."),
            ["services"] = OllamaVision.Numero("Servicios."),
            ["insurance"] = OllamaVision.Numero("Seguro."),
            ["subtotal"] = OllamaVision.Numero("Sub-Total."),
            ["vat"] = OllamaVision.Numero("I.V.A."),
            ["vat_withheld"] = OllamaVision.Numero("I.V.A. retenido."),
            ["total"] = OllamaVision.Numero("Total."),
            ["notes"] = OllamaVision.Texto("Observaciones del documento."),
        });
    }

    /// <summary>
    /// Recibe el texto ya reconstruido de la caratula, no la imagen. La respuesta no se limita
    /// en tokens.
    /// </summary>
    public static Dictionary<string, object> BuildRequestBody(string modelo, string textoCaratula, int numCtx, string keepAlive = "10m")
    {
        // maxTokens is 0, so Cuerpo leaves out num_predict and a long pieces list is not cut off.
        // Label reading uses a limit of 1024 tokens instead. numCtx must be large enough for the
        // prompt, the cover text and the answer together.
        return OllamaVision.CuerpoConTexto(
            modelo,
            SystemPrompt,
            Instruccion + "\n\n" + textoCaratula,
            Schema(),
            numCtx,
            maxTokens: 0,
            keepAlive: keepAlive);
    }

    /// <summary>
    /// The caller must handle a null result, which means the answer had no message content.
    /// Malformed JSON raises an exception here instead of returning null.
    /// </summary>
    public static GuiaMadreRaw? ParseRespuesta(string responseJson)
    {
        return OllamaVision.ParseRespuesta<GuiaMadreRaw>(responseJson);
    }
}
