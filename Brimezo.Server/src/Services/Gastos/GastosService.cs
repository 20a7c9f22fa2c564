/*
 * Builds and posts journal entries (pólizas) in pesos for supplier expense invoices, one per event
 * key per invoice: "factura" for the invoice itself, "periodo:yyyyMM" for a month's share of a
 * prepaid service, and "pago:<guid>" for each payment. VistaPoliza computes the balanced lines, or
 * returns the saved entry when an event row already exists for that key. Contabilizar runs the
 * same preview inside Transaccion and hands it to CrearPoliza, which numbers the entry and its
 * movements and adds the event row. That event row makes posting repeatable without duplicates,
 * and it enforces order, because period and payment entries require the invoice event first.
 * Configurar stores the tenant's default accounts that the preview reads.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;

namespace Brimezo.Server.Services.Gastos
{
    public partial class GastosService
    {
        /// <summary>
        /// Used for every query; CrearPoliza only adds entities to it.
        /// </summary>
        private readonly ApplicationDbContext db;
        /// <summary>
        /// Supplies consecutive numbers for each entry and for each of its movements.
        /// </summary>
        private readonly IFolioService folios;

        public async Task<Guid> Configurar(Guid tenant, ConfiguracionGastos dto)
        {
            // Every account is checked before the transaction starts, so a rejected id stops the
            // call before anything is written.
            foreach (var id in new[]
            { dto.CuentaProveedoresId, dto.CuentaAnticipadosId,
              dto.CuentaPerdidaCambiariaId, dto.CuentaGananciaCambiariaId })
                await ValidarDimensiones(tenant, null, null, null, id);
            return await Transaccion(async () =>
            {
                var c = await db.ConfiguracionesGastos
                    .FirstOrDefaultAsync(x => x.InquilinoId == tenant);
                // There is one configuration row per tenant, created on the first call and
                // overwritten after that. All four accounts are replaced, so a null in the dto
                // clears that account.
                if (c is null) db.ConfiguracionesGastos.Add(c = new() { InquilinoId = tenant });
                c.CuentaProveedoresId = dto.CuentaProveedoresId;
                c.CuentaAnticipadosId = dto.CuentaAnticipadosId;
                c.CuentaPerdidaCambiariaId = dto.CuentaPerdidaCambiariaId;
                c.CuentaGananciaCambiariaId = dto.CuentaGananciaCambiariaId;
                return tenant;
            });
        }
        /// <summary>
        /// Turns an unset account into a user-facing error naming the account to configure, so no
        /// preview line is built without an account.
        /// </summary>
        private static Guid Cuenta(Guid? id, string nombre)
        {
            Exigir(id.HasValue, $"Configura la cuenta de {nombre}.");
            return id!.Value;
        }
        private static decimal TipoCambio(GastoFactura g)
        {
            // A null rate and a rate of zero or less both fail here. The rate converts the
            // invoice's foreign amounts into MXN.
            Exigir(g.TipoCambioMxn is > 0, "Confirma el tipo de cambio de la factura para contabilizar en MXN.");
            return g.TipoCambioMxn!.Value;
        }
        private async Task<GastoEventoContable?> Evento(Guid tenant, Guid id, string clave) =>
            await db.GastosEventosContables.AsNoTracking()
            .FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.Clave == clave);

        /// <summary>
        /// Canonicalizes the key so that equivalent spellings map to one stored event. A payment
        /// GUID in any form Guid.TryParse accepts is rewritten in lowercase hyphenated "D" form,
        /// and a period must be exactly yyyyMM and pass ValidarMes. Null or any other text throws.
        /// </summary>
        private static string ClaveContable(string clave)
        {
            if (clave == "factura") return clave;
            if (clave?.StartsWith("pago:") == true && Guid.TryParse(clave[5..], out var pago))
                return "pago:" + pago.ToString("D");
            if (clave?.StartsWith("periodo:") == true && DateTime.TryParseExact(clave[8..],
                "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodo))
            {
                CalculoGastos.ValidarMes(periodo.Year, periodo.Month);
                return $"periodo:{periodo:yyyyMM}";
            }
            throw new InvalidOperationException("Evento contable no válido.");
        }

        public async Task<GastoPolizaDTO> VistaPoliza(Guid tenant, Guid id, string clave)
        {
            clave = ClaveContable(clave);
            var g = await Factura(tenant, id);
            var existing = await Evento(tenant, id, clave);
            // Once posted, the saved entry is returned as stored, even if the invoice, its rates
            // or the configuration changed later. This happens before the annulment check, so
            // posted entries of an annulled invoice stay viewable.
            if (existing is not null)
            {
                var guardada = await db.PolizaContable.AsNoTracking().Include(x => x.Movimientos)
                    .ThenInclude(x => x.MovimientoPoliza)
                    .FirstAsync(x => x.InquilinoId == tenant && x.PolizaContableId == existing.PolizaContableId);
                return new GastoPolizaDTO
                {
                    Id = guardada.PolizaContableId,
                    Clave = clave,
                    Concepto = guardada.Concepto,
                    Fecha = guardada.Fecha!.Value,
                    Reversada = guardada.ReversadaPorPolizaId is not null,
                    Lineas = guardada.Movimientos.Select(x => x.MovimientoPoliza).Select(x =>
                        new GastoLineaPolizaDTO
                        {
                            CuentaId = x.CuentasContablesId,
                            Concepto = x.Concepto,
                            Cargo = x.Cargo,
                            Abono = x.Abono,
                            SucursalId = x.SucursalId,
                            CentroCostosId = x.CentroCostosId,
                            AlmacenId = x.AlmacenId
                        }).ToList()
                };
            }
            Exigir(!g.Anulada, "La factura está anulada.");
            // A missing configuration becomes an empty one, so the first account that is actually
            // needed fails through Cuenta with its own message.
            var c = await db.ConfiguracionesGastos.AsNoTracking()
                .FirstOrDefaultAsync(x => x.InquilinoId == tenant) ?? new ConfiguracionGastos();
            // The whole total is converted once and rounded. For example, 1,000.00 at 17.25 gives
            // 17,250.00, and the invoice key debits and credits this same figure.
            decimal tc = TipoCambio(g), pesos = CalculoGastos.Redondear(g.Factura.Total * tc);
            var vista = new GastoPolizaDTO { Clave = clave, Fecha = g.Factura.FechaEmision,
                Concepto = "Gasto · " + g.Factura.Folio };
            if (clave == "factura")
            {
                // A prepaid invoice debits the prepaid account in full and leaves the expense
                // accounts to the monthly entries. Otherwise the expense rows are debited now, and
                // the balance check below fails unless their converted amounts add up to pesos.
                if (g.DistribuirPorPeriodo)
                {
                    vista.Lineas.Add(new GastoLineaPolizaDTO
                    {
                        CuentaId = Cuenta(c.CuentaAnticipadosId, "servicios por devengar"),
                        Cargo = pesos,
                        Concepto = "Servicio por devengar"
                    });
                }
                else AgregarDistribucion(vista, g, tc);
                vista.Lineas.Add(new GastoLineaPolizaDTO
                {
                    CuentaId = Cuenta(c.CuentaProveedoresId, "proveedores"),
                    Abono = pesos,
                    Concepto = "Factura por pagar"
                });
            }
            else if (clave.StartsWith("periodo:") && DateTime.TryParseExact(clave[8..],
                "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodo))
            {
                CalculoGastos.ValidarMes(periodo.Year, periodo.Month);
                Exigir(g.DistribuirPorPeriodo, "Esta factura se reconoce en el mes de emisión.");
                var factura = await Evento(tenant, id, "factura");
                Exigir(factura is not null, "Contabiliza primero la factura.");
                // The entry is dated on the month's last day: 202403 becomes 2024-03-01, plus one
                // month and minus one day, which is 2024-03-31.
                vista.Fecha = periodo.AddMonths(1).AddDays(-1);
                vista.Concepto = $"Devengo {periodo:yyyy-MM} · {g.Factura.Folio}";
                AgregarDistribucion(vista, g, tc, periodo);
                // The credit equals the month's summed debits, so this entry balances by
                // construction. Contrapartida receives the configured prepaid account.
                vista.Lineas.Add(new GastoLineaPolizaDTO
                {
                    CuentaId = await Contrapartida(tenant, id, true, c.CuentaAnticipadosId),
                    Abono = vista.Lineas.Sum(x => x.Cargo),
                    Concepto = "Aplicación del servicio"
                });
            }
            else if (clave.StartsWith("pago:") && Guid.TryParse(clave[5..], out var pagoId))
            {
                var factura = await Evento(tenant, id, "factura");
                Exigir(factura is not null, "Contabiliza primero la factura.");
                var pago = await db.GastosPagos.Include(x => x.Pago)
                    .FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.PagoProveedorId == pagoId);
                Exigir(pago is not null && !pago.Anulado, "Pago no válido.");
                Exigir(pago!.TipoCambioMxn is > 0, "El pago necesita tipo de cambio confirmado.");
                // Only non-annulled payments count, taken in Secuencia order, so the position of
                // this payment decides how much was paid before it.
                var previos = await db.GastosPagos.Include(x => x.Pago)
                    .Where(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && !x.Anulado)
                    .OrderBy(x => x.Secuencia).ToListAsync();
                // The supplier debit is the difference of cumulative rounded amounts at the
                // invoice rate, so all payments together equal the rounded total paid. For
                // example, with 100 paid before, 50 now and a rate of 17.25:
                // round(150×17.25)=2587.50 minus round(100×17.25)=1725.00 gives 862.50.
                decimal antes = previos.TakeWhile(x => x.PagoProveedorId != pagoId).Sum(x => x.Pago.Importe);
                decimal cargo = CalculoGastos.Redondear((antes + pago.Pago.Importe) * tc)
                    - CalculoGastos.Redondear(antes * tc);
                decimal extranjero = pago.Pago.Importe;
                // The bank side uses the payment's own rate. At 17.50 the 50 above becomes 875.00.
                decimal abono = CalculoGastos.Redondear(extranjero * pago.TipoCambioMxn!.Value);
                vista.Fecha = pago.Pago.Fecha;
                vista.Concepto = "Pago · " + g.Factura.Folio + " · " + pago.Pago.Referencia;
                vista.Lineas.Add(new GastoLineaPolizaDTO
                {
                    CuentaId = await Contrapartida(tenant, id, false, c.CuentaProveedoresId),
                    Cargo = cargo,
                    Concepto = "Liquidación a proveedor"
                });
                vista.Lineas.Add(new GastoLineaPolizaDTO
                {
                    CuentaId = Cuenta(pago.CuentaSalidaId, "salida del pago"),
                    Abono = abono,
                    Concepto = pago.Medio ?? "Pago"
                });
                // A payment rate above the invoice rate leaves a debit gap recorded as a loss. In
                // the example that is 875.00 − 862.50 = 12.50. A lower rate yields a gain credit
                // instead.
                if (abono > cargo)
                    vista.Lineas.Add(new GastoLineaPolizaDTO
                    {
                        CuentaId = Cuenta(c.CuentaPerdidaCambiariaId, "pérdida cambiaria"),
                        Cargo = abono - cargo
                    });
                if (cargo > abono)
                    vista.Lineas.Add(new GastoLineaPolizaDTO
                    {
                        CuentaId = Cuenta(c.CuentaGananciaCambiariaId, "ganancia cambiaria"),
                        Abono = cargo - abono
                    });
            }
            else throw new InvalidOperationException("Evento contable no válido.");
            // Zero lines are dropped first. The entry then needs at least two lines, equal debits
            // and credits, and a positive total, so a month with nothing to recognize is rejected
            // here.
            vista.Lineas = vista.Lineas.Where(x => x.Cargo != 0 || x.Abono != 0).ToList();
            Exigir(vista.Lineas.Count > 1 && vista.Lineas.Sum(x => x.Cargo) == vista.Lineas.Sum(x => x.Abono)
                && vista.Lineas.Sum(x => x.Cargo) > 0, "No hay importe por contabilizar en este período o la póliza no cuadra.");
            // Every line's account and branch, cost centre and warehouse are checked, so one
            // rejected line stops both the preview and the posting.
            foreach (var l in vista.Lineas)
                await ValidarDimensiones(tenant, l.SucursalId, l.CentroCostosId, l.AlmacenId, l.CuentaId);
            return vista;
        }

        /// <summary>
        /// Adds one debit per expense row. With no month it debits the full converted amount; with
        /// a month it debits that month's Devengo share of the service period.
        /// </summary>
        private static void AgregarDistribucion(GastoPolizaDTO vista, GastoFactura g, decimal tc,
            DateTime? mes = null)
        {
            // Rows are sorted by id so that the conversion and the line order come out the same on
            // every call.
            var rows = g.Distribuciones.OrderBy(x => x.GastoDistribucionId).ToList();
            // The converted amounts are matched to the rows by index, so they must stay in the
            // order of rows.
            var pesos = CalculoGastos.ConvertirDistribucion(rows.Select(x => x.Importe), tc);
            for (int i = 0; i < rows.Count; i++)
            {
                var x = rows[i];
                decimal cargo = mes is null ? pesos[i] : CalculoGastos.Devengo(pesos[i],
                    g.PeriodoDesde, g.PeriodoHasta, mes.Value.Year, mes.Value.Month);
                vista.Lineas.Add(new GastoLineaPolizaDTO
                {
                    CuentaId = Cuenta(x.CuentaContableId, "gasto: " + x.Concepto),
                    Cargo = cargo,
                    Concepto = x.Concepto,
                    SucursalId = x.SucursalId,
                    CentroCostosId = x.CentroCostosId,
                    AlmacenId = x.AlmacenId
                });
            }
        }

        private async Task<PolizaContable> CrearPoliza(Guid tenant, string user, Guid id,
            GastoPolizaDTO vista, OrigenPoliza origen)
        {
            // Each entry consumes one entry number, and each line consumes one movement number. A
            // missing folio setting aborts the posting.
            var folio = await folios.SiguienteDesdeConceptoAsync(tenant, TipoDeConcepto.FolioPoliza);
            Exigir(folio.HasValue, "Configura el folio de pólizas en ajustes.");
            // Payments are typed Egreso and all other entries Diario. Total1 and Total2 are the
            // debit and credit sums, which VistaPoliza has already made equal.
            var poliza = new PolizaContable
            {
                PolizaContableId = Guid.NewGuid(), InquilinoId = tenant,
                NumeroPoliza = folio!.Value, Fecha = vista.Fecha, Concepto = vista.Concepto, Origen = origen,
                OrigenId = id,
                Tipodepoliza = origen == OrigenPoliza.GastoPago ? Tipodepoliza.Egreso : Tipodepoliza.Diario,
                CreadaPorUserId = user, CreadaUtc = DateTime.UtcNow,
                Total1 = vista.Lineas.Sum(x => x.Cargo), Total2 = vista.Lineas.Sum(x => x.Abono)
            };
            foreach (var l in vista.Lineas)
            {
                var mf = await folios.SiguienteDesdeConceptoAsync(tenant, TipoDeConcepto.NumerodeMovimientoPoliza);
                Exigir(mf.HasValue, "Configura el folio de movimientos en ajustes.");
                // Referencia stores the event key, and GastoFacturaId stores the invoice, which
                // links each movement back to its origin.
                var m = new MovimientoPoliza
                {
                    MovimientoPolizaId = Guid.NewGuid(), InquilinoId = tenant, NumeroMoviemiento = mf!.Value,
                    CuentasContablesId = l.CuentaId, Concepto = l.Concepto ?? vista.Concepto, Referencia = vista.Clave,
                    Cargo = l.Cargo, Abono = l.Abono, MovimientoYaUsado = true, GastoFacturaId = id,
                    SucursalId = l.SucursalId, CentroCostosId = l.CentroCostosId, AlmacenId = l.AlmacenId
                };
                poliza.Movimientos.Add(new PolizaconMovimiento
                { PolizaContableId = poliza.PolizaContableId, MovimientoPolizaId = m.MovimientoPolizaId, MovimientoPoliza = m });
            }
            db.PolizaContable.Add(poliza);
            // This event row is what Evento later finds, so later previews and postings for this
            // key return this entry instead of building a new one.
            db.GastosEventosContables.Add(new() { GastoEventoContableId = Guid.NewGuid(), InquilinoId = tenant, FacturaProveedorId = id,
                Clave = vista.Clave, PolizaContableId = poliza.PolizaContableId });
            return poliza;
        }

        public async Task<Guid> Contabilizar(Guid tenant, string user, Guid id, string clave)
        {
            clave = ClaveContable(clave);
            return await Transaccion(async () =>
            {
                // The lookup runs inside the transaction. A repeated call returns the id already
                // posted instead of creating a second entry.
                var existing = await Evento(tenant, id, clave);
                if (existing is not null) return existing.PolizaContableId;
                var vista = await VistaPoliza(tenant, id, clave);
                // The origin follows the key: invoice, payment, or monthly recognition for any
                // "periodo:" key.
                var poliza = await CrearPoliza(tenant, user, id, vista, clave == "factura"
                    ? OrigenPoliza.GastoFactura
                    : clave.StartsWith("pago:") ? OrigenPoliza.GastoPago : OrigenPoliza.DevengoFactura);
                return poliza.PolizaContableId;
            });
        }
    }
}
