/*
 * Builds request bodies for Ollama's /api/chat endpoint that ask for structured output, and reads
 * its responses. The schema helpers (Schema, Texto, Numero and the others) return plain
 * dictionaries that System.Text.Json serializes as JSON Schema. CuerpoConImagen and CuerpoConTexto
 * each build a user message and share Cuerpo, which sets deterministic options, the format schema
 * and non-streaming mode. ParseRespuesta deserializes the JSON that the model places in
 * message.content. ParseEvalStats reads the timing counters at the root of the same response.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Piezas comunes del cliente de vision de Ollama (<c>POST /api/chat</c> con salida
/// estructurada via <c>format</c>). Separado de la logica de cada documento para que
/// etiqueta de envio y guia madre compartan la construccion del cuerpo en lugar de
/// copiarla - y para que el esquema se arme con un ayudante en lugar de a mano.
/// </summary>
public static class OllamaVision
{
    /// <summary>
    /// Arma un esquema JSON tipo objeto. Sin <paramref name="requeridos"/> todas las propiedades
    /// van como requeridas; los campos de texto y numero admiten null, asi que un campo ilegible
    /// no hace fallar la extraccion del resto.
    /// </summary>
    public static Dictionary<string, object> Schema(
        Dictionary<string, object> propiedades,
        IEnumerable<string>? requeridos = null)
    {
        // The key names are copied out, so the "required" array lists exactly the properties in
        // their order. A caller-supplied list is used as given and is not checked against the
        // properties.
        var nombres = new List<string>();
        foreach (var n in propiedades.Keys) nombres.Add(n);
        return new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = propiedades,
            ["required"] = requeridos == null ? nombres.ToArray() : new List<string>(requeridos).ToArray(),
        };
    }

    /// <summary>
    /// Texto and Numero accept null as well as their own type. Booleano and Enumeracion do not, so
    /// the model must always give those fields a value, which is why the label schema offers
    /// "unknown" as an enum value.
    /// </summary>
    public static Dictionary<string, object> Texto(string descripcion) => new()
    {
        ["type"] = new object[] { "string", "null" },
        ["description"] = descripcion,
    };

    public static Dictionary<string, object> Numero(string descripcion) => new()
    {
        ["type"] = new object[] { "number", "null" },
        ["description"] = descripcion,
    };

    public static Dictionary<string, object> Booleano(string descripcion) => new()
    {
        ["type"] = "boolean",
        ["description"] = descripcion,
    };

    public static Dictionary<string, object> Enumeracion(string descripcion, params string[] valores) => new()
    {
        ["type"] = "string",
        ["enum"] = valores,
        ["description"] = descripcion,
    };

    public static Dictionary<string, object> Arreglo(string descripcion, Dictionary<string, object> item) => new()
    {
        ["type"] = "array",
        ["description"] = descripcion,
        ["items"] = item,
    };

    /// <summary>
    /// Cuerpo de <c>POST /api/chat</c> con una imagen adjunta. <paramref name="numCtx"/> va por
    /// peticion en lugar de fijarlo en el modelo. <paramref name="maxTokens"/> con 0 no limita
    /// la respuesta.
    /// </summary>
    public static Dictionary<string, object> CuerpoConImagen(
        string modelo,
        string sistema,
        string instruccion,
        string base64Imagen,
        Dictionary<string, object> schema,
        int numCtx,
        int maxTokens = 1024,
        string keepAlive = "10m")
    {
        var mensajeUsuario = new Dictionary<string, object>
        {
            ["role"] = "user",
            ["content"] = instruccion,
            ["images"] = new[] { base64Imagen }
        };
        return Cuerpo(modelo, sistema, mensajeUsuario, schema, numCtx, maxTokens, keepAlive);
    }

    /// <summary>
    /// Cuerpo de <c>POST /api/chat</c> con el texto en lugar de una imagen. La guia madre lo
    /// usa con el texto ya extraido de su caratula.
    /// </summary>
    public static Dictionary<string, object> CuerpoConTexto(
        string modelo,
        string sistema,
        string instruccion,
        Dictionary<string, object> schema,
        int numCtx,
        int maxTokens = 1024,
        string keepAlive = "10m")
    {
        var mensajeUsuario = new Dictionary<string, object>
        {
            ["role"] = "user",
            ["content"] = instruccion,
        };
        return Cuerpo(modelo, sistema, mensajeUsuario, schema, numCtx, maxTokens, keepAlive);
    }

    private static Dictionary<string, object> Cuerpo(
        string modelo,
        string sistema,
        Dictionary<string, object> mensajeUsuario,
        Dictionary<string, object> schema,
        int numCtx,
        int maxTokens,
        string keepAlive)
    {
        // Temperature 0 makes the model transcribe the same way on every call. num_predict is set
        // only for positive maxTokens, so 0 or a negative value means no output limit.
        var options = new Dictionary<string, object>
        {
            ["temperature"] = 0,
            ["num_ctx"] = numCtx,
        };
        if (maxTokens > 0) options["num_predict"] = maxTokens;

        // With stream set to false, Ollama sends a single JSON object whose message.content holds
        // the structured answer, which is the shape that ParseRespuesta and ParseEvalStats read.
        return new Dictionary<string, object>
        {
            ["model"] = modelo,
            ["messages"] = new object[]
            {
                new Dictionary<string, object> { ["role"] = "system", ["content"] = sistema },
                mensajeUsuario
            },
            ["format"] = schema, // salida estructurada garantizada por Ollama
            ["stream"] = false,
            // Sin razonamiento: el modelo solo transcribe.
            ["think"] = false,
            ["keep_alive"] = keepAlive,
            ["options"] = options
        };
    }

    /// <summary>
    /// Metricas de evaluacion de una respuesta de Ollama.
    /// </summary>
    public class EvalStats
    {
        /// <summary>Duracion total de la peticion dentro de Ollama (carga + prefill + generacion).</summary>
        public double? TotalSeconds { get; set; }

        public long? EvalCount { get; set; }

        public double? EvalSeconds { get; set; }

        /// <summary>
        /// This is null when either counter is missing or the eval time is 0. Example: eval_count
        /// 200 over an eval_duration of 4e9 ns gives EvalSeconds 4 and 50 tokens per second.
        /// </summary>
        public double? TokensPerSecond => EvalCount.HasValue && EvalSeconds is > 0
            ? EvalCount.Value / EvalSeconds.Value
            : (double?)null;
    }

    /// <summary>
    /// Extrae metricas de los campos en nanosegundos de la raiz de la respuesta. No devuelve null
    /// por no encontrarlas: los campos ausentes quedan en null y quien llama decide.
    /// </summary>
    public static EvalStats? ParseEvalStats(string? responseJson)
    {
        // Blank input, malformed JSON and a root that is not an object give null. A valid object
        // with none of the counters still gives an EvalStats whose fields are all null.
        if (string.IsNullOrWhiteSpace(responseJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var stats = new EvalStats();
            // Ollama reports durations in nanoseconds, so 12,500,000,000 becomes 12.5 seconds.
            if (LeerEntero(root, "total_duration", out var total)) stats.TotalSeconds = total / 1e9;
            if (LeerEntero(root, "eval_count", out var count)) stats.EvalCount = count;
            if (LeerEntero(root, "eval_duration", out var eval)) stats.EvalSeconds = eval / 1e9;
            return stats;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// This gives false, with valor set to 0, when the property is missing, is not a number, or
    /// does not fit in an Int64, for example 1.5.
    /// </summary>
    private static bool LeerEntero(JsonElement root, string propiedad, out long valor)
    {
        valor = 0;
        return root.TryGetProperty(propiedad, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt64(out valor);
    }

    /// <summary>
    /// Extrae el JSON del mensaje de respuesta y lo deserializa. Devuelve <see langword="null"/>
    /// si la respuesta no trae contenido legible - quien llama decide como fallarlo.
    /// </summary>
    public static T? ParseRespuesta<T>(string? responseJson) where T : class
    {
        // Unlike ParseEvalStats, this method does not catch errors: malformed outer JSON, or
        // content that is not a string or not valid JSON, raises an exception. Only blank input, a
        // missing message or content, or blank content gives null.
        if (string.IsNullOrWhiteSpace(responseJson)) return null;
        using var doc = JsonDocument.Parse(responseJson);
        if (!doc.RootElement.TryGetProperty("message", out var message)) return null;
        if (!message.TryGetProperty("content", out var contenido)) return null;

        var json = contenido.GetString();
        if (string.IsNullOrWhiteSpace(json)) return null;

        // The content is itself a JSON document produced according to the schema. It is
        // deserialized with the default serializer options into the DTO.
        return JsonSerializer.Deserialize<T>(json);
    }
}
