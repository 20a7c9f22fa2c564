/*
 * A cart line whose prices and quantity feed computed unit price, tax, subtotal and total values,
 * which Carrito then sums line by line.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Impuestos;

namespace Brimezo.Shared.Models.ConfigProducto;

public class ArticuloCarrito
{
    [Key]
    public Guid ArticuloCarritoId { get; set; }
    public Guid ProductoId { get; set; }
    public bool VerPrecioConImpuestos { get; set; }
    public int NumeroDeLinea { get; set; }
    public int Cantidad { get; set; }
    public string? Especificacion { get; set; }
    public decimal PrecioSinImpuestos { get; set; }
    public decimal PrecioConImpuestos { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? ImporteImpuestos { get; set; }
    public List<ArticuloCarritoImpuesto>? ListaImpuestos { get; set; }
    public Guid? ContenedorId { get; set; }
    public Guid? LoteSerialId { get; set; }

    /// <summary>
    /// Picks the price shown to the buyer; it does not affect Total, which is always built from
    /// PrecioSinImpuestos.
    /// </summary>
    public decimal PrecioUnitario => VerPrecioConImpuestos
        ? PrecioConImpuestos
        : PrecioSinImpuestos;

    /// <summary>
    /// Takes tax from the first source available: the detailed tax list when it has entries, else
    /// the stored ImporteImpuestos, else the price difference times quantity rounded to cents; for
    /// example, prices 116 and 100 with quantity 3 give 48.00.
    /// </summary>
    public decimal Impuestos
        => ListaImpuestos != null && ListaImpuestos.Count > 0
            ? CalculadoraImpuestos.ImporteNetoLinea(PrecioSinImpuestos, Cantidad, ListaImpuestos)
            : ImporteImpuestos.HasValue
                ? ImporteImpuestos.Value
                : Math.Round((PrecioConImpuestos - PrecioSinImpuestos) * Cantidad, 2);
    /// <summary>
    /// Per-unit tax, rounded to cents, taken only from the price difference and never from
    /// ListaImpuestos.
    /// </summary>
    public decimal Impuesto => Math.Round(PrecioConImpuestos - PrecioSinImpuestos, 2);
    /// <summary>
    /// Not rounded here; Carrito rounds the cart total.
    /// </summary>
    public decimal Total => (PrecioSinImpuestos * Cantidad) + Impuestos;
    public decimal SubTotal => PrecioSinImpuestos * Cantidad;
    public virtual Carrito? Carrito { get; set; }
    public virtual Producto? Producto { get; set; }
}
