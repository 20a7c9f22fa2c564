/*
 * Carries paging input, defaulting to page 1 with 10 records, and a generic page of results with
 * the current page, page size, totals, and the search, sort and RFC filter settings in effect.
 */
namespace Brimezo.Shared.DTOs
{
    public class PaginacionDTO
    {
        public int Pagina { get; set; } = 1;
        public int CantidadRegistros { get; set; } = 10;
    }

    public class PaginadorGenerico<T> where T : class
    {
        public int PaginaActual { get; set; }
        public int RegistrosPorPagina { get; set; }
        public int TotalRegistros { get; set; }
        public int TotalPaginas { get; set; }

        public string? BusquedaActual { get; set; }
        public string? OrdenActual { get; set; }
        public string? TipoOrdenActual { get; set; }
        public bool FiltroRFC { get; set; }

        public IEnumerable<T>? Resultado { get; set; }
    }
}
