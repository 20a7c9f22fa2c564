/*
 * Join row linking a PolizaContable to a MovimientoPoliza by their two ids; an entry's movements
 * are reached through PolizaContable.Movimientos.
 */
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.Models.Ordenes
{
    public class PolizaconMovimiento
    {
        public Guid PolizaContableId { get; set; }
        public Guid MovimientoPolizaId { get; set; }
        public virtual PolizaContable PolizaContable { get; set; }
        public virtual MovimientoPoliza MovimientoPoliza { get; set; }
    }
}
