/*
 * Pairs a task with an optional, nullable list of employees, used when updating the task and who
 * is on it.
 */
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.DTOs
{
    public class TareaActualizacionDTO
    {
        public Tarea Tarea { get; set; } = default!;
        public List<Empleado>? Empleado { get; set; }
    }
}
