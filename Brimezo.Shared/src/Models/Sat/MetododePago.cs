/*
 * SAT payment method catalogue (c_MetodoPago): PUE or PPD with its description.
 */
namespace Brimezo.Shared.Models.Sat
{
    public class MetododePago
    {
        public Guid MetododePagoId { get; set; }
        public string? ClaveMetodoPago { get; set; }
        public string? Descripcion { get; set; }
    }
}
