/*
 * Holds a tenant's work order: what was reported and by whom, who is assigned, planned and actual
 * dates, labour cost and state. It may point to an Orden and a Cliente, both optional. It owns a
 * list of OrdenTrabajoInteraccion rows that record the messages exchanged about it.
 */
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Shared.Models.Ordenes
{
    public class OrdenTrabajo
    {
        public Guid OrdenTrabajoId { get; set; }
        public Guid InquilinoId { get; set; }

        /// <summary>Folio consecutivo por inquilino.</summary>
        public int Folio { get; set; }

        public DateTime? FechaCreacion { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFinEstimada { get; set; }
        public DateTime? FechaFinReal { get; set; }
        public string Asunto { get; set; }
        public string? Descripcion { get; set; }
        public string? Tecnico { get; set; }
        public decimal CostoManoObra { get; set; }
        public string? Notas { get; set; }
        public bool Cancelada { get; set; }
        /// <summary>
        /// Cancelada is separate from Estado, so a cancelled work order still keeps whatever
        /// EstadoOrdenTrabajo value it had.
        /// </summary>
        public EstadoOrdenTrabajo Estado { get; set; }
        public string? NombreContacto { get; set; } // Contacto que reporta la OT
        public string? TelefonoContacto { get; set; } // Dos contactos pueden tener el mismo nombre; el teléfono desambigua
        public string? AsignadoUserId { get; set; } // Quién es el responsable de la OT
        public Guid? OrdenId { get; set; }
        public virtual Orden? Orden { get; set; }
        public Guid? ClienteId { get; set; }
        public virtual Cliente? Cliente { get; set; }
        public virtual List<OrdenTrabajoInteraccion> Interacciones { get; set; } = new();
    }
}
