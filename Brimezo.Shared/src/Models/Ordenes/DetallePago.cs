/*
 * Applies part of a Pago to a single document: an Orden, a FacturaOrden or an OrdenParaContrato,
 * each link optional. Orden and OrdenParaContrato sum ImportePagado over the lines whose id
 * matches their own.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Ordenes
{
    public class DetallePago
    {
        public Guid DetallePagoId { get; set; }
        public decimal ImportePagado { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? FacturaOrdenId { get; set; }
        public Guid? OrdenParaContratoId { get; set; }
        public Guid PagoId { get; set; }

        [NotMapped]
        public decimal? TotalDocumento { get; set; } 
         
        public virtual Orden Orden { get; set; }
        public virtual FacturaOrden FacturaOrden { get; set; }
        public virtual OrdenParaContrato OrdenParaContrato { get; set; }
        public virtual Pago Pago { get; set; }
    }
}
