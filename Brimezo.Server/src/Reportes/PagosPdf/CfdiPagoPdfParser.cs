/*
 * Turns the text of a payment receipt XML into a CfdiPagoComprobante tree for the PDF report.
 * Parse reads the root attributes first. It then reads the issuer, the receiver and the line
 * items, and last the Complemento, whose payments supplement goes to ParsePagos and whose stamp is
 * read inline. A missing element leaves its model property unassigned or gives an empty list.
 * Missing or unreadable attributes become empty strings or fallback numbers. The three static
 * lookups are separate from parsing and map catalogue codes to labels, passing unknown codes
 * through unchanged.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Brimezo.Server.Reportes.PagosPdf;

public class CfdiPagoPdfParser
{
    /// <summary>
    /// Receipt elements such as Emisor, Receptor, Conceptos and Complemento are looked up only in
    /// this namespace, so a document whose elements use another namespace yields none of them.
    /// </summary>
    private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
    /// <summary>
    /// Namespace for the payments supplement. Pagos, Totales, Pago, DoctoRelacionado and their tax
    /// children are all matched in it.
    /// </summary>
    private static readonly XNamespace Pago20 = "http://www.sat.gob.mx/Pagos20";
    private static readonly XNamespace Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

    /// <summary>
    /// Malformed XML makes XDocument.Parse throw, and nothing here catches it. The root element's
    /// name is not checked, so any well-formed document is read as a receipt.
    /// </summary>
    public CfdiPagoComprobante Parse(string xmlContent)
    {
        var doc = XDocument.Parse(xmlContent);
        var comp = doc.Root ?? throw new InvalidOperationException("El XML no contiene un comprobante valido.");
        // Attributes are read by name with no namespace. Text fields default to an empty string,
        // and an absent or unparseable SubTotal or Total becomes 0 rather than raising an error.
        var result = new CfdiPagoComprobante
        {
            Version = GetAttr(comp, "Version"),
            Serie = GetAttr(comp, "Serie"),
            Folio = GetAttr(comp, "Folio"),
            Fecha = GetAttr(comp, "Fecha"),
            TipoDeComprobante = GetAttr(comp, "TipoDeComprobante"),
            Moneda = GetAttr(comp, "Moneda"),
            LugarExpedicion = GetAttr(comp, "LugarExpedicion"),
            SubTotal = ParseDecimal(comp.Attribute("SubTotal"), decimal.Zero),
            Total = ParseDecimal(comp.Attribute("Total"), decimal.Zero),
            Exportacion = GetAttr(comp, "Exportacion"),
            NoCertificado = GetAttr(comp, "NoCertificado"),
            Sello = GetAttr(comp, "Sello")
        };

        // The issuer, like the receiver below, is assigned only when its element exists, so the
        // report must handle the model's own initial value for these properties.
        var emisor = comp.Element(Cfdi + "Emisor");
        if (emisor != null)
        {
            result.Emisor = new CfdiPagoEmisor
            {
                Rfc = GetAttr(emisor, "Rfc"),
                Nombre = GetAttr(emisor, "Nombre"),
                RegimenFiscal = GetAttr(emisor, "RegimenFiscal")
            };
        }

        var receptor = comp.Element(Cfdi + "Receptor");
        if (receptor != null)
        {
            result.Receptor = new CfdiPagoReceptor
            {
                Rfc = GetAttr(receptor, "Rfc"),
                Nombre = GetAttr(receptor, "Nombre"),
                UsoCFDI = GetAttr(receptor, "UsoCFDI"),
                RegimenFiscalReceptor = GetAttr(receptor, "RegimenFiscalReceptor"),
                DomicilioFiscalReceptor = GetAttr(receptor, "DomicilioFiscalReceptor")
            };
        }

        // The null-conditional chain stops when there is no Conceptos element, and the ?? [] then
        // gives an empty list. Concepto order from the document is kept.
        result.Conceptos = comp.Element(Cfdi + "Conceptos")?
            .Elements(Cfdi + "Concepto")
            .Select(c => new CfdiPagoConcepto
            {
                ClaveProdServ = GetAttr(c, "ClaveProdServ"),
                ClaveUnidad = GetAttr(c, "ClaveUnidad"),
                Cantidad = ParseDecimal(c.Attribute("Cantidad"), decimal.Zero),
                Descripcion = GetAttr(c, "Descripcion"),
                ValorUnitario = ParseDecimal(c.Attribute("ValorUnitario"), decimal.Zero),
                Importe = ParseDecimal(c.Attribute("Importe"), decimal.Zero),
                ObjetoImp = GetAttr(c, "ObjetoImp")
            })
            .ToList() ?? [];

        // The payments supplement and the stamp are read independently. A receipt that has
        // payments but no stamp still parses, with the stamp left unassigned.
        var complemento = comp.Element(Cfdi + "Complemento");
        if (complemento != null)
        {
            var pagosEl = complemento.Element(Pago20 + "Pagos");
            if (pagosEl != null)
            {
                result.Pagos = ParsePagos(pagosEl);
            }

            var timbre = complemento.Element(Tfd + "TimbreFiscalDigital");
            if (timbre != null)
            {
                result.Timbre = new CfdiPagoTimbre
                {
                    Version = GetAttr(timbre, "Version"),
                    UUID = GetAttr(timbre, "UUID"),
                    FechaTimbrado = GetAttr(timbre, "FechaTimbrado"),
                    RfcProvCertif = GetAttr(timbre, "RfcProvCertif"),
                    SelloCFD = GetAttr(timbre, "SelloCFD"),
                    NoCertificadoSAT = GetAttr(timbre, "NoCertificadoSAT"),
                    SelloSAT = GetAttr(timbre, "SelloSAT")
                };
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the payments part of the model. It holds optional totals, then each Pago with its
    /// related documents and its payment-level transfers. Every sequence is materialised with
    /// ToList, so the model keeps no lazy queries over the XML tree.
    /// </summary>
    private static CfdiPagoPagos ParsePagos(XElement pagosEl)
    {
        var pagos = new CfdiPagoPagos { Version = GetAttr(pagosEl, "Version") };

        // Only the three IVA 16 and total-amount attributes are read. Any other totals attributes
        // are ignored.
        var totales = pagosEl.Element(Pago20 + "Totales");
        if (totales != null)
        {
            pagos.Totales = new CfdiPagoTotales
            {
                TotalTrasladosBaseIVA16 = ParseDecimal(totales.Attribute("TotalTrasladosBaseIVA16"), decimal.Zero),
                TotalTrasladosImpuestoIVA16 = ParseDecimal(totales.Attribute("TotalTrasladosImpuestoIVA16"), decimal.Zero),
                MontoTotalPagos = ParseDecimal(totales.Attribute("MontoTotalPagos"), decimal.Zero)
            };
        }

        // Elements returns an empty sequence, never null, so no Pago elements gives an empty list
        // without a ?? guard. TipoCambioP and EquivalenciaDR fall back to 1 instead of 0, so an
        // absent rate reads as a neutral factor. For example, a Monto of 1160 with no TipoCambioP
        // is stored with TipoCambioP 1. NumParcialidad is 0 when absent or not an integer. Missing
        // ImpuestosDR/TrasladosDR or ImpuestosP/TrasladosP wrappers give empty transfer lists.
        pagos.Pagos = pagosEl.Elements(Pago20 + "Pago")
            .Select(p => new CfdiPagoPago
            {
                FechaPago = GetAttr(p, "FechaPago"),
                FormaDePagoP = GetAttr(p, "FormaDePagoP"),
                MonedaP = GetAttr(p, "MonedaP"),
                TipoCambioP = ParseDecimal(p.Attribute("TipoCambioP"), decimal.One),
                Monto = ParseDecimal(p.Attribute("Monto"), decimal.Zero),
                DoctosRelacionados = p.Elements(Pago20 + "DoctoRelacionado")
                    .Select(d => new CfdiPagoDoctoRelacionado
                    {
                        IdDocumento = GetAttr(d, "IdDocumento"),
                        Serie = GetAttr(d, "Serie"),
                        Folio = GetAttr(d, "Folio"),
                        MonedaDR = GetAttr(d, "MonedaDR"),
                        NumParcialidad = ParseInt(d.Attribute("NumParcialidad")),
                        EquivalenciaDR = ParseDecimal(d.Attribute("EquivalenciaDR"), decimal.One),
                        ObjetoImpDR = GetAttr(d, "ObjetoImpDR"),
                        ImpSaldoAnt = ParseDecimal(d.Attribute("ImpSaldoAnt"), decimal.Zero),
                        ImpPagado = ParseDecimal(d.Attribute("ImpPagado"), decimal.Zero),
                        ImpSaldoInsoluto = ParseDecimal(d.Attribute("ImpSaldoInsoluto"), decimal.Zero),
                        TrasladosDR = d.Element(Pago20 + "ImpuestosDR")?
                            .Element(Pago20 + "TrasladosDR")?
                            .Elements(Pago20 + "TrasladoDR")
                            .Select(t => new CfdiPagoTrasladoDR
                            {
                                TasaOCuotaDR = ParseDecimal(t.Attribute("TasaOCuotaDR"), decimal.Zero),
                                ImpuestoDR = GetAttr(t, "ImpuestoDR"),
                                ImporteDR = ParseDecimal(t.Attribute("ImporteDR"), decimal.Zero),
                                BaseDR = ParseDecimal(t.Attribute("BaseDR"), decimal.Zero),
                                TipoFactorDR = GetAttr(t, "TipoFactorDR")
                            })
                            .ToList() ?? []
                    })
                    .ToList(),
                TrasladosP = p.Element(Pago20 + "ImpuestosP")?
                    .Element(Pago20 + "TrasladosP")?
                    .Elements(Pago20 + "TrasladoP")
                    .Select(t => new CfdiPagoTrasladoP
                    {
                        TasaOCuotaP = ParseDecimal(t.Attribute("TasaOCuotaP"), decimal.Zero),
                        ImpuestoP = GetAttr(t, "ImpuestoP"),
                        ImporteP = ParseDecimal(t.Attribute("ImporteP"), decimal.Zero),
                        BaseP = ParseDecimal(t.Attribute("BaseP"), decimal.Zero),
                        TipoFactorP = GetAttr(t, "TipoFactorP")
                    })
                    .ToList() ?? []

            })
            .ToList();

        // The returned object is fully built here. Parse only assigns it to the result.
        return pagos;
    }

    /// <summary>
    /// Matches the exact code text, so the leading zero is required. "03" gives the transfer label,
    /// while "3" or an unlisted code such as "07" is returned as is. Each label repeats the code,
    /// so callers can print the result directly.
    /// </summary>
    public static string GetFormaDePago(string codigo) => codigo switch
    {
        "01" => "01 - Efectivo",
        "02" => "02 - Cheque nominativo",
        "03" => "03 - Transferencia electronica de fondos",
        "04" => "04 - Tarjeta de credito",
        "05" => "05 - Monedero electronico",
        "06" => "06 - Dinero electronico",
        "08" => "08 - Vales de despensa",
        "12" => "12 - Dacion en pago",
        "13" => "13 - Pago por subrogacion",
        "14" => "14 - Pago por consignacion",
        "15" => "15 - Condonacion",
        "17" => "17 - Compensacion",
        "23" => "23 - Novacion",
        "24" => "24 - Confusion",
        "25" => "25 - Remision de deuda",
        "26" => "26 - Prescripcion o caducidad",
        "27" => "27 - A satisfaccion del acreedor",
        "28" => "28 - Tarjeta de debito",
        "29" => "29 - Tarjeta de servicios",
        "30" => "30 - Aplicacion de anticipos",
        "31" => "31 - Intermediario pagos",
        "99" => "99 - Por definir",
        _ => codigo
    };

    /// <summary>
    /// Expects the three-digit regime code. Unlisted values, including an empty string from a
    /// missing attribute, come back unchanged.
    /// </summary>
    public static string GetRegimenFiscal(string codigo) => codigo switch
    {
        "601" => "601 - General de Ley Personas Morales",
        "603" => "603 - Personas Morales con Fines no Lucrativos",
        "605" => "605 - Sueldos y Salarios e Ingresos Asimilados a Salarios",
        "606" => "606 - Arrendamiento",
        "607" => "607 - Regimen de Enajenacion o Adquisicion de Bienes",
        "608" => "608 - Demas ingresos",
        "609" => "609 - Consolidacion",
        "610" => "610 - Residentes en el Extranjero sin Establecimiento Permanente en Mexico",
        "611" => "611 - Ingresos por Dividendos (socios y accionistas)",
        "612" => "612 - Personas Fisicas con Actividades Empresariales y Profesionales",
        "614" => "614 - Ingresos por intereses",
        "615" => "615 - Regimen de los ingresos por obtencion de premios",
        "616" => "616 - Sin obligaciones fiscales",
        "620" => "620 - Sociedades Cooperativas de Produccion que optan por diferir sus ingresos",
        "621" => "621 - Incorporacion Fiscal",
        "622" => "622 - Actividades Agricolas, Ganaderas, Silvicolas y Pesqueras",
        "623" => "623 - Opcional para Grupos de Sociedades",
        "624" => "624 - Coordinados",
        "625" => "625 - Regimen de las Actividades Empresariales con ingresos a traves de Plataformas Tecnologicas",
        "626" => "626 - Regimen Simplificado de Confianza",
        _ => codigo
    };

    /// <summary>
    /// Matching is case-sensitive. "G03" gives the general-expenses label, but "g03" is returned
    /// unchanged.
    /// </summary>
    public static string GetUsoCFDI(string codigo) => codigo switch
    {
        "G01" => "G01 - Adquisicion de mercancias",
        "G02" => "G02 - Devoluciones, descuentos o bonificaciones",
        "G03" => "G03 - Gastos en general",
        "I01" => "I01 - Construcciones",
        "I02" => "I02 - Mobiliario y equipo de oficina por inversiones",
        "I03" => "I03 - Equipo de transporte",
        "I04" => "I04 - Equipo de computo y accesorios",
        "I05" => "I05 - Dados, troqueles, moldes, matrices y herramental",
        "I06" => "I06 - Comunicaciones telefonicas",
        "I07" => "I07 - Comunicaciones satelitales",
        "I08" => "I08 - Otra maquinaria y equipo",
        "D01" => "D01 - Honorarios medicos, dentales y gastos hospitalarios",
        "D02" => "D02 - Gastos medicos por incapacidad o discapacidad",
        "D03" => "D03 - Gastos funerales",
        "D04" => "D04 - Donativos",
        "D05" => "D05 - Intereses reales efectivamente pagados por creditos hipotecarios",
        "D06" => "D06 - Aportaciones voluntarias al SAR",
        "D07" => "D07 - Primas por seguros de gastos medicos",
        "D08" => "D08 - Gastos de transportacion escolar obligatoria",
        "D09" => "D09 - Depositos en cuentas para el ahorro",
        "D10" => "D10 - Pagos por servicios educativos",
        "S01" => "S01 - Sin efectos fiscales",
        "CP01" => "CP01 - Pagos",
        "CN01" => "CN01 - Nomina",
        _ => codigo
    };

    /// <summary>
    /// A missing attribute gives an empty string, so string fields filled through this helper are
    /// never null. An attribute that is present but empty also gives an empty string.
    /// </summary>
    private static string GetAttr(XElement element, string name)
        => element.Attribute(name)?.Value ?? string.Empty;

    /// <summary>
    /// Turns an optional attribute into a decimal, using the fallback chosen by the caller when the
    /// attribute is absent, blank or unreadable.
    /// </summary>
    private static decimal ParseDecimal(XAttribute? attribute, decimal fallback = 0m)
    {
        // Whitespace-only values count as absent, so they never reach TryParse.
        if (attribute is null || string.IsNullOrWhiteSpace(attribute.Value))
        {
            return fallback;
        }

        // NumberStyles.Any with the invariant culture reads '.' as the decimal point and ',' as a
        // group separator, and also accepts a sign and an exponent. For example, "1,160.50" gives
        // 1160.50 and "1.5E2" gives 150. Values out of decimal range, or values that are not
        // numbers, make TryParse return false, and the fallback is used.
        return decimal.TryParse(attribute.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Always returns 0 for an absent, blank or unreadable value, so 0 cannot be told apart from a
    /// missing installment number.
    /// </summary>
    private static int ParseInt(XAttribute? attribute)
    {
        if (attribute is null || string.IsNullOrWhiteSpace(attribute.Value))
        {
            return 0;
        }

        // NumberStyles.Integer allows only surrounding whitespace and a leading sign. So "2.0",
        // "1,000" or a value beyond the int range all give 0.
        return int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }
}
