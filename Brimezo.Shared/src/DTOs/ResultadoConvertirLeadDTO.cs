/*
 * Returns the customer id from a lead conversion, together with an opportunity id that may be
 * null.
 */
namespace Brimezo.Shared.DTOs
{
    public class ResultadoConvertirLeadDTO
    {
        public Guid ClienteId { get; set; }
        public Guid? OportunidadId { get; set; }
    }
}
