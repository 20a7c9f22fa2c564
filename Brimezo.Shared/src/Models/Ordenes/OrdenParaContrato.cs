/*
 * Holds an order tied to a contract, priced from its CarritoContrato and settled by DetallePago
 * rows linked through OrdenParaContratoId. Total, AdeudoPendiente and OrdenPagada are computed on
 * read as on Orden. The difference is that the balance has no cancellation or acceptance check and
 * always starts from the full Total.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Shared.Models.Ordenes
{
    public class OrdenParaContrato
    {
        public Guid OrdenParaContratoId { get; set; }
        public Guid InquilinoId { get; set; }
        public int FolioOrdenParaContrato { get; set; }
        public DateTime? FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string Comentario { get; set; }
        public bool EsBorrador { get; set; }

        /// <summary>
        /// With no CarritoContrato loaded, Total is 0, so the balance is also 0 when no payments
        /// are loaded.
        /// </summary>
        public double Total
        {
            get
            {
                double totalGeneral = 0;
                if (CarritoContrato is null)
                    return totalGeneral;
                return Convert.ToDouble(CarritoContrato.Total);
            }
        }

        public bool OrdenPagada
        {
            get
            {
                if (AdeudoPendiente <= 0)
                    return true;
                else
                    return false;
            }
        }

        public List<DetallePago>? ListaDePagos { get; set; }

        public decimal AdeudoPendiente
        {
            // Only DetallePago rows whose OrdenParaContratoId matches this record are summed, and
            // a null list leaves the whole Total owed. Example: Total 500 with a matching line of
            // 200 gives 300. Overpayment yields a negative balance, which OrdenPagada counts as
            // paid.
            get
            {
                decimal pagosAcumulados = 0;
                if (ListaDePagos == null)
                    return Convert.ToDecimal(this.Total);
                foreach (var pago in ListaDePagos)
                {
                    if (pago.OrdenParaContratoId == OrdenParaContratoId)
                    {
                        pagosAcumulados += pago.ImportePagado;
                    }
                }
                return Convert.ToDecimal(this.Total) - pagosAcumulados;
            }
        }
        public Guid CarritoContratoId { get; set; }
        public Guid ClienteId { get; set; }
        public Guid MetododePagoId { get; set; }
        public Guid? FacturaId { get; set; }

        /// <summary>
        /// Propiedades de navegación de la base de datos
        /// </summary>
        public virtual CarritoContrato CarritoContrato { get; set; }
        public virtual Cliente Cliente { get; set; }
        public virtual MetododePago MetododePago { get; set; }
    }
}
