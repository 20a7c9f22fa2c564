/*
 * Turns a WhatsApp attachment into verified bytes, a MIME type taken from its leading bytes and a
 * cleaned file name. Two entry points feed the same Validar step. LeerIncrustado searches the
 * webhook payload and then the message for an object carrying base64 data and a mimetype.
 * DescargarAsync posts the message id to the chosen account's media action, reads the reply under
 * a size cap and searches it the same way, following a returned URL only for the download-media
 * action. Failures surface as WaapiMediaException, whose Temporal flag separates retryable errors
 * from final ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Ordenes;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog.Context;
namespace Brimezo.Server.Services.WhatsApp
{
    /// <summary>
    /// Carries the retry decision with the error: Temporal is set for 408, 409, 429 and 5xx
    /// replies, for an expired temporary URL and for an unusable response, and is cleared for size
    /// overruns, unauthorized hosts and other statuses.
    /// </summary>
    public class WaapiMediaException : Exception
    {
        public bool Temporal { get; }
        public WaapiMediaException(string message, bool temporal) : base(message) { Temporal = temporal; }
    }

    /// <summary>Adjunto descargado, ya verificado.</summary>
    public class WaapiMedia
    {
        /// <summary>
        /// Validar measures this array's Length against the size cap and sniffs its first bytes for
        /// the MIME type, so it must hold the decoded content by the time Validar runs.
        /// </summary>
        public byte[] Contenido { get; set; }
        public string NombreArchivo { get; set; }

        /// <summary>MIME normalizado (sin parámetros).</summary>
        public string MimeType { get; set; }
    }

    /// <summary>
    /// Descarga y verifica adjuntos recibidos por WhatsApp a través de WAAPI. El proveedor
    /// puede entregarlos de dos maneras: ya incrustados como base64 dentro del mensaje, o
    /// disponibles desde el endpoint Get Message Media. Ambos caminos se leen aquí.
    /// </summary>
    public class WaapiMediaFetcher : IWaapiMediaFetcher
    {
        private readonly HttpClient _http;
        private readonly WaapiOptions _opts;
        private readonly ILogger<WaapiMediaFetcher> _logger;

        public WaapiMediaFetcher(HttpClient http, IOptions<WaapiOptions> opts, ILogger<WaapiMediaFetcher> logger)
        {
            _http = http;
            _opts = opts.Value;
            _logger = logger;
            // A zero or negative TimeoutSeconds leaves the injected client's existing timeout in
            // place.
            if (_opts.TimeoutSeconds > 0)
                _http.Timeout = TimeSpan.FromSeconds(_opts.TimeoutSeconds);
        }

        /// <summary>Lee un adjunto que el proveedor ya entregó dentro del webhook.</summary>
        public WaapiMedia LeerIncrustado(JsonElement payload, JsonElement message)
        {
            // The payload is searched first, so media found there wins over media in the message.
            // If neither has any, Validar returns null and so does this method, while oversize
            // content throws instead.
            return Validar(BuscarMedia(payload) ?? BuscarMedia(message));
        }

        /// <summary>Descarga el adjunto de un mensaje por su id usando la acción configurada.</summary>
        public async Task<WaapiMedia> DescargarAsync(string cuentaKey, string messageId, CancellationToken ct = default)
        {
            // A blank id returns null without any request, unlike an unusable response, which
            // throws.
            if (string.IsNullOrWhiteSpace(messageId)) return null;

            // Account keys match case-insensitively. An unknown key is logged and returns null,
            // the same result as a blank id.
            var cuenta = _opts.ObtenerCuentas().FirstOrDefault(x =>
                string.Equals(x.Key, cuentaKey, StringComparison.OrdinalIgnoreCase));
            if (cuenta == null)
            {
                _logger.LogWarning("No se puede descargar el adjunto: la cuenta WAAPI {CuentaKey} ya no esta configurada", cuentaKey);
                return null;
            }

            // Trailing slashes are trimmed from the base and both slashes from the action. A
            // configured "/download-media/" therefore builds a clean URL and still matches the
            // download-media check below.
            var baseUrl = (string.IsNullOrWhiteSpace(_opts.BaseUrl) ? "https://waapi.app/api/v1" : _opts.BaseUrl).TrimEnd('/');
            var accion = string.IsNullOrWhiteSpace(_opts.MediaAction) ? "get-message-media" : _opts.MediaAction.Trim('/');
            var url = $"{baseUrl}/instances/{cuenta.InstanceId}/client/action/{accion}";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cuenta.Token);
            request.Content = JsonContent.Create(new { messageId, includeMedia = true });

            // Only headers are awaited, so the body can be streamed through ReadLimited instead of
            // being buffered whole by HttpClient.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                throw new WaapiMediaException(
                    $"WAAPI respondió {status} al descargar el archivo.",
                    // 408/429/409 y los 5xx son temporales; el resto es definitivo.
                    temporal: status == 408 || status == 429 || status == 409 || status >= 500);
            }

            // The JSON body is capped before parsing; a declared or streamed length past the cap
            // throws a non-temporary exception.
            var bytes = await WaapiMediaUrlDownloader.ReadLimited(response, 25_165_824, ct);
            using var json = JsonDocument.Parse(bytes);
            // The reply is searched with the same rules as a webhook, so base64 nested up to six
            // levels deep is found.
            var media = BuscarMedia(json.RootElement);

            // Algunos proveedores devuelven una URL en lugar de base64. Únicamente se sigue
            // cuando el host figura de forma explícita en la configuración.
            if (media == null && accion == "download-media")
            {
                // BuscarUrl returns the first matching string in depth-first property order, and
                // Download then decides whether that host may be fetched.
                var urlMedia = BuscarUrl(json.RootElement);
                if (urlMedia != null)
                    media = await WaapiMediaUrlDownloader.Download(urlMedia, _opts, ct);
            }

            // A reply with neither base64 nor a usable URL counts as temporary, so it can be
            // retried.
            return Validar(media) ?? throw new WaapiMediaException(
                "WAAPI no entregó contenido utilizable; revisa la acción de descarga configurada.", true);
        }

        /// <summary>
        /// Only objects are walked, and arrays are never entered, so a URL inside an array element
        /// is not found. Nesting deeper than five levels is ignored.
        /// </summary>
        internal static string BuscarUrl(JsonElement element, int depth = 0)
        {
            if (depth > 5 || element.ValueKind != JsonValueKind.Object) return null;
            foreach (var prop in element.EnumerateObject())
            {
                if ((prop.Name == "url" || prop.Name == "downloadUrl" || prop.Name == "download_url" || prop.Name == "mediaUrl") &&
                    prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
                var child = BuscarUrl(prop.Value, depth + 1);
                if (child != null) return child;
            }
            return null;
        }

        private WaapiMedia Validar(WaapiMedia media)
        {
            if (media == null) return null;

            // The configured size is clamped to 1..15 MB. For example, MaxMediaMegabytes = 0 gives
            // 1,048,576 bytes and 40 gives 15 MB.
            var limite = Math.Min(15, Math.Max(1, _opts.MaxMediaMegabytes)) * 1024L * 1024L;
            if (media.Contenido.Length > limite)
            {
                _logger.LogWarning("Adjunto de WhatsApp descartado por tamano: {Bytes} bytes supera el limite de {Limite} MB",
                    (long)media.Contenido.Length, _opts.MaxMediaMegabytes);
                throw new WaapiMediaException("El archivo supera el límite de 15 MB.", false);
            }

            // The type read from the content replaces whatever the provider declared. A JPEG
            // labeled application/pdf is kept as image/jpeg, and unrecognized content becomes
            // application/octet-stream. The file name's extension is then chosen from this
            // verified type.
            media.MimeType = VerificarMime(media.Contenido);
            media.NombreArchivo = NombreSeguro(media.NombreArchivo, media.MimeType);
            return media;
        }

        /// <summary>Verifica la firma de archivo cuando el formato es reconocible.</summary>
        internal static string VerificarMime(byte[] b)
        {
            // Signatures are tested in order and the first match wins. Each test first checks the
            // array is long enough, so empty or short input falls through to
            // application/octet-stream.
            if (b.Length >= 5 && Encoding.ASCII.GetString(b, 0, 5) == "%PDF-") return "application/pdf";
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length >= 8 && b.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
            if (b.Length >= 6 && (Encoding.ASCII.GetString(b, 0, 6) == "GIF87a" || Encoding.ASCII.GetString(b, 0, 6) == "GIF89a")) return "image/gif";
            if (b.Length >= 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP") return "image/webp";
            if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "OggS") return "audio/ogg";
            // Only the four bytes at offset 4 are tested, so any ftyp-based container is reported
            // as video/mp4.
            if (b.Length >= 12 && Encoding.ASCII.GetString(b, 4, 4) == "ftyp") return "video/mp4";
            return "application/octet-stream";
        }

        /// <summary>
        /// Recorre el webhook buscando un objeto de media con datos y mimetype. El formato exacto
        /// del proveedor no es fijo, por eso se acepta cualquier nombre de campo de los más comunes.
        /// </summary>
        internal static WaapiMedia BuscarMedia(JsonElement nodo, int profundidad = 0)
        {
            // A node is tested before its children, so the shallowest matching object along the
            // search order wins. Past depth six the search stops.
            if (profundidad > 6) return null;

            if (nodo.ValueKind == JsonValueKind.Object)
            {
                var media = LeerMediaDeObjeto(nodo);
                if (media != null) return media;

                foreach (var prop in nodo.EnumerateObject())
                {
                    // La propiedad "_data" del mensaje no se recorre.
                    if (string.Equals(prop.Name, "_data", StringComparison.OrdinalIgnoreCase)) continue;

                    var encontrado = BuscarMedia(prop.Value, profundidad + 1);
                    if (encontrado != null) return encontrado;
                }
            }
            else if (nodo.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in nodo.EnumerateArray())
                {
                    var encontrado = BuscarMedia(item, profundidad + 1);
                    if (encontrado != null) return encontrado;
                }
            }

            return null;
        }

        private static WaapiMedia LeerMediaDeObjeto(JsonElement obj)
        {
            // An object qualifies only with both a non-blank data field and a non-blank mime field
            // whose data decodes to at least one byte. Otherwise null lets the search continue
            // elsewhere.
            var data = PrimeraCadena(obj, "data", "base64", "content", "fileData");
            if (string.IsNullOrWhiteSpace(data)) return null;

            var mime = PrimeraCadena(obj, "mimetype", "mimeType", "mime_type", "contentType");
            if (string.IsNullOrWhiteSpace(mime)) return null;

            // Oversize encoded text throws here instead of returning null, which ends the whole
            // search.
            var bytes = DecodificarBase64(data);
            if (bytes == null || bytes.Length == 0) return null;

            return new WaapiMedia
            {
                Contenido = bytes,
                MimeType = NormalizarMime(mime),
                NombreArchivo = PrimeraCadena(obj, "filename", "fileName", "file_name", "name"),
            };
        }

        internal static byte[] DecodificarBase64(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            // Length is checked before Trim, so surrounding whitespace counts toward the cap.
            if (valor.Length > 25_165_824) throw new WaapiMediaException("El archivo codificado supera el límite permitido.", false);

            var texto = valor.Trim();
            // Algunos proveedores envuelven el base64 en un data URL; se descarta el prefijo.
            var coma = texto.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            // Everything through "base64," is dropped, so "data:image/png;base64,AAAA" keeps only
            // "AAAA".
            if (coma >= 0)
                texto = texto.Substring(coma + "base64,".Length);

            // Line breaks and spaces inside the text are removed, and a copy is made only when
            // some whitespace exists.
            if (texto.Any(char.IsWhiteSpace))
                texto = new string(texto.Where(c => !char.IsWhiteSpace(c)).ToArray());

            try
            {
                // Malformed input yields null rather than an exception, so the caller treats the
                // object as having no media.
                return Convert.FromBase64String(texto);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first listed property that holds a non-blank string. Names match exactly,
        /// and non-string or blank values are skipped in favor of later names.
        /// </summary>
        private static string PrimeraCadena(JsonElement obj, params string[] nombres)
        {
            foreach (var n in nombres)
            {
                if (obj.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var s = v.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        internal static string NormalizarMime(string mime)
        {
            if (string.IsNullOrWhiteSpace(mime)) return null;
            // Parameters and case are dropped: "Image/JPEG; charset=x" becomes "image/jpeg".
            return mime.Split(';')[0].Trim().ToLowerInvariant();
        }

        /// <summary>
        /// WAAPI puede anidar el id del mensaje como objeto con la propiedad "_serialized".
        /// </summary>
        internal static string LeerMessageId(JsonElement message)
        {
            // Numeric, null or missing ids all return null, as does an object id without a
            // non-blank _serialized string.
            if (!message.TryGetProperty("id", out var id)) return null;
            if (id.ValueKind == JsonValueKind.String) return id.GetString();
            if (id.ValueKind == JsonValueKind.Object) return PrimeraCadena(id, "_serialized");
            return null;
        }

        /// <summary>
        /// Conserva la extensión informada por el proveedor. Sin nombre ni extensión se construye
        /// uno con fecha y la extensión correspondiente al MIME verificado.
        /// </summary>
        internal static string NombreSeguro(string nombre, string mimeType)
        {
            // Path separators become underscores first, then other invalid characters. Leading and
            // trailing underscores, dots and spaces are then stripped. For example,
            // "../etc/passwd" becomes ".._etc_passwd", then "etc_passwd", which has no dot and so
            // gets the MIME extension.
            var limpio = (nombre ?? "").Replace('\\', '_').Replace('/', '_').Trim();

            if (limpio.Length > 0)
            {
                foreach (var ch in Path.GetInvalidFileNameChars()) limpio = limpio.Replace(ch, '_');
                limpio = limpio.Trim('_', '.', ' ');
            }

            if (limpio.Length == 0)
            {
                // The fallback name uses local server time to the second, e.g.
                // whatsapp-yyyyMMdd-HHmmss.pdf for a PDF.
                limpio = $"whatsapp-{DateTime.Now:yyyyMMdd-HHmmss}{ExtensionDe(mimeType)}";
            }
            else if (!limpio.Contains('.'))
            {
                // Only names with no dot get an extension, so a provider extension is kept even
                // when it differs from the verified MIME.
                limpio += ExtensionDe(mimeType);
            }

            // Names over 120 characters keep their last 120, so the extension survives the cut.
            return limpio.Length <= 120 ? limpio : limpio.Substring(limpio.Length - 120);
        }

        private static readonly Dictionary<string, string> Extensiones = new(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg", ["image/jpg"] = ".jpg", ["image/png"] = ".png",
            ["image/webp"] = ".webp", ["image/gif"] = ".gif", ["application/pdf"] = ".pdf",
            ["audio/ogg"] = ".ogg", ["audio/mpeg"] = ".mp3", ["video/mp4"] = ".mp4", ["text/vcard"] = ".vcf",
        };

        internal static string ExtensionDe(string mimeType)
        {
            var mime = NormalizarMime(mimeType);
            // Blank or unmapped types, including application/octet-stream, get ".bin"; lookup
            // ignores case.
            return string.IsNullOrEmpty(mime) || !Extensiones.TryGetValue(mime, out var ext) ? ".bin" : ext;
        }

        private static string Recortar(string texto)
        {
            // Text over 500 characters is cut to its first 500 plus an ellipsis; null and empty
            // pass through unchanged.
            return !string.IsNullOrEmpty(texto) && texto.Length > 500 ? texto.Substring(0, 500) + "…" : texto;
        }
    }
    /// <summary>
    /// Fetches a provider-supplied URL under two guards. The URL must name an allowed host, and the
    /// socket opens only to resolved addresses that all pass PublicAddress.
    /// </summary>
    internal static class WaapiMediaUrlDownloader
    {
        /// <summary>
        /// Requires https on port 443, no user info, and a host name rather than an IP literal
        /// whose IdnHost matches a MediaDownloadHosts entry ignoring case. An empty list admits
        /// nothing.
        /// </summary>
        internal static bool Allowed(Uri uri, WaapiOptions options) =>
            uri != null && uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo) &&
            !IPAddress.TryParse(uri.Host, out _) &&
            options.MediaDownloadHosts.Any(x => string.Equals(x, uri.IdnHost, StringComparison.OrdinalIgnoreCase));

        internal static bool PublicAddress(IPAddress ip)
        {
            // Mapped IPv4 addresses are unwrapped first, so the IPv4 ranges below apply to them
            // too.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip)) return false;
            var b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) return (b[0] & 0xE0) == 0x20;
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 ||
                (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
        }

        internal static async Task<byte[]> ReadLimited(HttpResponseMessage response, int limit, CancellationToken ct)
        {
            // A declared Content-Length over the limit fails before reading. The running check
            // still applies because the header may be absent, and a body of exactly limit bytes is
            // accepted.
            if (response.Content.Headers.ContentLength > limit) throw new WaapiMediaException("El archivo excede el límite permitido.", false);
            using var source = await response.Content.ReadAsStreamAsync(ct);
            using var target = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                if (target.Length + read > limit) throw new WaapiMediaException("El archivo excede el límite permitido.", false);
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            return target.ToArray();
        }

        internal static async Task<WaapiMedia> Download(string url, WaapiOptions options, CancellationToken ct)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !Allowed(uri, options))
                throw new WaapiMediaException("El host de descarga no está autorizado en MediaDownloadHosts.", false);
            // With redirects disabled, a reply cannot send the client to a host that Allowed never
            // checked. Bypassing the proxy lets ConnectCallback see the real destination.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
            handler.ConnectCallback = async (context, token) => {
                // Every resolved address must be public, not just one, and the socket connects
                // only to that same list, so the checked addresses are the ones used.
                var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, token);
                if (addresses.Length == 0 || addresses.Any(x => !PublicAddress(x)))
                    throw new WaapiMediaException("El destino de descarga no es una dirección pública permitida.", false);
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // Once returned, the NetworkStream owns the socket; on a failed connect the socket
                // is disposed here.
                try { await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, token); return new NetworkStream(socket, true); }
                catch { socket.Dispose(); throw; }
            };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            // Any non-success status here is marked temporary, since the URL itself is temporary.
            if (!response.IsSuccessStatusCode)
                throw new WaapiMediaException("La URL temporal no está disponible. Se solicitará una nueva.", true);
            // This cap is fixed at 15 MB; Validar then applies the configured limit, which may be
            // smaller.
            var content = await ReadLimited(response, 15 * 1024 * 1024, ct);
            return new WaapiMedia
            {
                Contenido = content,
                MimeType = WaapiMediaFetcher.VerificarMime(content),
                NombreArchivo = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"'),
            };
        }
    }
}
