/*
 * Requests converting a lead, optionally also creating an opportunity with a name and estimated
 * value.
 */
namespace Brimezo.Shared.DTOs
{
    public class ConvertirLeadDTO
    {
        public Guid LeadId { get; set; }
        public bool CrearOportunidad { get; set; }
        public string? OportunidadNombre { get; set; }
        public decimal ValorEstimado { get; set; }
    }
}
