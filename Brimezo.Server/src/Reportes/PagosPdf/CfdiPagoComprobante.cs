/*
 * Holds one payment receipt as plain settable data. CfdiPagoComprobante owns everything else: its
 * Pagos holds one CfdiPagoPagos, whose Pagos list holds each payment, and each payment holds its
 * related documents and taxes. Nothing here validates, computes or converts; dates stay as text
 * and amounts as decimal.
 */
namespace Brimezo.Server.Reportes.PagosPdf;

/// <summary>Complemento de pago (CFDI 4.0 con Pagos 2.0) tal como lo lee <see cref="CfdiPagoPdfParser"/>.</summary>
public class CfdiPagoComprobante
{
    public string Version { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string TipoDeComprobante { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string LugarExpedicion { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public decimal Total { get; set; }
    public string Exportacion { get; set; } = string.Empty;
    public string NoCertificado { get; set; } = string.Empty;
    public string Sello { get; set; } = string.Empty;
    /// <summary>
    /// Emisor and Receptor start as empty objects and Conceptos as an empty list, so a new instance
    /// can be read through them without a null check; only Pagos and Timbre start as null.
    /// </summary>
    public CfdiPagoEmisor Emisor { get; set; } = new();
    public CfdiPagoReceptor Receptor { get; set; } = new();
    public List<CfdiPagoConcepto> Conceptos { get; set; } = [];
    /// <summary>
    /// Null means no payment section has been set, so code reading Pagos or Timbre must check for
    /// null first.
    /// </summary>
    public CfdiPagoPagos? Pagos { get; set; }
    public CfdiPagoTimbre? Timbre { get; set; }
}

public class CfdiPagoEmisor
{
    public string Rfc { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string RegimenFiscal { get; set; } = string.Empty;
}

public class CfdiPagoReceptor
{
    public string Rfc { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string UsoCFDI { get; set; } = string.Empty;
    public string RegimenFiscalReceptor { get; set; } = string.Empty;
    public string DomicilioFiscalReceptor { get; set; } = string.Empty;
}

public class CfdiPagoConcepto
{
    public string ClaveProdServ { get; set; } = string.Empty;
    public string ClaveUnidad { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public string ObjetoImp { get; set; } = string.Empty;
}

public class CfdiPagoTimbre
{
    public string Version { get; set; } = string.Empty;
    public string UUID { get; set; } = string.Empty;
    public string FechaTimbrado { get; set; } = string.Empty;
    public string RfcProvCertif { get; set; } = string.Empty;
    public string SelloCFD { get; set; } = string.Empty;
    public string NoCertificadoSAT { get; set; } = string.Empty;
    public string SelloSAT { get; set; } = string.Empty;
}

public class CfdiPagoPagos
{
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Totales is nullable, unlike the Pagos list, which starts empty, so an instance can carry
    /// payments with no totals block.
    /// </summary>
    public CfdiPagoTotales? Totales { get; set; }
    public List<CfdiPagoPago> Pagos { get; set; } = [];
}

public class CfdiPagoTotales
{
    public decimal TotalTrasladosBaseIVA16 { get; set; }
    public decimal TotalTrasladosImpuestoIVA16 { get; set; }
    public decimal MontoTotalPagos { get; set; }
}

public class CfdiPagoPago
{
    public string FechaPago { get; set; } = string.Empty;
    public string FormaDePagoP { get; set; } = string.Empty;
    public string MonedaP { get; set; } = string.Empty;
    /// <summary>
    /// TipoCambioP starts at 1 instead of the decimal default 0, so an unset rate is a neutral
    /// factor in a product: Monto 250 times 1 stays 250, where 0 would give 0.
    /// </summary>
    public decimal TipoCambioP { get; set; } = 1m;
    public decimal Monto { get; set; }
    public List<CfdiPagoDoctoRelacionado> DoctosRelacionados { get; set; } = [];
    public List<CfdiPagoTrasladoP> TrasladosP { get; set; } = [];
}

public class CfdiPagoDoctoRelacionado
{
    public string IdDocumento { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public string MonedaDR { get; set; } = string.Empty;
    public int NumParcialidad { get; set; }
    /// <summary>
    /// EquivalenciaDR also starts at 1 for the same reason; NumParcialidad and the three amounts
    /// below start at 0.
    /// </summary>
    public decimal EquivalenciaDR { get; set; } = 1m;
    public string ObjetoImpDR { get; set; } = string.Empty;
    public decimal ImpSaldoAnt { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal ImpSaldoInsoluto { get; set; }
    public List<CfdiPagoTrasladoDR> TrasladosDR { get; set; } = [];
}

/// <summary>
/// The DR and P tax classes share one shape and differ only in their suffixes: DR lines sit under a
/// related document, and P lines sit under a payment.
/// </summary>
public class CfdiPagoTrasladoDR
{
    public decimal BaseDR { get; set; }
    public string ImpuestoDR { get; set; } = string.Empty;
    public string TipoFactorDR { get; set; } = string.Empty;
    public decimal TasaOCuotaDR { get; set; }
    public decimal ImporteDR { get; set; }
}

public class CfdiPagoTrasladoP
{
    public decimal BaseP { get; set; }
    public string ImpuestoP { get; set; } = string.Empty;
    public string TipoFactorP { get; set; } = string.Empty;
    public decimal TasaOCuotaP { get; set; }
    public decimal ImporteP { get; set; }
}
