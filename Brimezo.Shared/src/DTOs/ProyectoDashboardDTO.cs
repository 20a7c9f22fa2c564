/*
 * One row of the project dashboard, with project, client and manager names, dates, state and task
 * counts flattened into plain values for display.
 */
using Brimezo.Shared.Models.Proyectos;
using System;

namespace Brimezo.Shared.DTOs
{
    public class ProyectoDashboardDTO
    {
        public Guid ProyectoId { get; set; }
        public string? Nombre { get; set; }
        public Guid ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        public string? JefeNombre { get; set; }
        public Guid Img_Proyecto { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinal { get; set; }
        public EstadoparaProyectos Estado { get; set; }
        /// <summary>
        /// Nullable, unlike the task counts, so a project can be sent without a day count.
        /// </summary>
        public int? DiasRestantes { get; set; }
        public int TareasTotal { get; set; }
        public int TareasPendientes { get; set; }
        public decimal Progreso { get; set; }
    }

}
