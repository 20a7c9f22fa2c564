/*
 * Request and response shapes for task work items. A detail view carries assignees and history.
 * Small request bodies change state, set progress, add a comment or reassign employees, and most
 * take an optional comment. The lists start empty rather than null.
 */
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.DTOs
{
    public class WorkItemDetalleDTO
    {
        public Tarea Tarea { get; set; } = default!;

        public List<EmpleadoAsignadoDTO> Asignados { get; set; } = new();

        public List<TareaHistorial> Historial { get; set; } = new();
    }

    /// <summary>
    /// Assignee entry holding the employee id with a display name.
    /// </summary>
    public class EmpleadoAsignadoDTO
    {
        public Guid EmpleadoId { get; set; }
        public string Nombre { get; set; } = default!;
    }

    public class WorkItemEstadoDTO
    {
        public EstadoTarea Estado { get; set; }
        public string? Comentario { get; set; }
    }

    public class WorkItemProgresoDTO
    {
        public decimal Progreso { get; set; }
        public string? Comentario { get; set; }
    }

    public class WorkItemComentarioDTO
    {
        /// <summary>
        /// The only field here, and non-nullable, unlike the optional comments on the other bodies.
        /// </summary>
        public string Comentario { get; set; } = default!;
    }

    public class WorkItemAsignacionDTO
    {
        /// <summary>
        /// Employee ids to assign. The list starts empty, so a body without it still gives a usable
        /// list.
        /// </summary>
        public List<Guid> EmpleadoIds { get; set; } = new();
        public string? Comentario { get; set; }
    }
}
