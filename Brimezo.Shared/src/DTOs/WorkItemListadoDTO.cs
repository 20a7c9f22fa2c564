/*
 * One row of a task listing: task and stage ids, the task number and name, the stage name, state,
 * priority, assignee names, assigned hours, progress and the task's dates. Every date is nullable,
 * so a row may have none set.
 */
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.DTOs
{
    public class WorkItemListadoDTO
    {
        public Guid TareaId { get; set; }
        public Guid EtapaId { get; set; }
        public int NumerodeTarea { get; set; }
        public string Nombre { get; set; } = default!;
        public string? Descripcion { get; set; }
        public string Etapa { get; set; } = default!;

        public EstadoTarea Estado { get; set; }
        public PrioridadTarea Prioridad { get; set; }

        /// <summary>
        /// Holds display names, not ids, and starts empty.
        /// </summary>
        public List<string> Asignados { get; set; } = new();

        public decimal HorasAsignadas { get; set; }
        public decimal Progreso { get; set; }

        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }

        public DateTime? FechaAsignacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public DateTime? FechaCompletada { get; set; }
    }
}
