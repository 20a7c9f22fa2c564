/*
 * Classifies a customer message into one of eight categories with a text model, through
 * OllamaVision helpers. The request body pairs a fixed system prompt and the message with a JSON
 * schema that limits "categoria" to a list of allowed values. The reply is read into
 * CustomerMessageCategorizationRaw, and Normalize maps it to CategoriaInteraccion. The schema is
 * built once in the static constructor, before any call can use it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Respuesta cruda del modelo de texto al categorizar un mensaje de cliente.
/// </summary>
public class CustomerMessageCategorizationRaw
{
    /// <summary>
    /// The JSON key must match the property name used in the schema and the category names in the
    /// prompt.
    /// </summary>
    [JsonPropertyName("categoria")]
    public string? Categoria { get; set; }
}

/// <summary>
/// Categorizador de mensajes de clientes con un modelo de texto y salida
/// estructurada: <see cref="BuildRequestBody"/> arma el cuerpo con el mensaje
/// del cliente, el prompt de sistema y el esquema; <see cref="ParseResponse"/>
/// lee la respuesta y <see cref="Normalize"/> la convierte a
/// <see cref="CategoriaInteraccion"/>.
/// </summary>
public static class CustomerMessageCategorization
{
    private const string SystemPrompt =
        "Eres un clasificador de mensajes de clientes para una empresa mexicana de " +
        "logistica y contabilidad. Lee el mensaje del cliente y clasificalo en UNA de " +
        "las siguientes categorias:\n" +
        "- estado_envio: pregunta por el estado o ubicacion de un envio/pedido\n" +
        "- cotizacion: solicita precio o cotizacion de un servicio\n" +
        "- factura: pide factura o CFDI de una compra ya realizada\n" +
        "- queja_reclamo: se queja de un servicio, retraso, daño o mal trato\n" +
        "- cambio_datos: pide cambiar direccion, telefono u horario\n" +
        "- confirmacion_pago: confirma o pregunta sobre un pago realizado\n" +
        "- reagendar: pide reprogramar una recoleccion o entrega\n" +
        "- otro: no encaja claramente en ninguna categoria anterior";

    /// <summary>
    /// Assigned only in the static constructor and shared by every request.
    /// </summary>
    private static readonly Dictionary<string, object> Schema;

    /// <summary>
    /// By default, maxTokens is 60 and keepAlive is "10m", and both are passed to
    /// OllamaVision.CuerpoConTexto unchanged.
    /// </summary>
    public static Dictionary<string, object> BuildRequestBody(
        string model,
        string mensajeCliente,
        int numCtx,
        int maxTokens = 60,
        string keepAlive = "10m")
        => OllamaVision.CuerpoConTexto(model, SystemPrompt, mensajeCliente, Schema, numCtx, maxTokens, keepAlive);

    public static CustomerMessageCategorizationRaw ParseResponse(string responseJson)
        => OllamaVision.ParseRespuesta<CustomerMessageCategorizationRaw>(responseJson);

    /// <summary>
    /// Devuelve <c>null</c> si la categoria cruda no es una de las categorias
    /// conocidas.
    /// </summary>
    public static CategoriaInteraccion? Normalize(CustomerMessageCategorizationRaw? raw)
    {
        // The text is trimmed and lowercased, so " Factura " maps to Factura. A null raw object or
        // null Categoria gives null.
        var valor = raw?.Categoria?.Trim().ToLowerInvariant();
        return valor switch
        {
            "estado_envio" => CategoriaInteraccion.EstadoEnvio,
            "cotizacion" => CategoriaInteraccion.Cotizacion,
            "factura" => CategoriaInteraccion.Factura,
            "queja_reclamo" => CategoriaInteraccion.QuejaReclamo,
            "cambio_datos" => CategoriaInteraccion.CambioDatos,
            "confirmacion_pago" => CategoriaInteraccion.ConfirmacionPago,
            "reagendar" => CategoriaInteraccion.Reagendar,
            "otro" => CategoriaInteraccion.Otro,
            _ => null
        };
    }

    static CustomerMessageCategorization()
    {
        // These values must stay in step with the system prompt and with the switch in Normalize,
        // or a value the model can return would be mapped to null.
        var properties = new Dictionary<string, object>
        {
            ["categoria"] = OllamaVision.Enumeracion(
                "Categoria del mensaje del cliente.",
                new[] { "estado_envio", "cotizacion", "factura", "queja_reclamo", "cambio_datos", "confirmacion_pago", "reagendar", "otro" })
        };
        Schema = OllamaVision.Schema(properties, null);
    }
}
