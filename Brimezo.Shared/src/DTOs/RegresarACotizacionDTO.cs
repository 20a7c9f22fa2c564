/*
 * Request body carrying only the id of the order to be returned to a quote.
 */
namespace Brimezo.Shared.DTOs
{
    public class RegresarACotizacionDTO
    {
        public Guid OrdenId { get; set; }

        // Campos que usan los controladores del servidor.
        public Guid Id { get; set; }
        public bool? Confirmar { get; set; }
        public Guid IdOrdenPedido { get; set; }
    }
}
