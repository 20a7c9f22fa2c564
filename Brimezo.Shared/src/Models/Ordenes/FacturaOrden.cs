/*
 * Links a stamped invoice (FacturaId, the CFDI's ComprobanteId) to one Orden. An invoice-order
 * pair is unique; Comentarios marks, for example, invoices stamped in test mode.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class FacturaOrden
    {
        public Guid FacturaOrdenId { get; set; }
        public Guid FacturaId { get; set; }
        public Guid OrdenId { get; set; }
        public string? Serie { get; set; }
        public string? Folio { get; set; }
        public string? Comentarios { get; set; }

        public virtual Orden? Orden { get; set; }
    }
}
