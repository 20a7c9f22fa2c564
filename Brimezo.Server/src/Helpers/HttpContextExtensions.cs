/*
 * Writes pagination totals into response headers by counting the rows of the unpaged query, and
 * makes text fit to be sent as a header value.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Helpers
{
    public static class HttpContextExtensions
    {
        public static async Task InsertarParametrosPaginacionEnRespuesta<T>(this HttpContext context,
            IQueryable<T> queryable, int cantidadRegistrosAMostrar)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The count is a double so the division below is not integer division; 45 rows at 10
            // per page gives ceiling(4.5) = 5 pages.
            double conteo = await queryable.CountAsync();
            double totalPaginas = Math.Ceiling(conteo / cantidadRegistrosAMostrar);
            context.Response.Headers.Add("conteo", conteo.ToString());
            context.Response.Headers.Add("totalPaginas", totalPaginas.ToString());
        }

        /// <summary>A message fit for a response header: Kestrel sends accents as UTF-8 but throws on control characters.</summary>
        public static string ValorEncabezado(string texto)
            => new string((texto ?? string.Empty).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
    }
}
