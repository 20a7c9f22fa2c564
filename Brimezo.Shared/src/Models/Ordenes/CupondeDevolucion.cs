/*
 * Records a return coupon issued against an Orden for a Cliente: its folio, amount, generation and
 * redemption dates, and whether it has been used. Both links are required keys.
 */
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Shared.Models.Ordenes
{
    public class CupondeDevolucion
    {
        public Guid CupondeDevolucionId { get; set; }
        public int FolioCupon { get; set; }
        public DateTime? FechaGeneracion { get; set; }
        public DateTime? FechadeCanje { get; set; }
        public decimal ImportedeDevolucion { get; set; }
        public bool Ya_fue_Usado { get; set; }
        public Guid OrdenId { get; set; }
        public Guid ClienteId { get; set; }
        public virtual Orden Orden { get; set; }
        public virtual Cliente Cliente { get; set; }
    }
}
