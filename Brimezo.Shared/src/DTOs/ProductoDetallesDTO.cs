/*
 * Product detail view joining the product, its optional categories and the voting figures for the
 * current user.
 */
using Brimezo.Shared.Models.ConfigProducto;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class ProductoDetallesDTO
    {
        public Producto Producto { get; set; }
        public List<Categoria>? Categoria { get; set; }
        public int VotoUsuario { get; set; }  // lo que este user ya voto (0 = no ha votado)
        public double PromedioVotos { get; set; }  // promedio de todos los votos del producto
    }
}
