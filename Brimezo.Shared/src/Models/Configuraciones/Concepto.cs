/*
 * Tenant-scoped catalog entry typed by TipoDeConcepto, with a value, a description, a hierarchy,
 * an active flag and a sort number, and referenced by settings rows.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Configuraciones;

public class Concepto
{
    public Guid ConceptoId { get; set; }
    public Guid InquilinoId { get; set; }
    [DisplayName("Tipo de concepto")]
    public TipoDeConcepto Tipo { get; set; }
    /// <summary>
    /// {0} is filled with the display name, or with the property name Valor when no display name is
    /// set, as here.
    /// </summary>
    [Required(ErrorMessage = "El campo {0} es requerido")]
    public string Valor { get; set; }
    public Jerarquia Jerarquia { get; set; }
    [Required(ErrorMessage = "El campo {0} es requerido")]
    public string Descripcion { get; set; }
    public bool Activo { get; set; }
    public int Ordenar { get; set; }

    public virtual List<ConfiguracionAjustes>? ConfiguracionAjustes { get; set; }
}
