/*
 * The calls the pages make to the server's API: the URL is relative to the server's address
 * ("api/..."), bodies go as JSON, and every call returns an HttpResponseWrapper.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brimezo.Client.Repositorios
{
    public interface IRepositorio
    {
        Task<HttpResponseWrapper<T>> Get<T>(string url);
        Task<HttpResponseWrapper<T>> Get<T>(string url, CancellationToken cancellationToken);
        Task<HttpResponseWrapper<byte[]>> GetBytes(string url);
        Task<HttpResponseWrapper<object>> Post<T>(string url, T enviar);
        Task<HttpResponseWrapper<TResponse>> Post<T, TResponse>(string url, T enviar);
        Task<HttpResponseWrapper<object>> Put<T>(string url, T enviar);
        Task<HttpResponseWrapper<TResponse>> Put<T, TResponse>(string url, T enviar);
        Task<HttpResponseWrapper<object>> Delete(string url);
    }
}
