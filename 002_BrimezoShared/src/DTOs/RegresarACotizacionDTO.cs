/*
 * Request body carrying only the id of the order to be returned to a quote.
 */
namespace Brimezo.Shared.DTOs
{
    public class RegresarACotizacionDTO
    {
        public Guid OrdenId { get; set; }
    }
}
