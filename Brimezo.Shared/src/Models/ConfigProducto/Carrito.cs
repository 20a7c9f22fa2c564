/*
 * Cart whose lines are held in Articulos; subtotal and tax are sums of the line values, and a null
 * collection counts as zero.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.ConfigProducto;

public class Carrito
{
    [Key]
    public Guid CarritoId { get; set; }
    public virtual ICollection<ArticuloCarrito> Articulos { get; set; }
    public decimal Subtotal => Articulos == null ? 0 : Articulos.Sum(a => a.SubTotal);
    public decimal Impuestos => Articulos == null ? 0 : Articulos.Sum(a => a.Impuestos);
    public decimal Total => Math.Round(Subtotal + Impuestos, 2);
    public DateTime UltimoAcceso { get; set; }
    public int TiempoDeVidaEnSegundos { get; set; } = 1800; // 30 minutos
    public void AgregarArticulo(ArticuloCarrito articulo)
    {
        Articulos ??= new List<ArticuloCarrito>();
        var ultimoNumeroDeLinea = Articulos.Any() ? Articulos.Max(x => x.NumeroDeLinea) : 0;
        articulo.NumeroDeLinea = ultimoNumeroDeLinea + 1;
        Articulos.Add(articulo);
    }
}
