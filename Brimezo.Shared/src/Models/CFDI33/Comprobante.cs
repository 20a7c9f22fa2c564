/*
 * CFDI 3.3 document as XmlSerializer reads it from the stamped XML (namespace
 * http://www.sat.gob.mx/cfd/3), and as it is kept in MongoDB (collection XMLs). Only the parts the
 * program reads are mapped. Unlike 4.0, the complement is one element holding the fiscal stamp.
 */
using System.Xml.Serialization;
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Shared.Models.CFDI33
{
    /// <summary>
    /// XmlSerializer accepts the XML only when its root element is Comprobante in the cfd/3
    /// namespace, so a 4.0 document fails here. BsonIgnoreExtraElements lets stored documents that
    /// carry fields not mapped in this class still load.
    /// </summary>
    [XmlRoot("Comprobante", Namespace = "http://www.sat.gob.mx/cfd/3", IsNullable = false)]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    [BsonIgnoreExtraElements]
    public class Comprobante
    {
        /// <summary>
        /// XmlSerializer keeps the initializer when the attribute is absent, so Version reads as
        /// "3.3" unless the XML says otherwise.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "3.3";
        [XmlAttribute] public string? Serie { get; set; }
        [XmlAttribute] public string? Folio { get; set; }
        [XmlAttribute] public DateTime Fecha { get; set; }
        [XmlAttribute] public string? Sello { get; set; }
        /// <summary>
        /// FormaPago is parsed into the c_FormaPago enum. FormaPagoSpecified follows
        /// XmlSerializer's {Name}Specified convention: it is true only when the attribute was
        /// present, and when it is false the attribute is left out on write. This keeps a missing
        /// FormaPago apart from the enum's default member, and ComprobanteAPDF prints the payment
        /// form only when the flag is set.
        /// </summary>
        [XmlAttribute] public c_FormaPago FormaPago { get; set; }
        [XmlIgnore] public bool FormaPagoSpecified { get; set; }
        [XmlAttribute] public string? NoCertificado { get; set; }
        [XmlAttribute] public string? Certificado { get; set; }
        [XmlAttribute] public decimal SubTotal { get; set; }
        /// <summary>
        /// Descuento is optional. Without DescuentoSpecified, a missing discount and a discount of
        /// 0 would both read as 0, and the PDF could not tell whether to print the Descuento row.
        /// </summary>
        [XmlAttribute] public decimal Descuento { get; set; }
        [XmlIgnore] public bool DescuentoSpecified { get; set; }
        [XmlAttribute] public string? Moneda { get; set; }
        /// <summary>
        /// TipoCambio uses the same Specified pairing, so an absent exchange rate stays unset
        /// rather than being written back as 0.
        /// </summary>
        [XmlAttribute] public decimal TipoCambio { get; set; }
        [XmlIgnore] public bool TipoCambioSpecified { get; set; }
        [XmlAttribute] public decimal Total { get; set; }
        /// <summary>
        /// These are the one-letter enum members, so ToString() gives "I", "E", "T", "N" or "P",
        /// which is what ComprobanteAPDF switches on for the title.
        /// </summary>
        [XmlAttribute] public c_TipoDeComprobante TipoDeComprobante { get; set; }
        [XmlAttribute] public string? MetodoPago { get; set; }
        [XmlAttribute] public string? LugarExpedicion { get; set; }
        [XmlAttribute] public string? Confirmacion { get; set; }

        /// <summary>
        /// Child elements are matched by property name in the cfd/3 namespace. A missing element
        /// leaves its property null, which is why every reader uses ?. on these properties.
        /// </summary>
        public ComprobanteEmisor? Emisor { get; set; }
        public ComprobanteReceptor? Receptor { get; set; }
        /// <summary>
        /// Conceptos is a wrapper element whose children are Concepto items; an absent wrapper
        /// gives null, not an empty array.
        /// </summary>
        [XmlArrayItem("Concepto", IsNullable = false)]
        public ComprobanteConcepto[]? Conceptos { get; set; }
        public ComprobanteImpuestos? Impuestos { get; set; }
        /// <summary>
        /// In 3.3 the complement is a single object and holds only the stamp, so the UUID is
        /// reached without searching an array.
        /// </summary>
        public ComprobanteComplemento? Complemento { get; set; }

        /// <summary>Folio fiscal of the stamp, read from the complement; not stored.</summary>
        [XmlIgnore]
        public string? UUID => Complemento?.TimbreFiscalDigital?.UUID;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteEmisor
    {
        [XmlAttribute] public string? Rfc { get; set; }
        [XmlAttribute] public string? Nombre { get; set; }
        [XmlAttribute] public string? RegimenFiscal { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteReceptor
    {
        [XmlAttribute] public string? Rfc { get; set; }
        [XmlAttribute] public string? Nombre { get; set; }
        [XmlAttribute] public string? UsoCFDI { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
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
    }

    /// <summary>
    /// This class maps Traslado items and the two totals. Each total has a Specified flag, so a
    /// document without retentions is not shown as having 0 withheld.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteImpuestos
    {
        [XmlArrayItem("Traslado", IsNullable = false)]
        public ComprobanteImpuestosTraslado[]? Traslados { get; set; }
        [XmlAttribute] public decimal TotalImpuestosRetenidos { get; set; }
        [XmlIgnore] public bool TotalImpuestosRetenidosSpecified { get; set; }
        [XmlAttribute] public decimal TotalImpuestosTrasladados { get; set; }
        [XmlIgnore] public bool TotalImpuestosTrasladadosSpecified { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteImpuestosTraslado
    {
        /// <summary>
        /// Impuesto is parsed into the c_Impuesto enum, so an attribute value outside that enum
        /// makes deserialization fail.
        /// </summary>
        [XmlAttribute] public c_Impuesto Impuesto { get; set; }
        [XmlAttribute] public string? TipoFactor { get; set; }
        [XmlAttribute] public decimal TasaOCuota { get; set; }
        [XmlAttribute] public decimal Importe { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/cfd/3")]
    public class ComprobanteComplemento
    {
        /// <summary>
        /// The stamp lives in its own namespace. Without this attribute, XmlSerializer would look
        /// for TimbreFiscalDigital in cfd/3, and the property, and with it UUID, would stay null.
        /// </summary>
        [XmlElement(Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
        public TimbreFiscalDigital? TimbreFiscalDigital { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/TimbreFiscalDigital")]
    public class TimbreFiscalDigital
    {
        /// <summary>
        /// The "1.1" default is kept when the stamp omits its Version attribute.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "1.1";
        [XmlAttribute] public string? UUID { get; set; }
        [XmlAttribute] public DateTime FechaTimbrado { get; set; }
        [XmlAttribute] public string? RfcProvCertif { get; set; }
        [XmlAttribute] public string? SelloCFD { get; set; }
        [XmlAttribute] public string? NoCertificadoSAT { get; set; }
        [XmlAttribute] public string? SelloSAT { get; set; }
    }
}
