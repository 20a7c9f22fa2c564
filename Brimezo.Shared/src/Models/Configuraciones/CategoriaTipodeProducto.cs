/*
 * Join row linking a product type to a category, one row for each pair of TipodeProductoId and
 * CategoriaId.
 */
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Shared.Models.Configuraciones;

public class CategoriaTipodeProducto
{
    public Guid TipodeProductoId { get; set; }
    public Guid CategoriaId { get; set; }
    public virtual Categoria Categoria { get; set; }
    public virtual TipodeProducto TipodeProducto { get; set; }
}
