/*
 * Plain data types that the entry calculator reads and produces: an account map, snapshots of an
 * order with its invoices and collections, a payment with its details, and target entries made of
 * lines. Derived amounts are computed on read with the same two-decimal, away-from-zero rounding
 * as Redondear, so they always match their parts.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Contabilidad;

/// <summary>
/// Cuentas que consume el motor puro de pólizas de orden.
/// </summary>
public class CuentasMotor
{
    /// <summary>
    /// Customer receivable: debited on accrual, and credited when advances are applied and when
    /// payments linked to an invoice arrive.
    /// </summary>
    public Guid Clientes { get; set; }
    public Guid Ventas { get; set; }
    public Guid IVANoCobrado { get; set; }
    public Guid IVACobrado { get; set; }
    /// <summary>
    /// Holds unlinked payments until they are applied to an invoice.
    /// </summary>
    public Guid AnticiposClientes { get; set; }
    public Guid OrdenDeudora { get; set; }
    public Guid OrdenAcreedora { get; set; }
    public Guid CajaOtrosMedios { get; set; }
}

/// <summary>
/// Snapshot puro del principal de una orden: lo mínimo que consume el generador de pólizas.
/// </summary>
public class OrdenSnapshot
{
    public Guid OrdenId { get; set; }
    public Guid ClienteId { get; set; }
    public bool Aceptada { get; set; }
    public bool Cancelada { get; set; }
    public DateTime Fecha { get; set; }
    public int Folio { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Impuestos { get; set; }
    /// <summary>
    /// Rounded sum of subtotal and taxes; the calculator subtracts the invoiced total from it to
    /// size the memo entry.
    /// </summary>
    public decimal Total => Math.Round(Subtotal + Impuestos, 2, MidpointRounding.AwayFromZero);
    public List<RelacionFacturaSnapshot> Facturas { get; set; } = new();
    public List<CobroSnapshot> Cobros { get; set; } = new();
}

/// <summary>
/// An invoice linked to the order; invoices whose Total is zero or negative are ignored by the
/// calculator.
/// </summary>
public class RelacionFacturaSnapshot
{
    public Guid FacturaOrdenId { get; set; }
    public Guid FacturaId { get; set; }
    public string? Folio { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public decimal Impuestos { get; set; }
    /// <summary>
    /// Derived from Total rather than stored, so an invoice's sales credit plus VAT credit always
    /// equals its receivable debit.
    /// </summary>
    public decimal Subtotal => Math.Round(Total - Impuestos, 2, MidpointRounding.AwayFromZero);
}

public class CobroSnapshot
{
    public Guid PagoId { get; set; }
    public Guid DetallePagoId { get; set; }
    public decimal Importe { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// A null here marks the collection as an advance that goes into the queue.
    /// </summary>
    public Guid? FacturaOrdenId { get; set; }
}

public class PagoSnapshot
{
    public Guid PagoId { get; set; }
    public Guid ClienteId { get; set; }
    public DateTime Fecha { get; set; }
    public int Folio { get; set; }
    public Guid CuentaCobroId { get; set; }
    public List<PagoDetalleSnapshot> Detalles { get; set; } = new();
}

public class PagoDetalleSnapshot
{
    public Guid DetallePagoId { get; set; }
    public decimal Importe { get; set; }
    public Guid? OrdenId { get; set; }
    public Guid? FacturaOrdenId { get; set; }
    /// <summary>
    /// Details flagged as contract are left out of payment entries.
    /// </summary>
    public bool EsContrato { get; set; }
}

public class PolizaObjetivo
{
    public OrigenPoliza Origen { get; set; }
    public Guid OrigenId { get; set; }
    public Tipodepoliza Tipo { get; set; }
    public DateTime Fecha { get; set; }
    public string? Concepto { get; set; }
    /// <summary>
    /// Rounded sums of the lines; Balanceada compares these two values.
    /// </summary>
    public decimal TotalCargos => Math.Round(Lineas.Sum(x => x.Cargo), 2, MidpointRounding.AwayFromZero);
    public decimal TotalAbonos => Math.Round(Lineas.Sum(x => x.Abono), 2, MidpointRounding.AwayFromZero);
    public List<LineaObjetivo> Lineas { get; set; } = new();
}

public class LineaObjetivo
{
    public Guid CuentaId { get; set; }
    public decimal Cargo { get; set; }
    public decimal Abono { get; set; }
    public Guid? OrdenId { get; set; }
    public Guid? PagoId { get; set; }
    public Guid? ClienteId { get; set; }
    public Guid? FacturaOrdenId { get; set; }
    public string? Concepto { get; set; }
    public string? Referencia { get; set; }
}
