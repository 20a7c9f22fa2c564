/*
 * Index row of one CFDI (key: ComprobanteId, the fiscal UUID): who issued and received it, its
 * type, series, folio, date and totals, the orders or payment it belongs to, and its cancellation
 * and substitution state. The Dim* and Emisor_/Receptor_ columns keep the document's values as
 * text for the CFDI listing's search and sort.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.CFDI
{
    public class CFDImetadata
    {
        [Key]
        public Guid ComprobanteId { get; set; }
        public string? VersionCFDI { get; set; }
        public string? TipoDeComprobante { get; set; }
        public string? Serie { get; set; }
        public string? Folio { get; set; }
        public DateTime FechaEmision { get; set; }
        public string? RFCEmisor { get; set; }
        public string? RFCReceptor { get; set; }
        public decimal Total { get; set; }
        public string? Moneda { get; set; }
        public string? FormaPago { get; set; }
        public string? MetodoPago { get; set; }
        public string? Comentarios { get; set; }

        public Guid? OrdenVentaId { get; set; }
        public Guid? OrdenCompraId { get; set; }
        public Guid? PagoId { get; set; }

        public bool Cancelada { get; set; }
        public string? EstadoCancelacion { get; set; }
        public int? MotivoCancelacion { get; set; }
        public DateTime? FechaSolicitudCancelacion { get; set; }
        public DateTime? FechaCancelacion { get; set; }
        public Guid? SustituyeComprobanteId { get; set; }
        public Guid? SustituidoPorComprobanteId { get; set; }

        public string? Emisor_Nombre { get; set; }
        public string? Emisor_DimNombre { get; set; }
        public string? Emisor_RegimenFiscal { get; set; }
        public string? Receptor_Nombre { get; set; }
        public string? Receptor_DimNombre { get; set; }
        public string? Receptor_DomicilioFiscal { get; set; }
        public string? Receptor_RegimenFiscal { get; set; }
        public string? Expedicion_DimCodigoPostal { get; set; }
        public string? DimFechaEmision { get; set; }
        public string? DimSerie { get; set; }
        public string? DimFolio { get; set; }
        public string? DimTipoDeComprobante { get; set; }
        public string? DimTipoCFDI { get; set; }
        public string? DimFormaPago { get; set; }
        public string? DimMetodoPago { get; set; }
        public int? DimNumPlazos { get; set; }
        public string? DimTotal { get; set; }
        public string? DimMoneda { get; set; }
        public string? DimTipoCambio { get; set; }
        public string? DimExportacion { get; set; }
        public string? DimUsoCFDI { get; set; }
        public string? DimUsuario { get; set; }
    }
}
