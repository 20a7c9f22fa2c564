/*
 * Resolves an expense invoice's offset account, falling back to a named default when no invoice
 * event exists, otherwise reading the journal entry lines linked to that event.
 */
using Microsoft.EntityFrameworkCore; using Brimezo.Server.Contexts; using Brimezo.Shared.Models.Gastos; using Brimezo.Shared.Models.Ordenes; using System.Globalization; using System.Linq.Expressions;
namespace Brimezo.Server.Services.Gastos;
public partial class GastosService
{
    /// <summary>
    /// With deudora true, only debit lines (Cargo &gt; 0) count and the default is "servicios por
    /// devengar". Otherwise credit lines (Abono &gt; 0) and "proveedores" are used. Exigir checks
    /// that exactly one distinct account remains, so p[0] is read only then.
    /// </summary>
    async Task<Guid> Contrapartida(Guid tenant, Guid id, bool deudora, Guid?fallback)
    { var e = await Evento(tenant, id, "factura"); if (e == null) return Cuenta(fallback, deudora ? "servicios por devengar" : "proveedores"); var p = await db.MovimientoPoliza.Where(x => x.InquilinoId == tenant && x.GastoFacturaId == id && db.PolizaconMovimiento.Any(m => m.PolizaContableId == e.PolizaContableId && m.MovimientoPolizaId == x.MovimientoPolizaId) && (deudora ? x.Cargo > 0 : x.Abono > 0)).Select(x => x.CuentasContablesId).Distinct().ToListAsync(); Exigir(p.Count == 1, "La póliza de origen requiere revisión de cuentas."); return p[0]; }
}
