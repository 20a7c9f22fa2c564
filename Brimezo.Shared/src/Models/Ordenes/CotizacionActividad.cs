/*
 * Progress of a quote being captured: the wizard step, item count and estimated total, and when
 * it was started and last touched.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Ordenes
{
    public class CotizacionActividad
    {
        public Guid CotizacionActividadId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        public string? UsuarioId { get; set; }
        public string? UsuarioNombre { get; set; }
        public int PasoActual { get; set; }
        public int CantidadArticulos { get; set; }
        [Column(TypeName = "decimal(18,2)")]
        public decimal TotalEstimado { get; set; }
        public DateTime IniciadaEn { get; set; }
        public DateTime UltimaActividad { get; set; }
    }
}
