/*
 * Reconciles the accounting entries of one customer payment, and of the orders it touches, with
 * their current saved state. SincronizarPagoAsync checks that the integration is active and that
 * the account mapping is complete, then builds a snapshot of the payment and asks
 * CalculadoraPolizasOrden for target entries. ConvergerAsync compares those targets with the
 * entries in force: it reverses each one that no longer matches and posts each target that is
 * still unmatched, drawing folios from IFolioService. Changes are saved before every affected
 * order is synchronized. CargarOrdenSnapshotAsync assembles an order's figures from the cart, the
 * invoice XML stored in MongoDB and its collection lines.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Controllers.ControladoresOrden;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.Contabilidad;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.Contabilidad
{
    /// <summary>
    /// Sincroniza las pólizas del subsistema Órdenes con el estado actual de cada
    /// Orden y Pago.
    ///
    /// Merge por convergencia: las pólizas vigentes son el registro de lo ya
    /// contabilizado. Reconciliar compara lo vigente contra lo que el Snapshot
    /// dicta ahora y aplica sólo el delta:
    /// póliza igual → no se toca; cambió → reverso + nueva; sobra → reverso.
    /// La idempotencia es por igualdad de líneas contables, así que guardar N veces
    /// sin cambios no escribe nada.
    ///
    /// Para un pago se reconcilian la cobranza y todas las órdenes que toca: las de
    /// sus detalles y las de sus pólizas vigentes.
    ///
    /// Si falta alguna cuenta contable por asignar no genera pólizas (ni siquiera
    /// reversos) y lanza el aviso de cuentas faltantes.
    /// </summary>
    public partial class PolizaOrdenService : IPolizaOrdenService
    {
        private static readonly OrigenPoliza[] OrigenesOrden;

        /// <summary>
        /// Shared by every method, and it also tracks the entries loaded in SincronizarPagoAsync.
        /// Marking an entry as reversed is therefore persisted by the same SaveChangesAsync call
        /// that writes the new entries.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly IFolioService folios;
        /// <summary>
        /// Used only to look up invoice XML in CargarOrdenSnapshotAsync.
        /// </summary>
        private readonly MongoDbContext mongo = new();

        public PolizaOrdenService(ApplicationDbContext context, IFolioService folios)
        {
            this.context = context;
            this.folios = folios;
        }

        /// <summary>
        /// True only when some configuration row for the tenant has the flag set. A tenant with no
        /// configuration row counts as inactive.
        /// </summary>
        public Task<bool> ActivaAsync(Guid inquilinoId) =>
            context.ConfiguracionContabilidad.AsNoTracking()
                .AnyAsync(x => x.InquilinoId == inquilinoId && x.ContabilidadOrdenesActiva);

        /// <summary>
        /// Devuelve el aviso de cuentas faltantes si la integración está activa y el
        /// mapeo está incompleto; null si no hay nada que avisar.
        /// </summary>
        public async Task<string?> ErrorDeConfiguracionAsync(Guid inquilinoId)
        {
            // When the integration is inactive, no warning is returned, even if the mapping is
            // incomplete.
            if (!await ActivaAsync(inquilinoId))
            {
                return null;
            }

            // Only the message is needed here, so the account set and the overrides are thrown
            // away.
            var (_, _, error) = await CargarCuentasAsync(inquilinoId);

            return error;
        }

        /// <summary>
        /// Reconcilia la póliza de cobranza del pago, guarda los cambios y después
        /// sincroniza cada orden que el pago toca.
        /// </summary>
        public async Task SincronizarPagoAsync(Guid inquilinoId, Guid pagoId, string? userId)
        {
            // Returns before any query when the integration is off, so nothing is reversed or
            // posted.
            if (!await ActivaAsync(inquilinoId))
            {
                return;
            }

            // The check runs before anything is written, so a missing account stops the whole sync
            // and no reversals are posted.
            var (motor, overrides, error) = await CargarCuentasAsync(inquilinoId);

            if (error != null)
            {
                throw new InvalidOperationException(error);
            }

            // Filtering on the client's tenant means a payment from another tenant is treated the
            // same as a missing payment.
            var pago = await context.Pagos.AsNoTracking()
                .Include(x => x.DetalledePagos)
                .FirstOrDefaultAsync(x => x.PagoId == pagoId && x.Cliente.InquilinoId == inquilinoId);

            var objetivos = new List<PolizaObjetivo>();
            var ordenes = new HashSet<Guid>();

            // A missing payment, or one whose effect is not Cobro, leaves the target list empty.
            // Every entry in force for it is then reversed.
            if (pago != null && pago.EfectoDelPago == EfectoDelPago.debe)
            {
                var snapshot = await CargarPagoSnapshotAsync(pago, inquilinoId, motor, overrides);

                objetivos = CalculadoraPolizasOrden.ObjetivosDePago(snapshot, motor);

                // Contract lines and lines without an order are left out, so only real orders are
                // synchronized again.
                foreach (var detalle in snapshot.Detalles.Where(x => !x.EsContrato && x.OrdenId.HasValue))
                {
                    ordenes.Add(detalle.OrdenId!.Value);
                }
            }

            // Loaded with tracking so that ReversarAsync can set ReversadaPorPolizaId on them.
            // Reversal entries carry Origen Reverso and never have ReversadaPorPolizaId set, so
            // this filter never picks them up.
            var vigentes = await context.PolizaContable
                .Include(x => x.Movimientos).ThenInclude(pm => pm.MovimientoPoliza)
                .Where(x => x.InquilinoId == inquilinoId && x.ReversadaPorPolizaId == null
                    && x.Origen == OrigenPoliza.PagoCliente
                    && x.OrigenId == pagoId)
                .ToListAsync();

            // Las órdenes que la cobranza vigente tocaba también se reconcilian,
            // aunque el pago ya no las incluya.
            foreach (var ordenId in vigentes
                .SelectMany(x => x.Movimientos)
                .Select(pm => pm.MovimientoPoliza?.OrdenId)
                .Where(x => x.HasValue))
            {
                ordenes.Add(ordenId!.Value);
            }

            // The payment's entries are saved first, and only when ConvergerAsync reports a
            // change. Saving N times with no change therefore writes nothing.
            if (await ConvergerAsync(inquilinoId, userId, objetivos, vigentes))
            {
                await context.SaveChangesAsync();
            }

            // The HashSet means an order referenced both by a detail line and by an existing entry
            // is synchronized only once.
            foreach (var ordenId in ordenes)
            {
                await SincronizarOrdenAsync(inquilinoId, ordenId, userId);
            }
        }

        /// <summary>
        /// Hace convergir las pólizas vigentes contra los objetivos: igual → no se
        /// toca; cambió → reverso + nueva; sobra → reverso; falta → se crea. No guarda
        /// los cambios. Devuelve true si hubo algún cambio.
        /// </summary>
        private async Task<bool> ConvergerAsync(
            Guid inquilinoId,
            string? userId,
            List<PolizaObjetivo> objetivos,
            List<PolizaContable> vigentes)
        {
            // Keyed by (Origen, OrigenId). Two targets with the same key make ToDictionary throw,
            // so each source may have at most one target.
            var pendientes = objetivos.ToDictionary(x => (x.Origen, x.OrigenId));
            var huboVigente = false;

            // All reversals are posted before any new entry, so their folios come before the
            // folios of the replacements.
            foreach (var vigente in vigentes)
            {
                // Las líneas de la póliza contabilizadas son las líneas de sus
                // movimientos.
                var lineasVigente = vigente.Movimientos.Select(pm => pm.MovimientoPoliza)
                    .Where(m => m != null)
                    .Select(m => new LineaObjetivo
                    {
                        CuentaId = m!.CuentasContablesId,
                        Cargo = m.Cargo,
                        Abono = m.Abono,
                        OrdenId = m.OrdenId,
                        PagoId = m.PagoId,
                        ClienteId = m.ClienteId,
                        FacturaOrdenId = m.FacturaOrdenId,
                        Referencia = m.Referencia
                    })
                    .ToList();

                // An entry in force is kept only when it has an OrigenId, a pending target with
                // the same key, and equivalent lines. For example, a Cobranza entry for payment P
                // with one charge of 100 against a target charging 120 fails this test. It is
                // reversed, the key stays pending, and a new entry is posted further down.
                if (vigente.OrigenId.HasValue &&
                    pendientes.TryGetValue((vigente.Origen, vigente.OrigenId.Value), out var objetivo) &&
                    CalculadoraPolizasOrden.LineasEquivalentes(objetivo.Lineas, lineasVigente))
                {
                    // The key is removed once it is matched. A second entry in force with the same
                    // key finds nothing pending and is reversed.
                    pendientes.Remove((vigente.Origen, vigente.OrigenId.Value));
                    continue;
                }

                // Covers entries whose lines changed, whose source no longer produces a target,
                // and entries without an OrigenId.
                await ReversarAsync(inquilinoId, userId, vigente, lineasVigente);
                huboVigente = true;
            }

            // Targets are posted sorted by date and then by source id, so folio numbers follow
            // chronological order.
            foreach (var objetivo in pendientes.Values.OrderBy(x => x.Fecha).ThenBy(x => x.OrigenId))
            {
                await PostearAsync(inquilinoId, userId, objetivo);
                huboVigente = true;
            }

            return huboVigente;
        }

        /// <summary>
        /// Cancela una póliza vigente con una nueva póliza espejo (lados invertidos)
        /// ligada a la anterior; ambas quedan en el registro (nunca se borran).
        /// </summary>
        private async Task ReversarAsync(
            Guid inquilinoId,
            string? userId,
            PolizaContable vigente,
            List<LineaObjetivo> lineasVigente)
        {
            // The reversal takes the original's policy type but today's date. Each line swaps its
            // sides: a line with Cargo 100 and Abono 0 becomes Cargo 0 and Abono 100, which
            // cancels the original exactly.
            var reverso = await PostearAsync(inquilinoId, userId, new PolizaObjetivo
            {
                Origen = OrigenPoliza.Reverso,
                OrigenId = vigente.OrigenId ?? Guid.Empty,
                Tipo = vigente.Tipodepoliza,
                Fecha = DateTime.Today,
                Concepto = "Reverso: " + vigente.Concepto,
                Lineas = lineasVigente.Select(x => new LineaObjetivo
                {
                    CuentaId = x.CuentaId,
                    Cargo = x.Abono,
                    Abono = x.Cargo,
                    OrdenId = x.OrdenId,
                    PagoId = x.PagoId,
                    ClienteId = x.ClienteId,
                    FacturaOrdenId = x.FacturaOrdenId,
                    Referencia = x.Referencia
                }).ToList()
            });

            // Both links are set in memory, so they are persisted only when the caller calls
            // SaveChangesAsync.
            reverso.ReversaDePolizaId = vigente.PolizaContableId;
            vigente.ReversadaPorPolizaId = reverso.PolizaContableId;
        }

        /// <summary>
        /// Crea una póliza nueva a partir del objetivo: folio de póliza desde
        /// Conceptos y un folio de movimiento por cada línea.
        /// </summary>
        private async Task<PolizaContable> PostearAsync(Guid inquilinoId, string? userId, PolizaObjetivo objetivo)
        {
            // One policy folio is taken for each entry, and then one movement folio for each line
            // in the loop below. An entry with three lines therefore uses one policy folio and
            // three movement folios.
            var folioPoliza = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.FolioPoliza);

            // Throws before anything is added to the context. A later failure inside the loop
            // leaves the lines already added pending in the context.
            if (folioPoliza == null)
            {
                throw new InvalidOperationException("No está configurado el folio de pólizas (Conceptos)");
            }

            // The totals come straight from the target and Diferencia is fixed at zero, so the
            // target's lines are expected to balance.
            var poliza = new PolizaContable
            {
                PolizaContableId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                Fecha = objetivo.Fecha,
                Tipodepoliza = objetivo.Tipo,
                NumeroPoliza = folioPoliza.Value,
                Concepto = objetivo.Concepto,
                Origen = objetivo.Origen,
                OrigenId = objetivo.OrigenId,
                CreadaUtc = DateTime.UtcNow,
                CreadaPorUserId = userId,
                Total1 = objetivo.TotalCargos,
                Total2 = objetivo.TotalAbonos,
                Diferencia = decimal.Zero,
                Movimientos = new List<PolizaconMovimiento>()
            };

            foreach (var linea in objetivo.Lineas)
            {
                var folioMovimiento = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.NumerodeMovimientoPoliza);

                if (folioMovimiento == null)
                {
                    throw new InvalidOperationException("No está configurado el número de movimiento de póliza (Conceptos)");
                }

                // A line with no concept of its own takes the entry's concept.
                var movimiento = new MovimientoPoliza
                {
                    MovimientoPolizaId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Concepto = linea.Concepto ?? objetivo.Concepto,
                    NumeroMoviemiento = folioMovimiento.Value,
                    Referencia = linea.Referencia,
                    Cargo = linea.Cargo,
                    Abono = linea.Abono,
                    ImportesManulaes = false,
                    MovimientoYaUsado = true,
                    CuentasContablesId = linea.CuentaId,
                    OrdenId = linea.OrdenId,
                    PagoId = linea.PagoId,
                    ClienteId = linea.ClienteId,
                    FacturaOrdenId = linea.FacturaOrdenId
                };

                // The movement is added to its own set and linked to the entry only by its id,
                // through the join row below.
                context.MovimientoPoliza.Add(movimiento);

                poliza.Movimientos.Add(new PolizaconMovimiento
                {
                    MovimientoPolizaId = movimiento.MovimientoPolizaId
                });
            }

            context.PolizaContable.Add(poliza);

            return poliza;
        }

        private async Task<(CuentasMotor motor, Dictionary<string, Guid> overrides, string? error)>
            CargarCuentasAsync(Guid inquilinoId)
        {
            var asignaciones = await context.CuentaContableAsignaciones.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .ToListAsync();

            // If a key is assigned more than once, the first row returned by the query wins.
            var mapa = asignaciones.GroupBy(x => x.Llave).ToDictionary(g => g.Key, g => g.First().CuentasContablesId);
            // An unassigned key resolves to Guid.Empty, which is the value used to spot missing
            // accounts.
            Guid C(string r) => mapa.TryGetValue(r, out var id) ? id : Guid.Empty;

            // Keys are reported in the order LlavesContables.Requeridas lists them. For example,
            // "Faltan cuentas contables por asignar: Ventas, IVACobrado".
            var faltantes = LlavesContables.Requeridas.Where(r => C(r) == Guid.Empty).ToList();

            if (faltantes.Count > 0)
            {
                // Both the account set and the overrides are null here, so callers must check the
                // error before using either one.
                return (null!, null!, "Faltan cuentas contables por asignar: " + string.Join(", ", faltantes));
            }

            var motor = new CuentasMotor
            {
                Clientes = C("Clientes"),
                Ventas = C("Ventas"),
                IVANoCobrado = C("IVANoCobrado"),
                IVACobrado = C("IVACobrado"),
                AnticiposClientes = C("AnticiposClientes"),
                OrdenDeudora = C("OrdenPedidosDeudora"),
                OrdenAcreedora = C("OrdenPedidosAcreedora"),
                CajaOtrosMedios = C("CajaOtrosMedios")
            };

            // Las cuentas por modalidad de pago se asignan con llaves "Modalidad:<modalidad>".
            var overrides = mapa
                .Where(x => x.Key.StartsWith("Modalidad:", StringComparison.Ordinal))
                .ToDictionary(x => x.Key, x => x.Value);

            // The Modalidad: prefix match is ordinal, so it is case-sensitive.
            return (motor, overrides, null);
        }

        private async Task<OrdenSnapshot?> CargarOrdenSnapshotAsync(Guid inquilinoId, Guid ordenId)
        {
            // Read without tracking, so loading the snapshot never changes the order.
            var orden = await context.Ordenes.AsNoTracking()
                .Include(x => x.Carrito)
                .ThenInclude(x => x.Articulos)
                .ThenInclude(x => x.ListaImpuestos)
                .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == inquilinoId);

            // Returns null when the order does not exist or belongs to another tenant.
            if (orden == null)
            {
                return null;
            }

            // El subtotal y los impuestos de la orden se toman del carrito persistido:
            // los impuestos son la diferencia entre su total y su subtotal.
            var subtotal = CalculadoraPolizasOrden.Redondear(orden.Carrito?.Subtotal ?? decimal.Zero);
            // For example, a cart subtotal of 100 and a total of 116 give taxes of 16. A missing
            // cart gives zero for both.
            var impuestos = CalculadoraPolizasOrden.Redondear((orden.Carrito?.Total ?? decimal.Zero) - subtotal);

            var snapshot = new OrdenSnapshot
            {
                OrdenId = orden.OrdenId,
                ClienteId = orden.ClienteId,
                Aceptada = orden.Aceptada,
                Cancelada = orden.Cancelada,
                Folio = orden.FolioOrden,
                Fecha = orden.FechaOrden ?? orden.FechaCotizacion ?? DateTime.Today,
                Subtotal = subtotal,
                Impuestos = impuestos
            };

            // Only invoice links whose Comentarios is null are considered.
            var facturas = await context.FacturaOrden.AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.Comentarios == null)
                .ToListAsync();

            // Returns the parsed XML keyed by FacturaId. It is looked up once for all the order's
            // invoices.
            var comprobantes = PagosController.BuscarXmlFacturas(
                mongo, facturas.Select(x => x.FacturaId));

            foreach (var factura in facturas)
            {
                // An invoice with no stored XML is left out of the snapshot entirely.
                if (!comprobantes.TryGetValue(factura.FacturaId, out var comprobante) || comprobante == null)
                {
                    continue;
                }

                // Se usan las cifras del XML importado: impuestos = trasladados −
                // retenidos. Una factura sin XML o con total cero no se incluye.
                var total = CalculadoraPolizasOrden.Redondear(comprobante.Total);

                // A zero or negative total also leaves the invoice out.
                if (total <= decimal.Zero)
                {
                    continue;
                }

                var trasladados = comprobante.Impuestos != null && comprobante.Impuestos.TotalImpuestosTrasladadosSpecified
                    ? comprobante.Impuestos.TotalImpuestosTrasladados
                    : decimal.Zero;

                var retenidos = comprobante.Impuestos != null && comprobante.Impuestos.TotalImpuestosRetenidosSpecified
                    ? comprobante.Impuestos.TotalImpuestosRetenidos
                    : decimal.Zero;

                // For example, taxes transferred of 16 and withheld of 10.67 give invoice taxes of
                // 5.33. When the XML has no folio, the order's invoice folio is used; when it has
                // no date, the order date is used; otherwise only the date part of the XML date is
                // kept.
                snapshot.Facturas.Add(new()
                {
                    FacturaOrdenId = factura.FacturaOrdenId,
                    FacturaId = factura.FacturaId,
                    Folio = string.IsNullOrWhiteSpace(comprobante.Folio) ? orden.FacturaFolio : comprobante.Folio,
                    Fecha = comprobante.Fecha == default ? snapshot.Fecha : comprobante.Fecha.Date,
                    Total = total,
                    Impuestos = CalculadoraPolizasOrden.Redondear(trasladados - retenidos)
                });
            }

            // Holds the invoices that actually made it into the snapshot. A collection line
            // pointing at any other invoice is then treated as not tied to an invoice.
            var relacionesConocidas = snapshot.Facturas
                .Select(x => x.FacturaOrdenId)
                .ToHashSet();

            var pagos = await context.DetallePago.AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.Pago.EfectoDelPago == EfectoDelPago.debe)
                .Select(x => new
                {
                    x.DetallePagoId,
                    x.PagoId,
                    x.ImportePagado,
                    x.FacturaOrdenId,
                    x.Pago.FechaPago
                })
                .ToListAsync();

            // Only lines from Cobro payments with a positive amount become collections. A payment
            // without a date takes the order date.
            snapshot.Cobros = pagos
                .Where(x => x.ImportePagado > decimal.Zero)
                .Select(x => new CobroSnapshot
                {
                    PagoId = x.PagoId,
                    DetallePagoId = x.DetallePagoId,
                    Importe = x.ImportePagado,
                    Fecha = x.FechaPago ?? snapshot.Fecha,
                    FacturaOrdenId = x.FacturaOrdenId != null &&
                        relacionesConocidas.Contains(x.FacturaOrdenId.Value)
                            ? x.FacturaOrdenId
                            : null
                })
                .ToList();

            return snapshot;
        }

        private async Task<PagoSnapshot> CargarPagoSnapshotAsync(
            Pago pago,
            Guid inquilinoId,
            CuentasMotor motor,
            Dictionary<string, Guid> overrides)
        {
            // The collection account is chosen in this order: the override for the payment's
            // modality, then the account linked to its bank account, then Caja y otros medios.
            var cuentaCobro = Guid.Empty;

            if (overrides.TryGetValue(LlavesContables.Modalidad(pago.ModalidaddePago), out var cuentaModalidad))
            {
                cuentaCobro = cuentaModalidad;
            }
            else if (pago.CuentasBancariasId != null)
            {
                // An unknown bank account yields Guid.Empty here, which the check below sends to
                // Caja y otros medios.
                cuentaCobro = await context.CuentasBancarias.AsNoTracking()
                    .Where(x => x.CuentasBancariasId == pago.CuentasBancariasId && x.InquilinoId == inquilinoId)
                    .Select(x => x.CuentasContablesId)
                    .FirstOrDefaultAsync();
            }

            // Sin cuenta, o con una cuenta que no existe en el catálogo (que
            // rompería la póliza con un error de FK), cae a Caja y otros medios.
            if (cuentaCobro == Guid.Empty || !await context.CuentasContables.AsNoTracking()
                .AnyAsync(x => x.CuentasContablesId == cuentaCobro && x.InquilinoId == inquilinoId))
            {
                cuentaCobro = motor.CajaOtrosMedios;
            }

            // A null detail list becomes an empty one. A detail is marked as a contract when
            // OrdenParaContratoId is set, and SincronizarPagoAsync skips those lines.
            return new PagoSnapshot
            {
                PagoId = pago.PagoId,
                ClienteId = pago.ClienteId,
                Fecha = pago.FechaPago ?? DateTime.Today,
                Folio = pago.FolioPago,
                CuentaCobroId = cuentaCobro,
                Detalles = (pago.DetalledePagos ?? new List<DetallePago>())
                    .Select(x => new PagoDetalleSnapshot
                    {
                        DetallePagoId = x.DetallePagoId,
                        Importe = x.ImportePagado,
                        OrdenId = x.OrdenId,
                        FacturaOrdenId = x.FacturaOrdenId,
                        EsContrato = x.OrdenParaContratoId != null
                    })
                    .ToList()
            };
        }
    }
}
