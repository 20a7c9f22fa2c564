/*
 * CFDI 4.0 document as XmlSerializer reads it from the stamped XML (namespace
 * http://www.sat.gob.mx/cfd/4), and as it is kept in MongoDB (collection XML4). Only the parts the
 * program reads are mapped: header, issuer, receiver, concepts with their taxes, document taxes
 * and the complements (fiscal stamp and payments 2.0).
 */
using System.Xml.Serialization;
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Shared.Models.CFDI4
{
    /// <summary>
    /// Only a Comprobante root in the cfd/4 namespace deserializes with this type, so a 3.3 XML
    /// must use the CFDI33 model. BsonIgnoreExtraElements lets stored documents carry fields this
    /// class does not map.
    /// </summary>
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/4", IsNullable = false)]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    [BsonIgnoreExtraElements]
    public class Comprobante
    {
        /// <summary>
        /// Version stays "4.0" when the attribute is absent.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "4.0";
        [XmlAttribute] public string? Serie { get; set; }
        [XmlAttribute] public string? Folio { get; set; }
        [XmlAttribute] public DateTime Fecha { get; set; }
        [XmlAttribute] public string? Sello { get; set; }
        /// <summary>
        /// Unlike the 3.3 model, FormaPago is plain text, so there is no Specified flag: a missing
        /// attribute is null and is printed as is.
        /// </summary>
        [XmlAttribute] public string? FormaPago { get; set; }
        [XmlAttribute] public string? NoCertificado { get; set; }
        [XmlAttribute] public string? Certificado { get; set; }
        [XmlAttribute] public string? CondicionesDePago { get; set; }
        [XmlAttribute] public decimal SubTotal { get; set; }
        /// <summary>
        /// DescuentoSpecified is true only when the discount attribute was present; ComprobanteAPDF
        /// prints the Descuento row only in that case.
        /// </summary>
        [XmlAttribute] public decimal Descuento { get; set; }
        [XmlIgnore] public bool DescuentoSpecified { get; set; }
        [XmlAttribute] public string? Moneda { get; set; }
        [XmlAttribute] public decimal TipoCambio { get; set; }
        [XmlIgnore] public bool TipoCambioSpecified { get; set; }
        [XmlAttribute] public decimal Total { get; set; }
        /// <summary>
        /// The type is kept as the raw code ("I", "E", "P", "N", "T"), and ComprobanteAPDF chooses
        /// the title from it. Any other value gets the generic title.
        /// </summary>
        [XmlAttribute] public string? TipoDeComprobante { get; set; }
        [XmlAttribute] public string? Exportacion { get; set; }
        [XmlAttribute] public string? MetodoPago { get; set; }
        [XmlAttribute] public string? LugarExpedicion { get; set; }
        [XmlAttribute] public string? Confirmacion { get; set; }

        public ComprobanteEmisor? Emisor { get; set; }
        public ComprobanteReceptor? Receptor { get; set; }
        [XmlArrayItem("Concepto", IsNullable = false)]
        public ComprobanteConcepto[]? Conceptos { get; set; }
        public ComprobanteImpuestos? Impuestos { get; set; }
        /// <summary>
        /// With XmlElement on an array, each Complemento element that appears directly under
        /// Comprobante becomes one array item, with no wrapper. A document can therefore hold
        /// several complements, for example the stamp and the payments in separate elements.
        /// </summary>
        [XmlElement("Complemento")]
        public ComprobanteComplemento[]? Complemento { get; set; }

        /// <summary>Folio fiscal of the stamp, read from the complement; not stored.</summary>
        [XmlIgnore]
        public string? UUID => Complemento?.FirstOrDefault(c => c?.TimbreFiscalDigital != null)?.TimbreFiscalDigital?.UUID;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteEmisor
    {
        [XmlAttribute] public string? Rfc { get; set; }
        [XmlAttribute] public string? Nombre { get; set; }
        [XmlAttribute] public string? RegimenFiscal { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteReceptor
    {
        [XmlAttribute] public string? Rfc { get; set; }
        [XmlAttribute] public string? Nombre { get; set; }
        /// <summary>
        /// DomicilioFiscalReceptor and RegimenFiscalReceptor exist only in 4.0. ComprobanteAPDF
        /// appends them to the receiver line only when they are not null.
        /// </summary>
        [XmlAttribute] public string? DomicilioFiscalReceptor { get; set; }
        [XmlAttribute] public string? RegimenFiscalReceptor { get; set; }
        [XmlAttribute] public string? UsoCFDI { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteConcepto
    {
        [XmlAttribute] public string? ClaveProdServ { get; set; }
        [XmlAttribute] public string? NoIdentificacion { get; set; }
        [XmlAttribute] public decimal Cantidad { get; set; }
        [XmlAttribute] public string? ClaveUnidad { get; set; }
        [XmlAttribute] public string? Unidad { get; set; }
        [XmlAttribute] public string? Descripcion { get; set; }
        [XmlAttribute] public decimal ValorUnitario { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
        /// <summary>
        /// A concept's discount has its own Specified flag, so no discount and a zero discount stay
        /// distinct.
        /// </summary>
        [XmlAttribute] public decimal Descuento { get; set; }
        [XmlIgnore] public bool DescuentoSpecified { get; set; }
        [XmlAttribute] public string? ObjetoImp { get; set; }
        /// <summary>
        /// Per-concept taxes are an optional child; they are null when the concept has no Impuestos
        /// element.
        /// </summary>
        public ComprobanteConceptoImpuestos? Impuestos { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteConceptoImpuestos
    {
        /// <summary>
        /// Transferred and withheld taxes share the ComprobanteImpuesto type, and each list is a
        /// wrapper element holding its items.
        /// </summary>
        [XmlArrayItem("Traslado", IsNullable = false)]
        public ComprobanteImpuesto[]? Traslados { get; set; }
        [XmlArrayItem("Retencion", IsNullable = false)]
        public ComprobanteImpuesto[]? Retenciones { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteImpuestos
    {
        /// <summary>
        /// XmlSerializer writes elements in declaration order. Retenciones before Traslados here,
        /// and the reverse in ComprobanteConceptoImpuestos, is the order SerializeDocument
        /// produces.
        /// </summary>
        [XmlArrayItem("Retencion", IsNullable = false)]
        public ComprobanteImpuesto[]? Retenciones { get; set; }
        [XmlArrayItem("Traslado", IsNullable = false)]
        public ComprobanteImpuesto[]? Traslados { get; set; }
        /// <summary>
        /// As in 3.3, each total carries a Specified flag, so an absent total is not written back
        /// or printed as 0.
        /// </summary>
        [XmlAttribute] public decimal TotalImpuestosRetenidos { get; set; }
        [XmlIgnore] public bool TotalImpuestosRetenidosSpecified { get; set; }
        [XmlAttribute] public decimal TotalImpuestosTrasladados { get; set; }
        [XmlIgnore] public bool TotalImpuestosTrasladadosSpecified { get; set; }
    }

    /// <summary>
    /// A transferred or withheld tax, of a concept (with its Base) or of the whole document.
    /// </summary>
    [XmlType(Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteImpuesto
    {
        /// <summary>
        /// One type serves both concept and document taxes, whose attribute sets differ. Each
        /// Specified flag records whether its attribute was present, and when it is false the
        /// attribute is omitted on write, so a missing Base or Importe does not come out as 0.
        /// </summary>
        [XmlAttribute] public decimal Base { get; set; }
        [XmlIgnore] public bool BaseSpecified { get; set; }
        [XmlAttribute] public string? Impuesto { get; set; }
        [XmlAttribute] public string? TipoFactor { get; set; }
        [XmlAttribute] public decimal TasaOCuota { get; set; }
        [XmlIgnore] public bool TasaOCuotaSpecified { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
        [XmlIgnore] public bool ImporteSpecified { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/4")]
    public class ComprobanteComplemento
    {
        /// <summary>
        /// The stamp and the payments complement live in separate namespaces, so each needs its own
        /// XmlElement namespace to be found. A complement item may fill either property or both.
        /// </summary>
        [XmlElement(Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
        public TimbreFiscalDigital? TimbreFiscalDigital { get; set; }
        [XmlElement(Namespace = "http://www.sat.gob.mx/Pagos20")]
        public ComprobantePagos? Pagos { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    public class TimbreFiscalDigital
    {
        /// <summary>
        /// The stamp version defaults to "1.1" when the attribute is missing.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "1.1";
        [XmlAttribute] public string? UUID { get; set; }
        [XmlAttribute] public DateTime FechaTimbrado { get; set; }
        [XmlAttribute] public string? RfcProvCertif { get; set; }
        [XmlAttribute] public string? SelloCFD { get; set; }
        [XmlAttribute] public string? NoCertificadoSAT { get; set; }
        [XmlAttribute] public string? SelloSAT { get; set; }
    }

    /// <summary>Payments complement 2.0 (pago20:Pagos).</summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class ComprobantePagos
    {
        /// <summary>
        /// Version stays "2.0" unless the pago20:Pagos element states another value.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "2.0";
        /// <summary>
        /// Each repeated Pago element becomes one array item, with no wrapper element.
        /// </summary>
        [XmlElement("Pago")]
        public ComprobantePagosPago[]? Pago { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class ComprobantePagosPago
    {
        [XmlAttribute] public DateTime FechaPago { get; set; }
        [XmlAttribute] public string? FormaDePagoP { get; set; }
        [XmlAttribute] public string? MonedaP { get; set; }
        [XmlAttribute] public decimal Monto { get; set; }
        /// <summary>
        /// Each DoctoRelacionado names one invoice this payment settles, through IdDocumento, and
        /// an instalment number.
        /// </summary>
        [XmlElement("DoctoRelacionado")]
        public ComprobantePagosPagoDoctoRelacionado[]? DoctoRelacionado { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public class ComprobantePagosPagoDoctoRelacionado
    {
        [XmlAttribute] public string? IdDocumento { get; set; }
        [XmlAttribute] public string? Serie { get; set; }
        [XmlAttribute] public string? Folio { get; set; }
        [XmlAttribute] public string? MonedaDR { get; set; }
        [XmlAttribute] public string? NumParcialidad { get; set; }
        /// <summary>
        /// Under the payments standard, ImpSaldoInsoluto equals ImpSaldoAnt minus ImpPagado
        /// (1000.00 - 400.00 = 600.00). Nothing here enforces it; the values are kept as read.
        /// </summary>
        [XmlAttribute] public decimal ImpSaldoAnt { get; set; }
        [XmlAttribute] public decimal ImpPagado { get; set; }
        [XmlAttribute] public decimal ImpSaldoInsoluto { get; set; }
        [XmlAttribute] public string? ObjetoImpDR { get; set; }
    }
}
