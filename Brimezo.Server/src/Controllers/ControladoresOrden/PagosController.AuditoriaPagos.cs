/*
 * Builds a payment audit for the current tenant. It covers payments with effect CP in a date range
 * and compares each payment's detail lines with the invoices listed in its stamped payment receipt
 * (REP). The payments are loaded once, and then the receipt relations, invoice metadata, invoice
 * XML and every CP application to those invoices are fetched in batches, so the per-payment loop
 * only does dictionary lookups. Each payment becomes a row with one entry per invoice found in
 * either source, plus alerts. A later pass marks duplicates by client, date, amount and invoice
 * set, and by shared receipt UUID. Report totals are computed last from the finished rows.
 */
using System.Text.Json;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Services;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {

        /// <summary>
        /// Both dates are optional query values. Missing values fall back to the defaults computed
        /// below.
        /// </summary>
        [HttpGet("auditoria")]
        [HttpGet("auditoria-facturas")]
        public async Task<ActionResult<AuditoriaPagosRespuestaDTO>> ObtenerAuditoriaPagos([FromQuery] DateTime? fechaInicio, [FromQuery] DateTime? fechaFin)
        {
            // If tenant resolution yields an error message, the request stops here: 401 when it is
            // flagged unauthorized, otherwise 400.
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error))
                return ctx.EsAutorizacion ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // The start date defaults to the first day of the current month and the end date to
            // today. The .Date call drops any time part, so a start of 14:30 becomes midnight.
            var desde = (fechaInicio ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
            var hasta = (fechaFin ?? DateTime.Today).Date;

            if (hasta < desde)
                return BadRequest("La fecha final no puede ser anterior a la fecha inicial");

            // The limit compares whole days, so a span of exactly 731 days passes and 732 is
            // rejected.
            if ((hasta - desde).TotalDays > 731)
                return BadRequest("El periodo máximo para la auditoría es de dos años");

            // The upper bound is exclusive and one day past hasta, so payments at any time on the
            // last day are included. Comparing against hasta itself would drop anything after
            // midnight on that day.
            var hastaExclusivo = hasta.AddDays(1);

            // The sort order here (newest date first, then folio descending) is the row order of
            // the response.
            var pagos = await context.Pagos
                .AsNoTracking()
                .Where(p => p.Cliente.InquilinoId == ctx.InquilinoId && p.EfectoDelPago == Brimezo.Shared.Models.Ordenes.EfectoDelPago.debe)
                .Where(p => p.FechaPago != null && p.FechaPago.Value >= desde && p.FechaPago.Value < hastaExclusivo)
                .Include(p => p.Cliente)
                .Include(p => p.FormadePago)
                .Include(p => p.CuentasBancarias)
                .Include(p => p.DetalledePagos).ThenInclude(d => d.FacturaOrden)
                .Include(p => p.DetalledePagos).ThenInclude(d => d.Orden)
                .OrderByDescending(p => p.FechaPago)
                .ThenByDescending(p => p.FolioPago)
                .ToListAsync();

            // A Guid.Empty folio counts as unstamped, the same test used for pagoTimbrado in the
            // loop.
            var pagoUuids = pagos
                .Where(p => p.FolioFiscal.HasValue && p.FolioFiscal.Value != Guid.Empty)
                .Select(p => p.FolioFiscal!.Value)
                .Distinct()
                .ToList();

            var pagoRelacionesTodas = pagoUuids.Count == 0
                ? new List<CFDIPagoRelacion>()
                : await context.CFDIPagoRelaciones
                    .AsNoTracking()
                    .Where(r => pagoUuids.Contains(r.PagoComprobanteId))
                    .ToListAsync();

            // This takes the union of invoice ids from detail lines and from receipt relations.
            // Invoices that appear only in a receipt still get metadata, XML and applications.
            var facturaIds = pagos
                .SelectMany(p => p.DetalledePagos ?? new List<DetallePago>())
                .Select(ObtenerFacturaIdAuditoria)
                .Where(x => x.HasValue && x.Value != Guid.Empty)
                .Select(x => x!.Value)
                .Concat(pagoRelacionesTodas.Select(r => r.FacturaUUID))
                .Distinct()
                .ToList();

            var metadataPorFactura = facturaIds.Count == 0
                ? new Dictionary<Guid, CFDImetadata>()
                : await context.CFDImetadata
                    .AsNoTracking()
                    .Where(m => facturaIds.Contains(m.ComprobanteId))
                    .ToDictionaryAsync(m => m.ComprobanteId);

            Dictionary<Guid, Brimezo.Shared.Models.CFDI4.Comprobante> xmlPorFactura;
            // Any exception leaves the dictionary empty. Every invoice total is then null, so
            // nothing is flagged overpaid and the balance is null, but the report is still
            // returned.
            try { xmlPorFactura = BuscarXmlFacturas(facturaIds); }
            catch { xmlPorFactura = new(); }

            // Applications are collected from all CP payments of the tenant on any date, not just
            // the audited range. TotalAplicado therefore reflects everything ever applied to the
            // invoice. The invoice is taken from FacturaOrden when the line has one, otherwise
            // from the order's FacturaId.
            var aplicacionesActuales = facturaIds.Count == 0
                ? new List<AplicacionFacturaAuditoria>()
                : await context.DetallePago
                    .AsNoTracking()
                    .Where(d => d.Pago.Cliente.InquilinoId == ctx.InquilinoId)
                    .Where(d => d.Pago.EfectoDelPago == Brimezo.Shared.Models.Ordenes.EfectoDelPago.debe)
                    .Where(d =>
                        (d.FacturaOrdenId.HasValue && facturaIds.Contains(d.FacturaOrden!.FacturaId)) ||
                        (d.FacturaOrdenId == null && d.OrdenId != null && d.Orden!.FacturaId != null && facturaIds.Contains(d.Orden.FacturaId.Value)))
                    .Select(d => new AplicacionFacturaAuditoria
                    {
                        FacturaId = d.FacturaOrdenId.HasValue ? d.FacturaOrden!.FacturaId : d.Orden!.FacturaId!.Value,
                        Importe = d.ImportePagado
                    })
                    .ToListAsync();

            // These sums include the audited payment's own lines, since it is also a CP payment of
            // the tenant. Example: an invoice total of 1000 paid by 600 and 500 gives 1100 >
            // 1000.01, so it is flagged on both payments' rows.
            var aplicadoPorFacturaAntes = aplicacionesActuales
                .GroupBy(x => x.FacturaId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Importe));

            var relacionesPorPago = pagoRelacionesTodas
                .GroupBy(x => x.PagoComprobanteId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var respuesta = new AuditoriaPagosRespuestaDTO
            {
                FechaInicio = desde,
                FechaFin = hasta
            };

            foreach (var pago in pagos)
            {
                var pagoTimbrado = pago.FolioFiscal.HasValue && pago.FolioFiscal.Value != Guid.Empty;
                var detallesPago = pago.DetalledePagos ?? new List<DetallePago>();
                var detallesConFactura = detallesPago
                    .Select(d => new { Detalle = d, FacturaId = ObtenerFacturaIdAuditoria(d) })
                    .Where(x => x.FacturaId.HasValue && x.FacturaId.Value != Guid.Empty)
                    .ToList();

                // An unstamped payment never gets relations, even if one happens to share its UUID
                // key.
                var relacionesPago = pagoTimbrado && relacionesPorPago.TryGetValue(pago.FolioFiscal!.Value, out var rels)
                    ? rels
                    : new List<CFDIPagoRelacion>();

                // Sorting by Guid keeps the invoice order within a row stable between calls.
                var facturasPago = detallesConFactura
                    .Select(x => x.FacturaId!.Value)
                    .Concat(relacionesPago.Select(x => x.FacturaUUID))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

                // TotalPagado sums every detail line, including lines that resolve to no invoice.
                var fila = new PagoFacturaAuditoriaDTO
                {
                    PagoId = pago.PagoId,
                    FolioPago = pago.FolioPago,
                    FechaPago = pago.FechaPago,
                    ClienteNombre = pago.Cliente?.Nombre ?? string.Empty,
                    ClienteRfc = pago.Cliente?.Rfc ?? string.Empty,
                    TotalPagado = detallesPago.Sum(d => d.ImportePagado),
                    FormaPago = pago.FormadePago?.Descripcion ?? pago.ModalidaddePago.ToString(),
                    CuentaBancaria = pago.CuentasBancarias?.Nombre ?? string.Empty,
                    ComplementoPagoUuid = pagoTimbrado ? pago.FolioFiscal : null
                };

                foreach (var facturaId in facturasPago)
                {
                    var detallesFactura = detallesConFactura
                        .Where(x => x.FacturaId!.Value == facturaId)
                        .ToList();

                    var relacionesFactura = relacionesPago
                        .Where(x => x.FacturaUUID == facturaId)
                        .ToList();

                    // importeCalculado adds all lines of this payment for this invoice (several if
                    // it repeats), and importeRep adds the receipt's paid amounts for it.
                    var importeCalculado = detallesFactura.Sum(x => x.Detalle.ImportePagado);
                    var importeRep = relacionesFactura.Sum(x => x.ImpPagado);
                    var antes = aplicadoPorFacturaAntes.TryGetValue(facturaId, out var ap) ? ap : 0m;
                    var total = xmlPorFactura.TryGetValue(facturaId, out var cfdi) ? (decimal?)cfdi.Total : null;

                    metadataPorFactura.TryGetValue(facturaId, out var meta);
                    var enBrimezo = detallesFactura.Count > 0;
                    var enRep = relacionesFactura.Count > 0;
                    // An unstamped payment always matches. A stamped one needs the invoice in both
                    // sources with amounts within 0.01: 500.00 against 500.01 matches, 500.00
                    // against 500.02 does not. An invoice present only in the receipt fails
                    // because enBrimezo is false.
                    var coincide = !pagoTimbrado || (enBrimezo && enRep && Math.Abs(importeCalculado - importeRep) <= 0.01m);
                    // Overpayment can only be detected when the XML total is known, with the same
                    // 0.01 tolerance.
                    var sobrepagada = total != null && antes > total.Value + 0.01m;

                    fila.Facturas.Add(new PagoFacturaAuditoriaDetalleDTO
                    {
                        FacturaUuid = facturaId,
                        SerieFolio = ObtenerSerieFolioAuditoria(meta, detallesFactura.Select(x => x.Detalle)),
                        ImporteEnBrimezo = importeCalculado,
                        ImporteEnRep = importeRep,
                        TotalFactura = total,
                        TotalAplicado = antes,
                        SaldoCalculado = total.HasValue ? total.Value - antes : null,
                        EnDetalleBrimezo = enBrimezo,
                        EnRep = enRep,
                        CoincideConRep = coincide,
                        Sobrepagada = sobrepagada,
                        CfdiDisponible = meta != null || total != null
                    });
                }

                // A payment counts as unlinked when no detail line resolves to a non-empty invoice
                // id.
                if (detallesConFactura.Count == 0)
                    AgregarAlerta(fila, "Pago sin factura relacionada en Brimezo.");

                if (detallesConFactura.GroupBy(x => x.FacturaId!.Value).Any(g => g.Count() > 1))
                    AgregarAlerta(fila, "La misma factura aparece más de una vez dentro del pago.");

                // This is an else-if because a stamped payment without relations already fails the
                // match on every entry, so the general mismatch alert would only repeat it.
                if (pagoTimbrado && relacionesPago.Count == 0)
                    AgregarAlerta(fila, "El pago está timbrado, pero no se encontraron las facturas del REP.");
                else if (pagoTimbrado && fila.Facturas.Any(f => !f.CoincideConRep))
                    AgregarAlerta(fila, "Las facturas o importes de Brimezo no coinciden con el REP.");

                if (fila.Facturas.Any(f => f.Sobrepagada))
                    AgregarAlerta(fila, "Una o más facturas tienen pagos aplicados por encima de su total.");

                respuesta.Pagos.Add(fila);
            }

            // One row per payment, so PagoId is unique here and the lookup below always finds the
            // row.
            var pagosPorId = respuesta.Pagos.ToDictionary(x => x.PagoId);
            // Payments are grouped on client, calendar day, total rounded to 2 decimals and the
            // invoice signature, and anonymous-type equality compares all four. Payments with no
            // invoices have an empty signature, so two such payments from one client, day and
            // amount still group together.
            var grupos = pagos
                .Where(p => p.FechaPago != null)
                .GroupBy(p => new
                {
                    p.ClienteId,
                    Fecha = p.FechaPago!.Value.Date,
                    Total = Math.Round((p.DetalledePagos ?? new List<DetallePago>()).Sum(d => d.ImportePagado), 2),
                    Facturas = ObtenerFirmaFacturasAuditoria(p)
                })
                .Where(g => g.Count() > 1)
                .ToList();

            foreach (var grupo in grupos)
            {
                var ids = grupo.Select(x => x.PagoId).ToList();
                foreach (var id in ids)
                {
                    // DuplicadoCon is replaced here, and the receipt-UUID pass below merges into
                    // it.
                    var fila = pagosPorId[id];
                    fila.PosibleDuplicado = true;
                    fila.DuplicadoCon = ids.Where(x => x != id).ToList();
                    AgregarAlerta(fila, "Posible pago duplicado: coincide cliente, fecha, importe y facturas.");
                }
            }

            var duplicadosUuid = respuesta.Pagos
                .Where(x => x.ComplementoPagoUuid != null)
                .GroupBy(x => x.ComplementoPagoUuid!.Value)
                .Where(g => g.Count() > 1);

            foreach (var grupo in duplicadosUuid)
            {
                var ids = grupo.Select(x => x.PagoId).ToList();
                foreach (var fila in grupo)
                {
                    fila.PosibleDuplicado = true;
                    // Concat with Distinct keeps the ids found by the first pass and adds each
                    // other id only once.
                    fila.DuplicadoCon = fila.DuplicadoCon.Concat(ids.Where(x => x != fila.PagoId)).Distinct().ToList();
                    AgregarAlerta(fila, "El mismo UUID de REP está asignado a más de un pago.");
                }
            }

            respuesta.TotalPagos = respuesta.Pagos.Count;
            respuesta.ImporteRecibido = respuesta.Pagos.Sum(x => x.TotalPagado);
            respuesta.PagosConAlerta = respuesta.Pagos.Count(x => x.Alertas.Count > 0);
            respuesta.PosiblesDuplicados = respuesta.Pagos.Count(x => x.PosibleDuplicado);
            // A payment whose invoices appear only in its receipt also counts as without invoice,
            // because none of its entries come from Brimezo detail lines.
            respuesta.PagosSinFactura = respuesta.Pagos.Count(x => !x.Facturas.Any(f => f.EnDetalleBrimezo));
            // Counting distinct UUIDs means an overpaid invoice that appears on several payments
            // is counted once.
            respuesta.FacturasSobrepagadas = respuesta.Pagos
                .SelectMany(x => x.Facturas)
                .Where(x => x.Sobrepagada)
                .Select(x => x.FacturaUuid)
                .Distinct()
                .Count();

            return respuesta;
        }

        /// <summary>
        /// FacturaOrden's invoice is used only when the line has FacturaOrdenId and the loaded
        /// FacturaOrden carries a FacturaId. Otherwise the order's invoice is returned, which may
        /// be null.
        /// </summary>
        private static Guid? ObtenerFacturaIdAuditoria(DetallePago d)
        {
            if (d.FacturaOrdenId.HasValue && d.FacturaOrden?.FacturaId is Guid facturaFacturaId)
                return facturaFacturaId;

            return d.Orden?.FacturaId;
        }

        /// <summary>
        /// Metadata is tried first, then the first loaded FacturaOrden among the lines, otherwise
        /// an empty string. Trim('-') removes the dash when one part is missing: serie "A" with no
        /// folio gives "A-" and then "A".
        /// </summary>
        private static string ObtenerSerieFolioAuditoria(CFDImetadata? meta, IEnumerable<DetallePago> detalles)
        {
            var serie = meta?.Serie?.Trim();
            var folio = meta?.Folio?.Trim();

            if (!string.IsNullOrWhiteSpace(serie) || !string.IsNullOrWhiteSpace(folio))
                return $"{serie}-{folio}".Trim('-');

            var facturaOrden = detalles.Select(d => d.FacturaOrden).FirstOrDefault(x => x != null);
            if (facturaOrden != null)
            {
                serie = facturaOrden.Serie?.Trim();
                folio = facturaOrden.Folio?.Trim();
                return $"{serie}-{folio}".Trim('-');
            }

            return string.Empty;
        }

        /// <summary>
        /// The comparison ignores case. The two duplicate passes can hit the same row repeatedly,
        /// and each alert text is kept only once per row.
        /// </summary>
        private static void AgregarAlerta(PagoFacturaAuditoriaDTO pago, string alerta)
        {
            if (!pago.Alertas.Contains(alerta, StringComparer.OrdinalIgnoreCase))
                pago.Alertas.Add(alerta);
        }

        /// <summary>
        /// Distinct, sorted invoice ids are joined with "|". The key is the same whatever the line
        /// order or number of repeats, so payments with the same invoice set compare equal.
        /// </summary>
        private static string ObtenerFirmaFacturasAuditoria(Pago pago)
        {
            var facturas = (pago.DetalledePagos ?? new())
                .Select(ObtenerFacturaIdAuditoria)
                .Where(x => x.HasValue && x.Value != Guid.Empty)
                .Select(x => x!.Value)
                .Distinct()
                .OrderBy(x => x)
                .ToArray();

            return string.Join("|", facturas);
        }
    }
}
