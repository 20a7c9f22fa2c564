/*
 * Task status; EnProceso's Display name adds a space to its label.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Proyectos;

public enum EstadoTarea
{
    Nueva,
    Asignada,
    Aceptada,
    [Display(Name = "En Proceso")]
    EnProceso,
    Bloqueada,
    Completada,
    Cancelada,

    // Usados por el servidor y las pantallas.
    EnEspera,
    Lista
}
