/*
 * Ties a WhatsApp chat (instance + chat id, unique per tenant) to the OrdenTrabajo its messages
 * are filed under.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class WhatsAppConversacion
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public string Instancia { get; set; } = string.Empty;
        public string ChatId { get; set; } = string.Empty;
        public Guid OrdenTrabajoId { get; set; }
    }
}
