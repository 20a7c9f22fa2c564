/*
 * Pairs a task with its employees. Both properties start as null-forgiving defaults, so the sender
 * must fill them.
 */
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.DTOs
{
    public class TareaDetalleDTO
    {
        public Tarea Tarea { get; set; } = default!;
        public List<Empleado> Empleados { get; set; } = default!;
    }
}
