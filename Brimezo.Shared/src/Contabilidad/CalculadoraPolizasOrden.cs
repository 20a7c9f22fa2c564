/*
 * Turns an accepted order snapshot into balanced target journal entries, and a payment snapshot
 * into one income entry, without touching storage. For an order, ObjetivosDeOrden first books any
 * uninvoiced remainder in memo accounts. It then walks the invoices by date: each one is accrued,
 * unlinked advances are applied to it through a first-in-first-out queue, and VAT is reclassified
 * in proportion to how much of the invoice is covered. Every entry passes through Balanceada,
 * which throws if debits and credits differ, and every amount is rounded to two decimals by
 * Redondear. LineasEquivalentes lets callers compare stored lines with freshly computed ones
 * regardless of their order.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Contabilidad;

/// <summary>
/// Motor puro de generación de pólizas para órdenes de venta y sus pagos.
/// Sin acceso a infraestructura: ni Mongo ni logger.
/// </summary>
public static class CalculadoraPolizasOrden
{
    public static List<PolizaObjetivo> ObjetivosDeOrden(OrdenSnapshot orden, CuentasMotor cuentas)
    {
        if (orden == null) throw new ArgumentNullException(nameof(orden));
        if (cuentas == null) throw new ArgumentNullException(nameof(cuentas));

        var objetivos = new List<PolizaObjetivo>();
        // A rejected or cancelled order yields an empty list, so any entries generated for it
        // earlier have no target.
        if (!orden.Aceptada || orden.Cancelada)
            return objetivos;

        // Invoices with a zero or negative total are ignored. Ordering by date and then by id
        // keeps advance consumption deterministic when two invoices share a date.
        var facturas = orden.Facturas
            .Where(x => x.Total > 0)
            .OrderBy(x => x.Fecha)
            .ThenBy(x => x.FacturaOrdenId)
            .ToList();

        var totalFacturado = Redondear(facturas.Sum(x => x.Total));

        // Excedente: pedido aceptado con porción no enlazada REALMENTE a factura.
        var excedente = Math.Max(0m, Redondear(orden.Total - totalFacturado));
        // Overbilling gives a negative difference, which is clamped to zero so no memo entry is
        // made. Example: an order total of 1160 with invoices of 1000 gives a memo of 160, debited
        // to OrdenDeudora and credited to OrdenAcreedora.
        if (excedente > 0)
        {
            objetivos.Add(Balanceada(new PolizaObjetivo
            {
                Origen = OrigenPoliza.MemorandumOrden,
                OrigenId = orden.OrdenId,
                Tipo = Tipodepoliza.Orden,
                Fecha = orden.Fecha,
                Concepto = $"Pedido orden {orden.Folio}: porción por facturar (cuentas de orden)",
                Lineas =
                [
                    LineaOrden(cuentas.OrdenDeudora, excedente, 0m, orden, null, $"Orden {orden.Folio}"),
                    LineaOrden(cuentas.OrdenAcreedora, 0m, excedente, orden, null, $"Orden {orden.Folio}")
                ]
            }));
        }

        // Positive collections tied to a specific invoice, grouped by that link; they reduce how
        // much advance can still be applied to the invoice.
        var cobrosPorFactura = orden.Cobros
            .Where(x => x.Importe > 0 && x.FacturaOrdenId.HasValue)
            .GroupBy(x => x.FacturaOrdenId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Collections without an invoice link are advances. Sorting by date, then payment id, then
        // detail id fixes which slices are consumed first.
        var anticiposSolitarios = orden.Cobros
            .Where(x => x.Importe > 0 && !x.FacturaOrdenId.HasValue)
            .OrderBy(x => x.Fecha)
            .ThenBy(x => x.PagoId)
            .ThenBy(x => x.DetallePagoId)
            .ToList();

        // This running total shrinks by the same applied amount as the queue, so it caps each
        // application at what remains unused.
        var anticiposDisponiblesTotal = Redondear(anticiposSolitarios.Sum(x => x.Importe));
        var cola = new ColaAnticipos(anticiposSolitarios.Select(x => (x.Importe, x.Fecha)));

        foreach (var factura in facturas)
        {
            // When the invoice has no folio, the first eight characters of its id's string form
            // serve as the reference.
            var folioFactura = factura.Folio ?? factura.FacturaId.ToString()[..8];
            var referencia = $"Factura {folioFactura}";

            // Accrual debits customers for the total and credits sales for the subtotal and
            // uncollected VAT for the taxes. Because Subtotal is derived as Total minus Impuestos,
            // the entry balances. QuitarCeros drops the VAT line when the taxes are zero.
            objetivos.Add(Balanceada(new PolizaObjetivo
            {
                Origen = OrigenPoliza.DevengoFactura,
                OrigenId = factura.FacturaOrdenId,
                Tipo = Tipodepoliza.Diario,
                Fecha = factura.Fecha,
                Concepto = $"Devengo {referencia} (orden {orden.Folio})",
                Lineas = QuitarCeros(new List<LineaObjetivo>
                {
                    LineaOrden(cuentas.Clientes, factura.Total, 0m, orden, factura.FacturaOrdenId, referencia),
                    LineaOrden(cuentas.Ventas, 0m, factura.Subtotal, orden, factura.FacturaOrdenId, referencia),
                    LineaOrden(cuentas.IVANoCobrado, 0m, factura.Impuestos, orden, factura.FacturaOrdenId, referencia)
                })
            }));

            var cobrosFactura = cobrosPorFactura.TryGetValue(factura.FacturaOrdenId, out var asociados)
                ? asociados
                : [];
            var cobradoAsociado = Redondear(cobrosFactura.Sum(x => x.Importe));
            // Example: a total of 1160 with 400 collected directly leaves 760. With 1000 in
            // advances, 760 is applied and 240 stays for later invoices. Overpayment clamps to
            // zero, so no advance is applied.
            var porCobrar = Math.Max(0m, Redondear(factura.Total - cobradoAsociado));
            var aplicacion = Math.Min(anticiposDisponiblesTotal, porCobrar);
            var fechaAplicacion = factura.Fecha;

            if (aplicacion > 0)
            {
                anticiposDisponiblesTotal = Redondear(anticiposDisponiblesTotal - aplicacion);
                // Consumir returns the later of the invoice date and the dates of the slices it
                // consumed; that date is used for the application entry.
                fechaAplicacion = cola.Consumir(aplicacion, factura.Fecha);

                // The application moves the applied amount out of customer advances (debit) and
                // reduces the customer receivable (credit).
                objetivos.Add(Balanceada(new PolizaObjetivo
                {
                    Origen = OrigenPoliza.AplicacionAnticipo,
                    OrigenId = factura.FacturaOrdenId,
                    Tipo = Tipodepoliza.Diario,
                    Fecha = fechaAplicacion,
                    Concepto = $"Anticipos aplicados a {referencia} (orden {orden.Folio})",
                    Lineas =
                    [
                        LineaOrden(cuentas.AnticiposClientes, aplicacion, 0m, orden, factura.FacturaOrdenId, referencia),
                        LineaOrden(cuentas.Clientes, 0m, aplicacion, orden, factura.FacturaOrdenId, referencia)
                    ]
                }));
            }

            // Coverage is direct collections plus applied advances, capped at the invoice total so
            // overpayment never moves more VAT than was accrued.
            var coberturaTotal = Math.Min(factura.Total, Redondear(cobradoAsociado + aplicacion));
            if (coberturaTotal <= 0 || factura.Impuestos <= 0)
                continue;

            // Full coverage moves the exact tax amount, avoiding rounding residue. Example of
            // partial coverage: total 1160, taxes 160, covered 580 gives 160 × 580 / 1160 = 80
            // moved to collected VAT.
            var ivaCubierto = coberturaTotal >= factura.Total
                ? factura.Impuestos
                : Redondear(factura.Impuestos * coberturaTotal / factura.Total);

            if (ivaCubierto <= 0)
                continue;

            // The reclassification is dated at the latest of the invoice date, the linked
            // collection dates and the application date, so VAT counts as collected only once the
            // last contributing event has happened.
            var fechasIva = new List<DateTime> { factura.Fecha };
            if (cobrosFactura.Count > 0)
                fechasIva.AddRange(cobrosFactura.Select(x => x.Fecha));
            if (aplicacion > 0)
                fechasIva.Add(fechaAplicacion);

            objetivos.Add(Balanceada(new PolizaObjetivo
            {
                Origen = OrigenPoliza.ReclasificacionIVA,
                OrigenId = factura.FacturaOrdenId,
                Tipo = Tipodepoliza.Diario,
                Fecha = fechasIva.Max(),
                Concepto = $"IVA cobrado de {referencia} (orden {orden.Folio})",
                Lineas =
                [
                    LineaOrden(cuentas.IVANoCobrado, ivaCubierto, 0m, orden, factura.FacturaOrdenId, referencia),
                    LineaOrden(cuentas.IVACobrado, 0m, ivaCubierto, orden, factura.FacturaOrdenId, referencia)
                ]
            }));
        }

        return objetivos;
    }

    /// <summary>
    /// Builds a single income entry for a payment. The collection account is debited with the sum,
    /// and each detail credits customers when it is linked to an invoice, or customer advances
    /// otherwise. Contract details and non-positive amounts are excluded; if none remain, the list
    /// is empty.
    /// </summary>
    public static List<PolizaObjetivo> ObjetivosDePago(PagoSnapshot pago, CuentasMotor cuentas)
    {
        if (pago == null) throw new ArgumentNullException(nameof(pago));
        if (cuentas == null) throw new ArgumentNullException(nameof(cuentas));

        var objetivos = new List<PolizaObjetivo>();
        var detalles = pago.Detalles.Where(x => !x.EsContrato && x.Importe > 0).OrderBy(x => x.DetallePagoId).ToList();
        if (detalles.Count == 0)
            return objetivos;

        // Each detail is rounded before summing, so the debit equals the sum of the credit lines,
        // which are rounded the same way, and Balanceada does not throw.
        var total = Redondear(detalles.Sum(x => Redondear(x.Importe)));
        var lineas = new List<LineaObjetivo>
        {
            new()
            {
                CuentaId = pago.CuentaCobroId,
                Cargo = total,
                Abono = 0m,
                PagoId = pago.PagoId,
                ClienteId = pago.ClienteId,
                Concepto = $"Cobro pago {pago.Folio}",
                Referencia = $"Pago {pago.Folio}"
            }
        };

        // Details are sorted by id, so the generated line order is stable between runs.
        foreach (var detalle in detalles)
        {
            var importe = Redondear(detalle.Importe);
            var cuenta = detalle.FacturaOrdenId.HasValue ? cuentas.Clientes : cuentas.AnticiposClientes;
            lineas.Add(new LineaObjetivo
            {
                CuentaId = cuenta,
                Cargo = 0m,
                Abono = importe,
                OrdenId = detalle.OrdenId,
                PagoId = pago.PagoId,
                ClienteId = pago.ClienteId,
                FacturaOrdenId = detalle.FacturaOrdenId,
                Concepto = $"Cobro pago {pago.Folio}",
                Referencia = $"Pago {pago.Folio}"
            });
        }

        objetivos.Add(Balanceada(new PolizaObjetivo
        {
            Origen = OrigenPoliza.PagoCliente,
            OrigenId = pago.PagoId,
            Tipo = Tipodepoliza.Ingreso,
            Fecha = pago.Fecha,
            Concepto = $"Cobro pago {pago.Folio}",
            Lineas = lineas
        }));

        return objetivos;
    }

    /// <summary>
    /// Orden-insensitivo: una póliza sin tocar no debe reescribirse solo porque mongo devuelva
    /// las líneas en otro orden.
    /// </summary>
    public static bool LineasEquivalentes(IReadOnlyCollection<LineaObjetivo> unas, IReadOnlyCollection<LineaObjetivo> otras)
    {
        // A null on either side counts as not equivalent.
        if (unas == null || otras == null)
            return false;

        if (unas.Count != otras.Count)
            return false;

        // Both sides are sorted by every compared field, then paired with Zip, so equal
        // collections match line for line whatever order storage returns. Concepto and Referencia
        // are not compared, so a change in text alone does not count as a difference.
        var ordenadas1 = Normalizar(unas);
        var ordenadas2 = Normalizar(otras);

        return ordenadas1.Zip(ordenadas2, (a, b) =>
                a.CuentaId == b.CuentaId
                && Redondear(a.Cargo) == Redondear(b.Cargo)
                && Redondear(a.Abono) == Redondear(b.Abono)
                && a.OrdenId == b.OrdenId
                && a.PagoId == b.PagoId
                && a.ClienteId == b.ClienteId
                && a.FacturaOrdenId == b.FacturaOrdenId)
            .All(iguales => iguales);

        static IOrderedEnumerable<LineaObjetivo> Normalizar(IEnumerable<LineaObjetivo> lineas) =>
            lineas
                .OrderBy(x => x.CuentaId)
                .ThenBy(x => x.Cargo)
                .ThenBy(x => x.Abono)
                .ThenBy(x => x.OrdenId)
                .ThenBy(x => x.PagoId)
                .ThenBy(x => x.ClienteId)
                .ThenBy(x => x.FacturaOrdenId);
    }

    /// <summary>
    /// Two decimals, with halves rounded away from zero: 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    public static decimal Redondear(decimal valor) =>
        Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Order entry lines carry the order and customer ids but no payment id; amounts are rounded
    /// here, so totals add up exactly.
    /// </summary>
    private static LineaObjetivo LineaOrden(Guid cuenta, decimal cargo, decimal abono, OrdenSnapshot orden, Guid? facturaOrdenId, string referencia) =>
        new()
        {
            CuentaId = cuenta,
            Cargo = Redondear(cargo),
            Abono = Redondear(abono),
            OrdenId = orden.OrdenId,
            ClienteId = orden.ClienteId,
            FacturaOrdenId = facturaOrdenId,
            Referencia = referencia
        };

    private static List<LineaObjetivo> QuitarCeros(List<LineaObjetivo> lineas) =>
        lineas.Where(x => x.Cargo != 0m || x.Abono != 0m).ToList();

    /// <summary>
    /// Compares the rounded totals. A mismatch throws with the origin and id, which aborts the
    /// whole generation call instead of returning a partial list.
    /// </summary>
    private static PolizaObjetivo Balanceada(PolizaObjetivo poliza)
    {
        if (poliza.TotalCargos != poliza.TotalAbonos)
            throw new InvalidOperationException(
                $"Póliza objetivo desbalanceada ({poliza.Origen} {poliza.OrigenId}): cargos {poliza.TotalCargos} vs abonos {poliza.TotalAbonos}");

        return poliza;
    }

    /// <summary>
    /// Cola FIFO de anticipos no aplicados: cada detalle de cobro sin factura aporta su propia
    /// tajada con su fecha. Aplicar N pesos a una factura consume N pesos de la cola en orden de
    /// llegada, posiblemente partiendo una tajada. La póliza de aplicación se fecha con la fecha
    /// MÁS RECIENTE entre la factura y las tajadas consumidas: aplicar anticipos de diciembre a una
    /// factura de enero no debe ensuciar el cierre de diciembre.
    /// </summary>
    private sealed class ColaAnticipos
    {
        private readonly List<(decimal Monto, DateTime Fecha)> items;

        public ColaAnticipos(IEnumerable<(decimal Monto, DateTime Fecha)> anticipos)
        {
            items = anticipos.ToList();
        }

        /// <summary>
        /// Example: slices of 300 and 500, both dated after the invoice. Consuming 400 removes the
        /// first slice, leaves 100 of the second at the head, and returns the second slice's date.
        /// </summary>
        public DateTime Consumir(decimal aplicado, DateTime fechaFactura)
        {
            var maxFecha = fechaFactura;
            var pendiente = aplicado;

            // The loop stops once the amount is satisfied or the queue is empty; any amount left
            // over when the queue empties is dropped.
            while (pendiente > 0 && items.Count > 0)
            {
                var (monto, fecha) = items[0];
                if (fecha > maxFecha)
                    maxFecha = fecha;

                if (monto > pendiente)
                {
                    // A partly used slice stays at the head with its original date, so the next
                    // invoice consumes it first.
                    items[0] = (Redondear(monto - pendiente), fecha);
                    pendiente = 0m;
                }
                else
                {
                    items.RemoveAt(0);
                    pendiente = Redondear(pendiente - monto);
                }
            }

            return maxFecha;
        }
    }
}
