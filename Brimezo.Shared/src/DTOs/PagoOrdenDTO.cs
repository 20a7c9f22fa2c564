/*
 * One line of an order's account statement taken from its policy lines: an invoice (a charge to
 * the customer account) or a payment (a credit to it).
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class PagoOrdenDTO
{
    public Tipodepoliza TipoPoliza { get; set; }
    public OrigenPoliza Origen { get; set; }
    public string? Concepto { get; set; }
    public DateTime? Fecha { get; set; }
    public decimal Monto { get; set; }
    public bool EsFactura { get; set; }
    public string? LlaveLiquidacion { get; set; }
}
