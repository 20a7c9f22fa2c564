/*
 * A payment form the tenant offers in Brimezo, kept apart from the SAT catalog of payment forms.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Configuraciones;

public class FormadePagoBrimezo
{
    [Key]
    public Guid FormadePagoBrimezoId { get; set; }
    public Guid InquilinoId { get; set; }
    public string Nombre { get; set; }
    public bool Activo { get; set; }
}
