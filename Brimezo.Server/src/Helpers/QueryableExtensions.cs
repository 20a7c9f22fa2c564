/*
 * Pages a query with a 1-based page number; page 3 at 10 records skips 20 and takes 10.
 */
using Brimezo.Shared.DTOs;
using System.Linq;

namespace Brimezo.Server.Helpers;

public static class QueryableExtensions
{
    public static IQueryable<T> Paginar<T>(this IQueryable<T> queryable, PaginacionDTO paginacion)
    {
        return queryable
            .Skip((paginacion.Pagina - 1) * paginacion.CantidadRegistros)
            .Take(paginacion.CantidadRegistros);
    }
}
