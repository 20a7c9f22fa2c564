/*
 * Turns a raw error response body into a short message for display and an optional longer
 * technical detail. Interpretar chooses a path by the shape of the trimmed body. An HTML start
 * marker sends it to DesdeHtml, and a leading brace or bracket tries DesdeJson. Anything else, or
 * JSON that yields no message, goes to DesdeTextoPlano. Every path ends in Truncar, which caps
 * Mensaje at 240 and Detalle at 4000 characters and turns blank text into null. The compiled regex
 * fields are static and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brimezo.Client.Helpers
{
    /// <summary>
    /// Convierte cualquier cuerpo de respuesta de error en texto legible para el usuario.
    /// </summary>
    public class MensajeDeError
    {
        /// <summary>Tope de caracteres del mensaje visible; el resto queda en el detalle del log.</summary>
        private const int LargoMaximoMensaje = 240;

        /// <summary>Tope del detalle guardado en la notificación.</summary>
        private const int LargoMaximoDetalle = 4000;

        /// <summary>
        /// Drops whole script, style and head blocks, content included, so code and metadata never
        /// reach the visible text; the backreference makes the closing tag match the opening one,
        /// and the lazy match stops at the first such closing tag.
        /// </summary>
        private static readonly Regex BloquesNoVisibles = new(
            @"<(script|style|head)[^>]*>.*?</\1>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Strips any remaining tag; it runs after BloquesNoVisibles, so script and style content
        /// is already gone.
        /// </summary>
        private static readonly Regex EtiquetasHtml = new(@"<[^>]+>", RegexOptions.Singleline);

        private static readonly Regex TituloHtml = new(
            @"<title[^>]*>(.*?)</title>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Matches a doctype or html tag anywhere in the body, not only at its start, so text
        /// written before the page can be kept as a prefix.
        /// </summary>
        private static readonly Regex InicioHtml = new(@"<!doctype\s+html|<html[\s>]", RegexOptions.IgnoreCase);

        /// <summary>
        /// Runs of two or more spaces or tabs; Limpiar has already turned line breaks into spaces
        /// before this is applied.
        /// </summary>
        private static readonly Regex EspaciosRepetidos = new(@"[ \t]{2,}");

        /// <summary>
        /// Captures the non-blank token after "Request ID:", matched case-insensitively.
        /// </summary>
        private static readonly Regex IdDeSolicitud = new(@"Request ID:\s*(\S+)", RegexOptions.IgnoreCase);

        /// <summary>Mensaje corto apto para mostrarse junto al ícono de error.</summary>
        public string Mensaje { get; private set; }

        /// <summary>Contexto técnico para la notificación; null cuando no hay nada que agregar.</summary>
        public string Detalle { get; private set; }

        /// <summary>
        /// Convierte el cuerpo de una respuesta en un mensaje legible. Nunca devuelve null ni un cuerpo crudo.
        /// </summary>
        public static MensajeDeError Interpretar(string cuerpo)
        {
            // Null, empty or whitespace-only bodies get a fixed generic message with Detalle left
            // null.
            if (string.IsNullOrWhiteSpace(cuerpo))
            {
                return new MensajeDeError { Mensaje = "El servidor no devolvió detalles del error. Vuelve a intentarlo." };
            }

            // Trimming first lets a body with leading whitespace still be recognised by its first
            // "{", "[" or doctype.
            string texto = cuerpo.Trim();

            // Example: for "Falló: <!DOCTYPE html>…" the match is at index 7, so prefijo becomes
            // "Falló:" and only the page from the doctype on is parsed as HTML.
            Match inicioHtml = InicioHtml.Match(texto);
            if (inicioHtml.Success)
            {
                string prefijo = Limpiar(texto.Substring(0, inicioHtml.Index));
                return DesdeHtml(texto.Substring(inicioHtml.Index), prefijo);
            }

            // A JSON array root makes DesdeJson return null, so arrays, like unparsable JSON, fall
            // through to the plain-text path.
            if (texto.StartsWith("{", StringComparison.Ordinal) || texto.StartsWith("[", StringComparison.Ordinal))
            {
                MensajeDeError desdeJson = DesdeJson(texto);
                if (desdeJson != null)
                {
                    return desdeJson;
                }
            }

            return DesdeTextoPlano(texto);
        }

        private static MensajeDeError DesdeHtml(string html, string prefijo)
        {
            Match match = TituloHtml.Match(html);
            string titulo = match.Success
                ? Limpiar(WebUtility.HtmlDecode(match.Groups[1].Value))
                : null;

            // Order matters: blocks are removed first, then tags, and entities are decoded only
            // afterwards, so an encoded "&lt;" becomes visible text instead of being stripped as a
            // tag.
            string visible = BloquesNoVisibles.Replace(html, " ");
            visible = EtiquetasHtml.Replace(visible, " ");
            visible = Limpiar(WebUtility.HtmlDecode(visible));

            string mensaje;
            // The three cases are checked in order, and the ASP.NET error page wins even if it
            // also contains the application's loader script.
            if (EsPaginaDeErrorDeAspNet(visible))
            {
                mensaje = "El servidor no pudo procesar la solicitud (error interno). " +
                          "El detalle completo queda en el log del servidor.";

                // The reference is searched in the visible text, so it is found even when it sat
                // inside markup.
                Match id = IdDeSolicitud.Match(visible);
                if (id.Success)
                {
                    mensaje += " Referencia: " + id.Groups[1].Value;
                }
            }
            else if (EsLaPaginaDeLaAplicacion(html, titulo))
            {
                // Reached when the page contains the blazor.webassembly.js loader or its title is
                // "Brimezo", meaning the response was the client shell rather than an API reply.
                mensaje = "El servidor devolvió la página de la aplicación en vez de una respuesta. " +
                          "Puede que la sesión haya expirado o que la ruta del API no exista.";
            }
            else
            {
                // A page of any other kind falls back to its title, or to a generic sentence when
                // it has none.
                mensaje = string.IsNullOrWhiteSpace(titulo)
                    ? "El servidor respondió con una página HTML en vez de un mensaje de error."
                    : titulo;
            }

            if (!string.IsNullOrWhiteSpace(prefijo))
            {
                // Trailing colons and spaces are trimmed from the prefix before a single ": " is
                // added, so "Falló:" becomes "Falló: " followed by the message.
                mensaje = prefijo.TrimEnd(':', ' ') + ": " + mensaje;
            }

            // Detalle is always the page's visible text, so the full page content stays available
            // for the notification.
            return new MensajeDeError
            {
                Mensaje = Truncar(mensaje, LargoMaximoMensaje),
                Detalle = Truncar(visible, LargoMaximoDetalle)
            };
        }

        private static bool EsPaginaDeErrorDeAspNet(string visible)
        {
            // These are plain case-sensitive substring checks on the decoded text.
            return visible.Contains("An error occurred while processing your request")
                || visible.Contains("An unhandled exception occurred while processing the request")
                || visible.Contains("Development Mode");
        }

        private static bool EsLaPaginaDeLaAplicacion(string html, string titulo)
        {
            return html.Contains("blazor.webassembly.js")
                || string.Equals(titulo, "Brimezo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null whenever no message can be built, including invalid JSON, which lets
        /// Interpretar fall back to treating the body as text.
        /// </summary>
        private static MensajeDeError DesdeJson(string json)
        {
            try
            {
                using JsonDocument documento = JsonDocument.Parse(json);
                JsonElement raiz = documento.RootElement;

                // A root that is just a JSON string, such as "\"No encontrado\"", is unwrapped and
                // handled like plain text.
                if (raiz.ValueKind == JsonValueKind.String)
                {
                    return DesdeTextoPlano(raiz.GetString());
                }

                if (raiz.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                string titulo = LeerTexto(raiz, "title");
                // The first non-blank string among detail, message, Message and error is used.
                // Property lookup is case-sensitive, which is why both spellings of message are
                // tried.
                string detalle = LeerTexto(raiz, "detail") ?? LeerTexto(raiz, "message") ?? LeerTexto(raiz, "Message")
                                 ?? LeerTexto(raiz, "error");
                List<string> errores = LeerErroresDeValidacion(raiz);
                string rastro = LeerTexto(raiz, "stackTrace") ?? LeerTexto(raiz, "exception");

                // Validation errors take priority. The generic ASP.NET summary "One or more
                // validation errors…" is replaced with a Spanish sentence, and the list of errors
                // becomes the detail.
                if (errores.Count > 0)
                {
                    string resumen = detalle ?? titulo;
                    if (string.IsNullOrWhiteSpace(resumen)
                        || resumen.StartsWith("One or more validation errors", StringComparison.OrdinalIgnoreCase))
                    {
                        resumen = "Hay datos inválidos en la solicitud.";
                    }

                    return new MensajeDeError
                    {
                        Mensaje = Truncar(resumen, LargoMaximoMensaje),
                        Detalle = Truncar(string.Join(Environment.NewLine, errores), LargoMaximoDetalle)
                    };
                }

                // Without validation errors, detail is preferred over title; an object with
                // neither yields null.
                string mensaje = detalle ?? titulo;
                if (string.IsNullOrWhiteSpace(mensaje))
                {
                    return null;
                }

                // The message is flattened with Limpiar before truncation, while ArmarDetalle
                // receives the raw message text.
                return new MensajeDeError
                {
                    Mensaje = Truncar(Limpiar(mensaje), LargoMaximoMensaje),
                    Detalle = ArmarDetalle(mensaje, rastro)
                };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Treats text as technical when it has a stack-trace line, contains "Exception:", or is
        /// longer than 240 characters. Only in that case is the full text kept as Detalle.
        /// </summary>
        private static MensajeDeError DesdeTextoPlano(string texto)
        {
            texto = QuitarComillas(texto ?? string.Empty).Trim();

            if (texto.Length == 0)
            {
                return new MensajeDeError { Mensaje = "El servidor no devolvió detalles del error. Vuelve a intentarlo." };
            }

            // Example: a 300-character single line has no newline, so the first line is the whole
            // text. Its first 240 characters plus "…" become Mensaje, and the full text becomes
            // Detalle.
            string primeraLinea = Limpiar(texto.Split('\n')[0]);

            if (texto.Contains("\n   at ") || texto.Contains("Exception:") || texto.Length > LargoMaximoMensaje)
            {
                return new MensajeDeError
                {
                    Mensaje = Truncar(string.IsNullOrWhiteSpace(primeraLinea) ? texto : primeraLinea, LargoMaximoMensaje),
                    Detalle = Truncar(texto, LargoMaximoDetalle)
                };
            }

            // Short text is returned as it is, without Limpiar, and with no Detalle.
            return new MensajeDeError { Mensaje = texto };
        }

        /// <summary>
        /// A stack trace or exception text always becomes the detail. Otherwise a message of 240
        /// characters or fewer needs none, and a longer one is kept whole as the detail.
        /// </summary>
        private static string ArmarDetalle(string mensaje, string tecnico)
        {
            if (!string.IsNullOrWhiteSpace(tecnico))
            {
                return Truncar(tecnico, LargoMaximoDetalle);
            }

            if (mensaje.Length <= LargoMaximoMensaje)
            {
                return null;
            }

            return Truncar(mensaje, LargoMaximoDetalle);
        }

        /// <summary>
        /// Collects every string under an "errors" object, each with a leading bullet; field names
        /// are not included and non-string array items are skipped.
        /// </summary>
        private static List<string> LeerErroresDeValidacion(JsonElement raiz)
        {
            List<string> mensajes = new();

            if (!raiz.TryGetProperty("errors", out JsonElement errores) || errores.ValueKind != JsonValueKind.Object)
            {
                return mensajes;
            }

            foreach (JsonProperty propiedad in errores.EnumerateObject())
            {
                if (propiedad.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement error in propiedad.Value.EnumerateArray())
                    {
                        if (error.ValueKind == JsonValueKind.String)
                        {
                            mensajes.Add("• " + error.GetString());
                        }
                    }
                }
                else if (propiedad.Value.ValueKind == JsonValueKind.String)
                {
                    mensajes.Add("• " + propiedad.Value.GetString());
                }
            }

            return mensajes;
        }

        /// <summary>
        /// Returns the trimmed string, or null when the property is missing, is not a string, or is
        /// blank.
        /// </summary>
        private static string LeerTexto(JsonElement objeto, string propiedad)
        {
            if (objeto.TryGetProperty(propiedad, out JsonElement valor)
                && valor.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(valor.GetString()))
            {
                return valor.GetString().Trim();
            }

            return null;
        }

        /// <summary>
        /// Removes one surrounding pair of double quotes and unescapes \" only; the length check
        /// keeps a lone quote character as it is.
        /// </summary>
        private static string QuitarComillas(string texto)
        {
            texto = texto.Trim();

            if (texto.Length > 1 && texto.StartsWith("\"", StringComparison.Ordinal) && texto.EndsWith("\"", StringComparison.Ordinal))
            {
                return texto.Substring(1, texto.Length - 2).Replace("\\\"", "\"");
            }

            return texto;
        }

        /// <summary>
        /// Null or empty input becomes an empty string, never null, so callers can concatenate or
        /// test the result directly.
        /// </summary>
        private static string Limpiar(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return string.Empty;
            }

            string sinSaltos = texto.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return EspaciosRepetidos.Replace(sinSaltos, " ").Trim();
        }

        /// <summary>
        /// Blank input returns null. Longer text is cut to largo characters, trimmed, and given
        /// "…", so the result can be largo + 1 characters long; a 300-character text with largo 240
        /// yields 241 characters.
        /// </summary>
        private static string Truncar(string texto, int largo)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }

            texto = texto.Trim();

            if (texto.Length > largo)
            {
                return texto.Substring(0, largo).TrimEnd() + "…";
            }

            return texto;
        }
    }
}
