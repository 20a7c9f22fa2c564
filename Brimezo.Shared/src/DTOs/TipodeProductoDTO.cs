/*
 * Pairs a product type with a list of categories. Neither property has a default value.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.DTOs
{
    public class TipodeProductoDTO
    {
        public TipodeProducto TipodeProducto { get; set; }
        public List<Categoria> Categoria { get; set; }

    }
}
