/*
 * The answer of one call to the server through IRepositorio: the deserialized body (Response),
 * whether the server answered with an error status (Error), and the raw HttpResponseMessage for
 * its status code and headers. GetBody reads the body as text, which is how callers show the
 * server's error message.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Brimezo.Client.Repositorios
{
    public class HttpResponseWrapper<T>
    {
        public HttpResponseWrapper(T response, bool error, HttpResponseMessage httpResponseMessage)
        {
            Response = response;
            Error = error;
            HttpResponseMessage = httpResponseMessage;
        }

        public T Response { get; set; }
        public bool Error { get; set; }
        public HttpResponseMessage HttpResponseMessage { get; set; }

        public async Task<string> GetBody()
        {
            return await HttpResponseMessage.Content.ReadAsStringAsync();
        }
    }
}
