/*
 * Carries one lead as shown on a lead board: contact details, source and status, an optional
 * discard reason, the owning user, an optional customer id, and its creation, change and
 * last-contact times.
 */
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Shared.DTOs
{
    public class LeadBoardDTO
    {
        public Guid LeadId { get; set; }
        public string Nombre { get; set; }
        public string? Empresa { get; set; }
        public string? Telefono { get; set; }
        public string? Email { get; set; }
        public FuenteLead Fuente { get; set; }
        public EstadoLead Estado { get; set; }
        public string? Notas { get; set; }
        public string? MotivoDescarte { get; set; }

        public string? PropietarioUserId { get; set; }
        public string? PropietarioNombre { get; set; }
        public Guid? ClienteId { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public DateTime? FechaUltimoContacto { get; set; }
    }
}
