/*
 * One tax applied to a cart line: tax key, description, rate, factor, withholding and local flags,
 * and the taxable base and amount.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.ConfigProducto;

public class ArticuloCarritoImpuesto
{
    [Key]
    public Guid ArticuloCarritoImpuestoId { get; set; }
    public Guid ArticuloCarritoId { get; set; }
    public string? ClaveImpuesto { get; set; }
    public string? Descripcion { get; set; }
    /// <summary>
    /// The rate keeps six decimals, while Base and Importe keep two, so amounts are stored rounded
    /// to cents.
    /// </summary>
    [Column(TypeName = "decimal(18,6)")]
    public decimal Tasa { get; set; }
    public Factor Factor { get; set; }
    public bool EsRetencion { get; set; }
    public bool EsLocal { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal Base { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal Importe { get; set; }
}
