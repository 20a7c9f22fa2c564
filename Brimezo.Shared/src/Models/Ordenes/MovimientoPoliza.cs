/*
 * Holds one journal entry line: a Cargo or Abono amount against a required CuentasContables
 * account. Optional ids tie it to the order, payment, customer, invoice, expense, branch, cost
 * centre or warehouse it came from. It joins a PolizaContable through PolizaconMovimiento, and
 * only Orden and CuentasContables can be navigated from here.
 */
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.Models.Ordenes
{
    public class MovimientoPoliza
    {
        public Guid MovimientoPolizaId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? Concepto { get; set; }
        public int NumeroMoviemiento { get; set; }
        public string Referencia { get; set; }
        public decimal Cargo { get; set; }
        public decimal Abono { get; set; }
        public bool ImportesManulaes { get; set; }
        public bool MovimientoYaUsado { get; set; }
        public Guid CuentasContablesId { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? PagoId { get; set; }
        public Guid? ClienteId { get; set; }
        public Guid? FacturaOrdenId { get; set; }
        public Guid? GastoFacturaId { get; set; }
        public Guid? SucursalId { get; set; }
        public Guid? CentroCostosId { get; set; }
        public Guid? AlmacenId { get; set; }
        public virtual CuentasContables CuentasContables { get; set; }
        public virtual Orden Orden { get; set; }
    }
}
