/*
 * Requests a new Estado for one lead, with an optional MotivoDescarte.
 */
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Shared.DTOs
{
    public class CambiarEstadoLeadDTO
    {
        public Guid LeadId { get; set; }
        public EstadoLead Estado { get; set; }
        public string? MotivoDescarte { get; set; }
    }
}
