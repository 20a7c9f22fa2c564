/*
 * Records one checkout of a Herramienta to an Empleado, optionally tied to an Entrega through the
 * nullable EntregaId. FechaRetorno and CondicionRetorno stay null until set, and FechaSalida
 * defaults to the local time at construction.
 */
using Brimezo.Shared.Models.Nomina;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Proyectos
{
    public class HerramientaMovimiento
    {
        [Key]
        public Guid HerramientaMovimientoId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid HerramientaId { get; set; }
        public Guid? EntregaId { get; set; }
        public DateTime FechaSalida { get; set; } = DateTime.Now;
        public Guid EmpleadoId { get; set; }
        public DateTime? FechaRetorno { get; set; }
        public CondicionRetorno? CondicionRetorno { get; set; }

        public virtual Herramienta Herramienta { get; set; }
        public virtual Entrega Entrega { get; set; }
        public virtual Empleado Empleado { get; set; }
    }
}
