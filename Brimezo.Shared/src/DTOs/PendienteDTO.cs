/*
 * Carries a pending task with its state, recurrence, and due, creation and completion dates. It
 * has optional links to an employee, a recurring service and an order. A second type is a request
 * that changes only a task's state.
 */
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Shared.DTOs
{
    public class PendienteDTO
    {
        public Guid PendienteId { get; set; }
        public string Titulo { get; set; }
        public string? Descripcion { get; set; }

        public EstadoPendiente Estado { get; set; }
        public RecurrenciaPendiente Recurrencia { get; set; }

        public DateTime? FechaVencimiento { get; set; }
        public DateTime FechaCreacion { get; set; }
        /// <summary>
        /// FechaCompletado is nullable and separate from Estado; nothing here keeps the two in
        /// step.
        /// </summary>
        public DateTime? FechaCompletado { get; set; }

        public Guid? EmpleadoId { get; set; }
        public string? EmpleadoNombre { get; set; }

        public Guid? ServicioRecurrenteId { get; set; }
        public string? ServicioNombre { get; set; }

        public Guid? OrdenId { get; set; }
    }

    public class CambiarEstadoPendienteDTO
    {
        public Guid PendienteId { get; set; }
        public EstadoPendiente Estado { get; set; }
    }
}
