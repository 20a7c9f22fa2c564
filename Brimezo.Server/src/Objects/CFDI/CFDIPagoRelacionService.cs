/*
 * Keeps rows linking payment receipts to the invoices they settle, one row per invoice and
 * installment number within a payment. UpsertFromPagoComprobante reads a stamped payment document.
 * It takes the document's UUID from the first complement's digital stamp and its payment entries
 * from the first complement that has them. It then inserts or updates a row for every related
 * document. The read methods query those rows by invoice or by payment, and GetSaldoInsoluto reads
 * the balance left by the latest payment.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;

namespace Brimezo.Server.Objects.CFDI
{
    /// <summary>
    /// Implementación de <see cref="ICFDIPagoRelacionService"/> sobre EF Core.
    /// </summary>
    public class CFDIPagoRelacionService : ICFDIPagoRelacionService
    {
        private readonly ApplicationDbContext _context;

        public CFDIPagoRelacionService(ApplicationDbContext context)
        {
            _context = context;
        }

        public IReadOnlyList<CFDIPagoRelacion> GetPagosForFactura(Guid facturaUuid)
        {
            // Returns every payment linked to the invoice, oldest payment date first; an invoice
            // with no payments yields an empty list.
            return _context.CFDIPagoRelaciones
                .Where(x => x.FacturaUUID == facturaUuid)
                .OrderBy(x => x.FechaPago)
                .ToList();
        }

        public IReadOnlyList<CFDIPagoRelacion> GetFacturasForPago(Guid pagoUuid)
        {
            // Looks up rows by the payment receipt's own UUID, stored in PagoComprobanteId, sorted
            // by installment number.
            return _context.CFDIPagoRelaciones
                .Where(x => x.PagoComprobanteId == pagoUuid)
                .OrderBy(x => x.NumParcialidad)
                .ToList();
        }

        public decimal GetSaldoInsoluto(Guid facturaUuid)
        {
            // The newest row by payment date holds the current balance; the rows are loaded into
            // memory before FirstOrDefault picks it.
            var ultimoPago = _context.CFDIPagoRelaciones
                .Where(x => x.FacturaUUID == facturaUuid)
                .OrderByDescending(x => x.FechaPago)
                .ToList()
                .FirstOrDefault();

            // Returns 0 when the invoice has no recorded payments, the same value as a fully
            // settled balance.
            return ultimoPago?.ImpSaldoInsoluto ?? 0m;
        }

        public int UpsertFromPagoComprobante(Comprobante pago)
        {
            // Returns 0 and saves nothing when the document lacks complements, a parseable stamp
            // UUID or a payments section.
            if (pago?.Complemento == null) return 0;

            var tfd = pago.Complemento.FirstOrDefault()?.TimbreFiscalDigital;
            var uuidStr = tfd?.UUID;
            if (string.IsNullOrWhiteSpace(uuidStr) || !Guid.TryParse(uuidStr, out var pagoUuid))
                return 0;

            var pagos20 = pago.Complemento
                .Where(c => c?.Pagos?.Pago != null)
                .Select(c => c.Pagos)
                .FirstOrDefault();
            if (pagos20?.Pago == null) return 0;

            // Cargar relaciones existentes para este pago en una sola query
            var existentes = _context.CFDIPagoRelaciones
                .Where(x => x.PagoComprobanteId == pagoUuid)
                .ToDictionary(x => $"{x.FacturaUUID}|{x.NumParcialidad}", x => x);

            int count = 0;
            var ahora = DateTime.UtcNow;
            foreach (var pagoEntrada in pagos20.Pago)
            {
                if (pagoEntrada?.DoctoRelacionado == null) continue;
                foreach (var docto in pagoEntrada.DoctoRelacionado)
                {
                    if (docto?.IdDocumento == null) continue;
                    if (!Guid.TryParse(docto.IdDocumento, out var facturaUuid)) continue;
                    // A related document without an installment number is stored as installment
                    // "1", so its key is "{invoice UUID}|1".
                    var num = docto.NumParcialidad ?? "1";
                    var key = $"{facturaUuid}|{num}";

                    // Existing rows are tracked entities, so assigning their fields is enough for
                    // SaveChanges to update them. IngestadoEn, EquivalenciaDR and ObjetoImpDR keep
                    // their inserted values.
                    if (existentes.TryGetValue(key, out var existente))
                    {
                        existente.ImpPagado = docto.ImpPagado;
                        existente.ImpSaldoAnt = docto.ImpSaldoAnt;
                        existente.ImpSaldoInsoluto = docto.ImpSaldoInsoluto;
                        existente.MonedaDR = docto.MonedaDR;
                        existente.Serie = docto.Serie;
                        existente.Folio = docto.Folio;
                        existente.FechaPago = pagoEntrada.FechaPago;
                    }
                    else
                    {
                        var entity = new CFDIPagoRelacion
                        {
                            Id = Guid.NewGuid(),
                            PagoComprobanteId = pagoUuid,
                            FacturaUUID = facturaUuid,
                            NumParcialidad = num,
                            ImpPagado = docto.ImpPagado,
                            ImpSaldoAnt = docto.ImpSaldoAnt,
                            ImpSaldoInsoluto = docto.ImpSaldoInsoluto,
                            MonedaDR = docto.MonedaDR,
                            EquivalenciaDR = 0m,
                            Serie = docto.Serie,
                            Folio = docto.Folio,
                            ObjetoImpDR = null,
                            FechaPago = pagoEntrada.FechaPago,
                            IngestadoEn = ahora,
                        };
                        _context.CFDIPagoRelaciones.Add(entity);
                    }
                    // Counts inserts and updates alike; documents with a missing or non-GUID
                    // IdDocumento were skipped and are not counted.
                    count++;
                }
            }

            // One SaveChanges commits all changes together, and running the same payment again
            // updates its rows instead of adding new ones.
            _context.SaveChanges();
            return count;
        }
    }
}
