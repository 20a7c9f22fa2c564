/*
 * Back-office to-do with a status, a recurrence and a due date, created by the account in
 * CreadoPorUserId and optionally assigned to an Empleado. It can point to a ServicioRecurrente,
 * with PeriodoAnio and PeriodoMes naming the year-month payment it stands for. It can also point
 * to an Orden, but only by OrdenId, with no navigation property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Models.Pendientes
{
    /// <summary>
    /// Pendiente general del BackOffice (paneles Servicios, Compras, Fiscal).
    /// Nada que ver con el Proyecto/Actividad/Tarea de Proyectos.
    /// </summary>
    public class Pendiente
    {
        [Key]
        public Guid PendienteId { get; set; }
        public Guid InquilinoId { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Titulo { get; set; }
        public string? Descripcion { get; set; }
        public EstadoPendiente Estado { get; set; }
        public RecurrenciaPendiente Recurrencia { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        /// <summary>
        /// FechaCreacion has no default, so it keeps DateTime's default value unless the creator
        /// sets it.
        /// </summary>
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaCompletado { get; set; }
        /// <summary>Usuario (cuenta) que creó el pendiente.</summary>
        public string CreadoPorUserId { get; set; }
        /// <summary>Empleado responsable.</summary>
        public Guid? EmpleadoId { get; set; }
        public virtual Empleado? Empleado { get; set; }
        /// <summary>Servicio recurrente asociado.</summary>
        public Guid? ServicioRecurrenteId { get; set; }
        public virtual ServicioRecurrente? ServicioRecurrente { get; set; }
        /// <summary>Periodo de pago que este pendiente representa (año-mes).</summary>
        public int? PeriodoAnio { get; set; }
        public int? PeriodoMes { get; set; }
        /// <summary>Orden asociada al pendiente.</summary>
        public Guid? OrdenId { get; set; }
    }
}
