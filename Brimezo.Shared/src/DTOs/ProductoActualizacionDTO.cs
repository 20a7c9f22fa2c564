/*
 * Carries a product for editing, with its categories split into those assigned to it and those not
 * assigned.
 */
using Brimezo.Shared.Models.ConfigProducto;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class ProductoActualizacionDTO
    {
        /// <summary>
        /// Retorna el producto pero con la diferencia de que el precio con impuestos no esta rellenado
        /// </summary>
        public Producto Producto { get; set; }
        public List<Categoria> CategoriaSeleccionados { get; set; }
        public List<Categoria> CategoriaNoSeleccionados { get; set; }
    }
}
