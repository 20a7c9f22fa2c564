/*
 * One related document (DoctoRelacionado) of a payment receipt: which invoice (FacturaUUID) a
 * payment CFDI (PagoComprobanteId) paid, in which instalment, and the balances before and after.
 */
namespace Brimezo.Shared.Models.CFDI
{
    public class CFDIPagoRelacion
    {
        public Guid Id { get; set; }
        public Guid PagoComprobanteId { get; set; }
        public Guid FacturaUUID { get; set; }
        public string? NumParcialidad { get; set; }
        public decimal ImpPagado { get; set; }
        public decimal ImpSaldoAnt { get; set; }
        public decimal ImpSaldoInsoluto { get; set; }
        public string? MonedaDR { get; set; }
        public decimal EquivalenciaDR { get; set; }
        public string? Serie { get; set; }
        public string? Folio { get; set; }
        public string? ObjetoImpDR { get; set; }
        public DateTime FechaPago { get; set; }
        public DateTime IngestadoEn { get; set; }
    }
}
