/*
 * IRepositorio over the HttpClient pointed at the server (Program.cs), which carries the
 * signed-in user's token (ProveedorAutenticacionJWT sets it). A success status gives the body
 * read as JSON (property names in any case, as the server writes them in camelCase); an error
 * status gives Error and leaves the body for GetBody.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brimezo.Client.Repositorios
{
    /// <summary>
    /// Every method sends with SendAsync and then checks only IsSuccessStatusCode. A failure
    /// returns the default value with Error set and the response untouched; a success returns the
    /// body converted by that method's own rule.
    /// </summary>
    public class Repositorio : IRepositorio
    {
        private readonly HttpClient httpClient;

        /// <summary>
        /// The options are shared by every call. Case-insensitive matching lets a camelCase
        /// "nombre" in the JSON fill a Nombre property.
        /// </summary>
        private static readonly JsonSerializerOptions OpcionesPorDefectoJSON = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public Repositorio(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public Task<HttpResponseWrapper<T>> Get<T>(string url) => Get<T>(url, CancellationToken.None);

        public async Task<HttpResponseWrapper<T>> Get<T>(string url, CancellationToken cancellationToken)
        {
            // Only this overload can be cancelled. The token also reaches the body read in
            // DeserializarRespuesta.
            var responseHttp = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);
            if (!responseHttp.IsSuccessStatusCode)
                return new HttpResponseWrapper<T>(default, true, responseHttp);
            var response = await DeserializarRespuesta<T>(responseHttp, cancellationToken);
            return new HttpResponseWrapper<T>(response, false, responseHttp);
        }

        /// <summary>
        /// The body is read as raw bytes, with no JSON step. On failure Response is null.
        /// </summary>
        public async Task<HttpResponseWrapper<byte[]>> GetBytes(string url)
        {
            var responseHttp = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), CancellationToken.None);
            if (!responseHttp.IsSuccessStatusCode)
                return new HttpResponseWrapper<byte[]>(null, true, responseHttp);
            var bytes = await responseHttp.Content.ReadAsByteArrayAsync();
            return new HttpResponseWrapper<byte[]>(bytes, false, responseHttp);
        }

        /// <summary>
        /// The response body is never read here, so Response is always null and Error is just the
        /// inverse of the status check. A caller that wants the server's message reads it through
        /// GetBody.
        /// </summary>
        public async Task<HttpResponseWrapper<object>> Post<T>(string url, T enviar)
        {
            var responseHttp = await httpClient.SendAsync(ConCuerpo(HttpMethod.Post, url, enviar), CancellationToken.None);
            return new HttpResponseWrapper<object>(null, !responseHttp.IsSuccessStatusCode, responseHttp);
        }

        /// <summary>
        /// Works like Get, but the request carries the JSON body built by ConCuerpo and the answer
        /// is read as TResponse.
        /// </summary>
        public async Task<HttpResponseWrapper<TResponse>> Post<T, TResponse>(string url, T enviar)
        {
            var responseHttp = await httpClient.SendAsync(ConCuerpo(HttpMethod.Post, url, enviar), CancellationToken.None);
            if (!responseHttp.IsSuccessStatusCode)
                return new HttpResponseWrapper<TResponse>(default, true, responseHttp);
            var response = await DeserializarRespuesta<TResponse>(responseHttp, CancellationToken.None);
            return new HttpResponseWrapper<TResponse>(response, false, responseHttp);
        }

        public async Task<HttpResponseWrapper<object>> Put<T>(string url, T enviar)
        {
            var responseHttp = await httpClient.SendAsync(ConCuerpo(HttpMethod.Put, url, enviar), CancellationToken.None);
            return new HttpResponseWrapper<object>(null, !responseHttp.IsSuccessStatusCode, responseHttp);
        }

        public async Task<HttpResponseWrapper<TResponse>> Put<T, TResponse>(string url, T enviar)
        {
            var responseHttp = await httpClient.SendAsync(ConCuerpo(HttpMethod.Put, url, enviar), CancellationToken.None);
            if (!responseHttp.IsSuccessStatusCode)
                return new HttpResponseWrapper<TResponse>(default, true, responseHttp);
            var response = await DeserializarRespuesta<TResponse>(responseHttp, CancellationToken.None);
            return new HttpResponseWrapper<TResponse>(response, false, responseHttp);
        }

        public async Task<HttpResponseWrapper<object>> Delete(string url)
        {
            var responseHttp = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url), CancellationToken.None);
            return new HttpResponseWrapper<object>(null, !responseHttp.IsSuccessStatusCode, responseHttp);
        }

        private static HttpRequestMessage ConCuerpo<T>(HttpMethod metodo, string url, T enviar)
        {
            // The runtime type is used, so an object or anonymous body is written with all its
            // properties.
            return new HttpRequestMessage(metodo, url)
            {
                Content = JsonContent.Create(enviar, enviar?.GetType() ?? typeof(T))
            };
        }

        private static async Task<T> DeserializarRespuesta<T>(HttpResponseMessage httpResponse, CancellationToken cancellationToken)
        {
            // The whole body is read as a string first, so the empty and plain-text cases can be
            // told apart before any JSON parsing.
            var respuestaString = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            // An empty or whitespace body, such as a 204 answer, yields default (null for
            // reference types, 0 for int) instead of a JsonException.
            if (string.IsNullOrWhiteSpace(respuestaString))
                return default;
            // A string result whose body does not start with a quote is returned as is: a body of
            // abc gives "abc". A body of "abc" with quotes is parsed as JSON and also gives abc.
            // The trim is only for the test; the returned text keeps its spaces.
            if (typeof(T) == typeof(string) && !respuestaString.TrimStart().StartsWith("\""))
                return (T)(object)respuestaString;
            // Any other body must be valid JSON for T, or JsonSerializer throws a JsonException to
            // the caller.
            return JsonSerializer.Deserialize<T>(respuestaString, OpcionesPorDefectoJSON);
        }
    }
}
