/*
 * One user's numeric vote on a product, with its date, keyed by an integer Id.
 */
namespace Brimezo.Shared.Models.ConfigProducto;

public class VotoProducto
{   public int Id { get; set; }
    public int Voto { get; set; }
    public DateTime Fecha_voto { get; set; }
    public Guid ProductoId { get; set; }
    public virtual Producto Producto { get; set; }
    public string UserId { get; set; }
}
