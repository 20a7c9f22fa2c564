/*
 * Stands in for an Ollama server under /ollama, as OcrNodeCoordinator (GET api/version) and the
 * Ollama readers and classifiers (POST api/chat, non-streaming, with a JSON-schema "format") call
 * it. There is no model here that reads images or text, so api/chat answers in the shape asked
 * for and says so: message.content is a JSON object of the requested schema with every field it
 * cannot know left null (or false, an empty list, or the "unknown"/first choice of an enum), and
 * plain text fields that may not be null carry "stand-in: sin modelo". Without a format, the
 * content is that sentence.
 */
using System.Text.Json.Nodes;

namespace ServiciosExternos
{
    public static class Ollama
    {
        private const string Aviso = "stand-in: sin modelo";

        public static void Mapear(WebApplication app)
        {
            app.MapGet("/ollama/api/version", () => Results.Json(new JsonObject { ["version"] = "0.0.0-stand-in" }));
            app.MapPost("/ollama/api/chat", async (HttpRequest request) =>
            {
                JsonObject cuerpo;
                try { cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject; }
                catch (System.Text.Json.JsonException) { cuerpo = null; }
                var modelo = (string)cuerpo?["model"];
                if (string.IsNullOrWhiteSpace(modelo))
                    return Results.Json(new JsonObject { ["error"] = "model is required" }, statusCode: 400);
                var contenido = cuerpo["format"] is JsonObject esquema
                    ? Llenar(esquema)?.ToJsonString() ?? "null"
                    : Aviso + ".";
                return Results.Json(new JsonObject
                {
                    ["model"] = modelo,
                    ["created_at"] = DateTime.UtcNow.ToString("o"),
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = contenido },
                    ["done_reason"] = "stop",
                    ["done"] = true,
                    ["total_duration"] = 0,
                    ["eval_count"] = 0,
                    ["eval_duration"] = 0,
                });
            });
        }

        private static JsonNode Llenar(JsonObject esquema)
        {
            var tipos = esquema["type"] is JsonArray lista ? lista.Select(t => (string)t).ToList() : new List<string> { (string)esquema["type"] };
            if (esquema["enum"] is JsonArray opciones && opciones.Count > 0)
                return (opciones.FirstOrDefault(o => (string)o == "unknown") ?? opciones[0]).DeepClone();
            if (tipos.Contains("null")) return null;
            if (tipos.Contains("object"))
            {
                var objeto = new JsonObject();
                if (esquema["properties"] is JsonObject propiedades)
                    foreach (var (nombre, sub) in propiedades)
                        objeto[nombre] = sub is JsonObject s ? Llenar(s) : null;
                return objeto;
            }
            if (tipos.Contains("array")) return new JsonArray();
            if (tipos.Contains("boolean")) return false;
            if (tipos.Contains("number") || tipos.Contains("integer")) return 0;
            return Aviso;
        }
    }
}
