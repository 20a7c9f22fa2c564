/*
 * Carries a product type being updated, with the categories split into those selected for it and
 * those not selected. All three start as null-forgiving defaults and must be set before use.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.DTOs
{
    public class TipodeProductoActualizacionDTO
    {
        public TipodeProducto TipodeProducto { get; set; } = default!;
        public List<Categoria> CategoriaSeleccionados { get; set; } = default!;
        public List<Categoria> CategoriaNoSeleccionados { get; set; } = default!;
    }
}
