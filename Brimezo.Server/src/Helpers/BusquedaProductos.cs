using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Server.Helpers
{
    /// <summary>
    /// Búsqueda de productos por texto libre: el texto se parte en términos, cada término debe
    /// aparecer en el nombre, nombre corto, descripción, SKU o código de barras, y los candidatos
    /// se ordenan por qué tan bien coinciden y, a igualdad, por lo más vendido.
    /// </summary>
    public static class BusquedaProductos
    {
        private const int MaximoTerminos = 8;

        /// <summary>Términos en minúsculas, sin repetir, separados por espacios o puntuación.</summary>
        public static List<string> Tokenizar(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return new List<string>();
            return texto.ToLowerInvariant()
                .Split(new[] { ' ', '\t', ',', ';', '/', '|', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim('.', ':', '-', '_'))
                .Where(x => x.Length > 0)
                .Distinct()
                .Take(MaximoTerminos)
                .ToList();
        }

        /// <summary>Cada término debe estar en alguno de los campos de texto del producto.</summary>
        public static IQueryable<Producto> Filtrar(IQueryable<Producto> productos, List<string> terminos)
        {
            foreach (var termino in terminos)
            {
                var t = termino;
                productos = productos.Where(x =>
                    (x.Nombre != null && x.Nombre.ToLower().Contains(t))
                    || (x.NombreCorto != null && x.NombreCorto.ToLower().Contains(t))
                    || (x.Descripcion != null && x.Descripcion.ToLower().Contains(t))
                    || (x.CodigoSKU != null && x.CodigoSKU.ToLower().Contains(t))
                    || (x.CodigoBarras != null && x.CodigoBarras.ToLower().Contains(t)));
            }
            return productos;
        }

        /// <summary>Piezas vendidas por producto en órdenes de venta aceptadas y no canceladas.</summary>
        public static async Task<Dictionary<Guid, decimal>> ObtenerVentasAsync(
            ApplicationDbContext context, Guid inquilinoId, List<Guid> productoIds, CancellationToken ct)
        {
            if (productoIds.Count == 0) return new Dictionary<Guid, decimal>();
            var ventas = await context.Ordenes.AsNoTracking()
                .Where(o => o.InquilinoId == inquilinoId && o.Aceptada && !o.Cancelada
                    && o.Cliente.ClienteProveedor == ClienteProveedor.Cliente)
                .SelectMany(o => o.Carrito.Articulos)
                .Where(a => productoIds.Contains(a.ProductoId))
                .GroupBy(a => a.ProductoId)
                .Select(g => new { ProductoId = g.Key, Cantidad = g.Sum(a => a.Cantidad) })
                .ToListAsync(ct);
            return ventas.ToDictionary(x => x.ProductoId, x => (decimal)x.Cantidad);
        }

        /// <summary>
        /// Primero las coincidencias exactas de SKU o código de barras, luego los nombres que
        /// empiezan con el primer término, luego cuántos términos están en el nombre, luego lo más
        /// vendido y al final el nombre.
        /// </summary>
        public static IEnumerable<ProductoBusquedaCandidato> Ordenar(
            List<ProductoBusquedaCandidato> candidatos, List<string> terminos, Dictionary<Guid, decimal> ventas)
        {
            var primero = terminos.FirstOrDefault() ?? string.Empty;
            return candidatos
                .OrderByDescending(c => terminos.Any(t => Igual(c.CodigoSKU, t) || Igual(c.CodigoBarras, t)))
                .ThenByDescending(c => Normalizar(c.Nombre).StartsWith(primero, StringComparison.Ordinal))
                .ThenByDescending(c => terminos.Count(t => Normalizar(c.Nombre).Contains(t, StringComparison.Ordinal)))
                .ThenByDescending(c => ventas.TryGetValue(c.ProductoId, out var v) ? v : 0m)
                .ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase);
        }

        private static bool Igual(string? valor, string termino) =>
            valor != null && string.Equals(valor.Trim(), termino, StringComparison.OrdinalIgnoreCase);

        private static string Normalizar(string? valor) => (valor ?? string.Empty).ToLowerInvariant();
    }

    /// <summary>Campos de texto de un producto que la búsqueda necesita para ordenar.</summary>
    public class ProductoBusquedaCandidato
    {
        public Guid ProductoId { get; set; }
        public string? Nombre { get; set; }
        public string? NombreCorto { get; set; }
        public string? Descripcion { get; set; }
        public string? CodigoSKU { get; set; }
        public string? CodigoBarras { get; set; }
    }
}
