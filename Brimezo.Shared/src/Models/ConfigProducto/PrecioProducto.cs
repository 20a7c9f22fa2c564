/*
 * One named price for a product, storing both the price without taxes and the price with them, and
 * optionally tied to a price concept through ConceptoPrecioId.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.Models.ConfigProducto;

public class PrecioProducto
{
    [Key]
    public Guid PrecioProductoId { get; set; }
    [Required(ErrorMessage = "El campo Nombre es requerido")]
    public string Nombre { get; set; }
    public Guid? ConceptoPrecioId { get; set; }
    /// <summary>
    /// The two prices are stored independently; nothing here keeps them consistent.
    /// </summary>
    public decimal PrecioSinImpuestos { get; set; }
    public decimal PrecioConImpuestos { get; set; }
    public Guid ProductoId { get; set; }
    public virtual Producto Producto { get; set; }
    public virtual Concepto ConceptoPrecio { get; set; }
}
