/*
 * Tax definition with a key, a description, a range-or-fixed kind, minimum and maximum values, a
 * rate, withholding and transfer flags, a factor, a local or federal scope and validity dates. For
 * fixed taxes the rate follows the maximum value at the moment that value is assigned.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.ConfigProducto;

public class Impuesto
{
    [Key]
    public Guid ImpuestoId { get; set; }

    [Required(ErrorMessage = "El campo Clave es requerido")]
    public string ClaveImpuesto { get; set; }

    [Required(ErrorMessage = "El campo Nombre es requerido")]
    public string Descripcion { get; set; }
    public RangoOFijo RangoOFijo { get; set; }

    /// <summary>
    /// These values are stored in columns with three decimals.
    /// </summary>
    [RegularExpression(@"^\d*.\d{0,3}$", ErrorMessage = "El campo valor minimo es requerido, no puede tener más de 3 decimales")]
    [Column(TypeName = "decimal(18,3)")]
    public decimal ValorMinimo { get; set; }

    // Cuando el impuesto es fijo (RangoOFijo == 0) la tasa toma el valor maximo.
    private decimal valormaximo;
    [RegularExpression(@"^\d*.\d{0,3}$", ErrorMessage = "El campo valor máximo es requerido, no puede tener más de 3 decimales")]
    [Column(TypeName = "decimal(18,3)")]
    public decimal ValorMaximo
    {
        get => valormaximo;
        // Tasa is copied only if RangoOFijo is already Fijo when this runs, so RangoOFijo must be
        // set first; later changes to RangoOFijo or Tasa are not reconciled. Example: setting
        // RangoOFijo to Fijo and then ValorMaximo to 0.160 makes Tasa 0.160.
        set
        {
            valormaximo = value;
            if (RangoOFijo == RangoOFijo.Fijo)
                Tasa = valormaximo;
        }
    }

    [RegularExpression(@"^\d*.\d{0,3}$", ErrorMessage = "El campo Tasa es requerido, no puede tener más de 3 decimales")]
    [Column(TypeName = "decimal(18,3)")]
    public decimal Tasa { get; set; }
    public bool Retención { get; set; }
    public bool Traslado { get; set; }
    public Factor Factor { get; set; }

    [EnumDataType(typeof(LocalOFederal), ErrorMessage = "El campo enum es requerido")] 
    public LocalOFederal LocalOFederal { get; set; }
    public string EntidadenlaqueAplica { get; set; }
    public DateTime? FechaInicioDeVigencia { get; set; }
    public DateTime? FechaFinDeVigencia { get; set; }
    public bool Activo { get; set; }    
}
