/*
 * Links a Contrato to an Orden that settles it (key: ContratoId + OrdenId).
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class ContratoOrden
    {
        public Guid ContratoId { get; set; }
        public Guid OrdenId { get; set; }

        public virtual Contrato? Contrato { get; set; }
        public virtual Orden? Orden { get; set; }
    }
}
