/*
 * Links payment CFDIs and invoices in both directions, gives an invoice's outstanding balance, and
 * upserts links from a payment Comprobante, returning an int.
 */
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;

namespace Brimezo.Server.Objects.CFDI;

public interface ICFDIPagoRelacionService
{
    IReadOnlyList<CFDIPagoRelacion> GetPagosForFactura(Guid facturaUuid);
    IReadOnlyList<CFDIPagoRelacion> GetFacturasForPago(Guid pagoUuid);
    decimal GetSaldoInsoluto(Guid facturaUuid);
    int UpsertFromPagoComprobante(Comprobante pago);
}
