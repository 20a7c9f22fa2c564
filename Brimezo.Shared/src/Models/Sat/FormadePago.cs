/*
 * SAT payment form catalogue (c_FormaPago): "01" cash, "03" transfer, "99" to be defined, etc.
 */
namespace Brimezo.Shared.Models.Sat
{
    public class FormadePago
    {
        public Guid FormadePagoId { get; set; }
        public string? ClaveFormaPago { get; set; }
        public string? Descripcion { get; set; }
    }
}
