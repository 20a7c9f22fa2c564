/*
 * Holds a payment received from or made to a Cliente, with its bank, account, payment form,
 * currency, confirmation data and terms for payables. The amount is not stored on this record.
 * TotalImporte adds up the DetallePago lines, and each line applies part of the payment to an
 * Orden, a FacturaOrden or an OrdenParaContrato.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Shared.Models.Ordenes
{
    public class Pago
    {
        [Key]
        public Guid PagoId { get; set; }
        public DateTime? FechaPago { get; set; }
        public int FolioPago { get; set; }
        public Guid? FolioFiscal { get; set; }

        /// <summary>
        /// Campo para Identificar si un pago de antes de la actualización afecto a una orden PUE, para efectos en el cálculo de los días de vencimientos en los creditos a clientes.
        /// </summary>
        [NotMapped]
        public bool ContieneOrdenPue { get; set; }

        public bool PagoConfirmado { get; set; }
        public string? Confirmacion { get; set; } 
        public Guid Quien_Confirma { get; set; }

        /// <summary>
        /// A payment with no lines loaded totals 0. Example: lines of 300 and 200 give 500, even
        /// when they apply to two different orders.
        /// </summary>
        public decimal TotalImporte
        {
            get
            {
                decimal total = 0;
                if (DetalledePagos is null)
                    return 0;
                foreach (DetallePago detalle in DetalledePagos)
                {
                    total += detalle.ImportePagado;
                }
                return total;
            }
        }
        public string? Comentarios { get; set; }
        public string? UsodeCFDI { get; set; }

        #region Datos necesarios para provisionar facturas y impactarlas en cuentas por pagar
        /// <summary>
        /// These three values are stored on each payment; TotalImporte does not use them.
        /// </summary>
        public int Dias_de_vencimiento { get; set; }
        public bool Descuento_Pronto_Pago { get; set; }
        public decimal Descuento_Aplicado { get; set; }
        #endregion

        public virtual List<DetallePago> DetalledePagos { get; set; }
        public EfectoDelPago EfectoDelPago { get; set; }
        public ModalidaddePago ModalidaddePago { get; set; }
        public Guid ClienteId { get; set; }
        public Guid? CuentasBancariasId { get; set; }
        public Guid? FormadePagoId { get; set; }
        public Guid? BancosId { get; set; }
        public Guid? MonedaId { get; set; }
        public virtual Bancos Bancos { get; set; }
        public virtual CuentasBancarias CuentasBancarias { get; set; }
        public virtual Cliente Cliente { get; set; }
        public virtual FormadePago FormadePago { get; set; }
        public virtual Moneda Moneda { get; set; }

    }
}
