/*
 * Carries payment data: documents with outstanding balances, a request to record a payment split
 * across order or invoice details, FacturaSinRelacionPagoDTO rows, a request to link an invoice to
 * an order, and monthly payment totals. Amounts are plain values set by the producer, and none of
 * the balances is derived here.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs
{
    public class DocumentoPendientePagoDTO
    {
        public Guid OrdenId { get; set; }
        public Guid? FacturaOrdenId { get; set; }
        public Guid? FacturaId { get; set; }

        public int FolioOrden { get; set; }
        public string? FacturaFolio { get; set; }

        public string? ClienteNombre { get; set; }
        public Guid ClienteId { get; set; }

        public decimal Total { get; set; }
        public decimal Pagado { get; set; }
        /// <summary>
        /// Pendiente is stored alongside Total and Pagado; nothing here keeps it equal to Total
        /// minus Pagado.
        /// </summary>
        public decimal Pendiente { get; set; }
    }

    public class CrearPagoDTO
    {
        public Guid ClienteId { get; set; }
        public DateTime? FechaPago { get; set; }

        public Guid? BancosId { get; set; }
        public Guid? CuentasBancariasId { get; set; }
        public Guid? FormadePagoId { get; set; }
        public Guid? MonedaId { get; set; }

        public ModalidaddePago ModalidaddePago { get; set; }
        public string? Comentarios { get; set; }

        /// <summary>
        /// Detalles starts empty; each detail names an OrdenId, an optional FacturaOrdenId and the
        /// amount applied to it.
        /// </summary>
        public List<CrearDetallePagoDTO> Detalles { get; set; } = new();
    }

    public class CrearDetallePagoDTO
    {
        public Guid OrdenId { get; set; }
        public Guid? FacturaOrdenId { get; set; }
        /// <summary>
        /// No sign or range check applies to ImportePagado here.
        /// </summary>
        public decimal ImportePagado { get; set; }
    }

    public class FacturaSinRelacionPagoDTO
    {
        public Guid FacturaId { get; set; }

        public string Serie { get; set; }
        public string Folio { get; set; }
        public DateTime? Fecha { get; set; }

        public decimal Total { get; set; }

        public string EmisorRfc { get; set; }
        public string EmisorNombre { get; set; }

        public string ReceptorRfc { get; set; }
        public string ReceptorNombre { get; set; }

        public Guid ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
    }

    public class VincularFacturaOrdenDTO
    {
        public Guid FacturaId { get; set; }
        public Guid OrdenId { get; set; }
        public string? Comentarios { get; set; }
    }

    public class PagosMensualesDTO
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal TotalAmount { get; set; }
        public int PaymentCount { get; set; }

        // Campos que usan los controladores del servidor.
        public int Mes { get; set; }
        public string? MesNombre { get; set; }
        public decimal TotalGenerado { get; set; }
        public decimal TotalPagado { get; set; }
        public decimal Pendiente { get; set; }
    }
}
