/*
 * Holds one absence justification request for a tenant. It records who asked for it and who
 * approved it, by name and user Guid, when it was issued and confirmed, the date or InicioV–FinalV
 * range it covers, its type, and the Asistencia it is tied to through AsistenciaId.
 */
using Brimezo.Shared.Models.Nomina;
using System.ComponentModel.DataAnnotations;
namespace Brimezo.Shared.Models.Nomina
{
    public class Justificante
    {
        [Key]
        public Guid JustificanteId { get; set; }
        public Guid InquilinoId { get; set; }
        /// <summary>
        /// Es_Aprobado is a plain flag; nothing in this class ties it to FechadeConfirmacion or to
        /// the approver fields being filled.
        /// </summary>
        public bool Es_Aprobado { get; set; }
        public string Comentarios { get; set; }
        public DateTime? FechadeExpedicion { get; set; }
        public DateTime? FechadeConfirmacion { get; set; }
        public string NombreQuienSolicita { get; set; }
        public string NombreQuienAprueba { get; set; }
        public Guid Usuario_Aprueba { get; set; }
        public Guid Usuario_Solicita { get; set; }
        public DateTime? ParaCuando { get; set; }
        public DateTime? InicioV { get; set; }
        public DateTime? FinalV { get; set; }
        public TipodeJustificante TipodeJustificante { get; set; }
        public Guid AsistenciaId { get; set; }
        public Asistencia Asistencia { get; set; }
    }
}
