/*
 * Join row attaching one Impuesto to a product; a product can carry several.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public class ImpuestoProducto
{
    public Guid ProductoId { get; set; }
    public Guid ImpuestoId { get; set; }
    public virtual Impuesto Impuesto { get; set; }
    public virtual Producto Producto { get; set; }
}
