/*
 * Condition of a returned tool; only Dañada has a Display name, identical to its identifier.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Proyectos;

public enum CondicionRetorno
{
    Buena,
    [Display(Name = "Dañada")]Dañada,
    Perdida
}
