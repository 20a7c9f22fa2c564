/*
 * Extension methods on NavigationManager for query strings and return links. ObtenerQueryStrings
 * splits a given URL by hand, while ObtenerParametroQuery parses the current URL with
 * QueryHelpers. ConRetornoActual appends the current page as returnUrl. NavegarARetorno follows
 * such a link only after EsRetornoLocalSeguro confirms that it resolves to http or https on the
 * same authority as the base URI, and otherwise uses the fallback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.Linq;

namespace Brimezo.Client.Helpers
{
    /// <summary>
    /// Extensiones para el control de navegación
    /// </summary>
    public static class NavigationManagerExtensions
    {
        /// <summary>
        /// Obtiene los pares clave/valor de la URL listas para procesar
        /// </summary>
        /// <param name="url">La url</param>
        /// <returns>Los pares clave/valor</returns>
        public static Dictionary<string, string> ObtenerQueryStrings(this NavigationManager navigationManager, string url)
        {
            // Returns null rather than an empty dictionary when there is no query or when the URL
            // ends in "?".
            if (string.IsNullOrWhiteSpace(url)
                || !url.Contains("?")
                || url.Substring(url.Length - 1) == "?")
            {
                return null;
            }
            else
            {
                // Example: "pedidos?x=1&y=a%20b" gives {x: "1", y: "a b"}. Only values are
                // unescaped, and only the text between the first and second "?" is read. A pair
                // without "=" or a repeated key makes this throw.
                return url.Split(new[] { "?" }, System.StringSplitOptions.None)[1].Split('&')
                      .ToDictionary(c => c.Split('=')[0],
                                    c => System.Uri.UnescapeDataString(c.Split('=')[1]));
            }

        }

        /// <summary>
        /// Obtiene el valor de un parámetro de la query string de la URL actual
        /// </summary>
        /// <param name="navigationManager">El administrador de navegación</param>
        /// <param name="nombre">El nombre del parámetro</param>
        /// <returns>El valor del parámetro, o null si no existe</returns>
        public static string ObtenerParametroQuery(this NavigationManager navigationManager, string nombre)
        {
            // The navigation URI is always absolute, which the single-argument Uri constructor
            // requires.
            var uri = new System.Uri(navigationManager.Uri);
            Dictionary<string, StringValues> queryParams = QueryHelpers.ParseQuery(uri.Query);

            if (queryParams.TryGetValue(nombre, out StringValues valor))
            {
                // StringValues.ToString joins repeated values with commas.
                return valor.ToString();
            }

            return null;
        }

        /// <summary>
        /// Devuelve una ruta con ?returnUrl=... apuntando a la URL actual, para volver tras un CRUD modal.
        /// </summary>
        public static string ConRetornoActual(this NavigationManager navigationManager, string destino)
        {
            // The path is relative to the base URI and keeps the query, so the return link brings
            // back filters and paging.
            string actual = navigationManager.ToBaseRelativePath(navigationManager.Uri);
            // Example: destino "clientes/editar/5" with current "clientes?pagina=2" gives
            // "clientes/editar/5?returnUrl=clientes%3Fpagina%3D2".
            string separador = destino.Contains('?') ? "&" : "?";
            return destino + separador + "returnUrl=" + System.Uri.EscapeDataString(actual);
        }

        /// <summary>
        /// Indica si la URL de retorno recibida por parámetro apunta a esta misma aplicación
        /// y, de ser así, deja en <paramref name="destinoSeguro"/> la ruta relativa saneada
        /// (ruta + query string, sin esquema ni host). Rechaza URLs externas o formas
        /// ambiguas como "//host" o "/\host" que los navegadores resuelven como absolutas.
        /// </summary>
        public static bool EsRetornoLocalSeguro(this NavigationManager navigationManager, string url, out string destinoSeguro)
        {
            // Set first so that every false return leaves the out value null.
            destinoSeguro = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Rechaza barras invertidas ("/\host", "\\host") y saltos de línea embebidos,
            // que los navegadores interpretan distinto.
            if (url.Contains('\\') || url.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
            {
                return false;
            }

            System.Uri baseUri = new System.Uri(navigationManager.BaseUri);
            if (!System.Uri.TryCreate(baseUri, url, out System.Uri candidata))
            {
                return false;
            }

            // Authority covers host and any non-default port, so a different port also counts as
            // external.
            if (candidata.Authority != baseUri.Authority)
            {
                return false;
            }

            // Keeps out other schemes even when the authority text is the same.
            if (candidata.Scheme != System.Uri.UriSchemeHttp && candidata.Scheme != System.Uri.UriSchemeHttps)
            {
                return false;
            }

            // PathAndQuery drops the scheme, host and fragment and starts with "/". The example
            // above becomes "/app/pedidos?id=3", a root path rather than one relative to the base.
            if (candidata.PathAndQuery.StartsWith("//"))
            {
                return false;
            }

            destinoSeguro = candidata.PathAndQuery;
            return true;
        }

        /// <summary>
        /// Navega a la URL de retorno indicada por parámetro si es un destino local seguro;
        /// de lo contrario navega al fallback dado. El flujo normal no recarga la página.
        /// </summary>
        public static void NavegarARetorno(this NavigationManager navigationManager, string returnUrl, string fallback)
        {
            string destino = EsRetornoLocalSeguro(navigationManager, returnUrl, out string local) ? local : fallback;
            // Navigation stays inside the running app and adds a history entry.
            navigationManager.NavigateTo(destino, forceLoad: false, replace: false);
        }
    }
}
