/*
 * Texts printed on a sale ticket: header, who served and footer.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Ordenes
{
    public class TicketVenta
    {
        [Key]
        public Guid TicketId { get; set; }
        public string? Encabezado { get; set; }
        public string? Atendio { get; set; }
        public string? Pie { get; set; }
    }
}
