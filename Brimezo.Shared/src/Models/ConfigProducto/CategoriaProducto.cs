/*
 * Join row linking a product to a category, one row for each ProductoId and CategoriaId pair.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public class CategoriaProducto
{
    public Guid ProductoId { get; set; }
    public Guid CategoriaId { get; set; }
    public virtual Categoria Categoria { get; set; }
    public virtual Producto Producto { get; set; }
}
