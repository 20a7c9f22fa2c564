/*
 * Records a supplier expense invoice, its payments and its attachments for one tenant, and lets
 * the classification of an unposted invoice or payment be changed later. Each public method checks
 * its input first and then does its reads and writes inside the Transaccion callback. A retried
 * call with the same operation key and the same data returns the id it returned before. A retried
 * call whose data differs fails. Invoice and payment writes finish by calling SincronizarPendiente
 * with the reloaded invoice, which keeps the tenant's pending item in line with the balance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using Microsoft.EntityFrameworkCore;

using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Services.Gastos;

public partial class GastosService
{
    /// <summary>
    /// Returns the FacturaProveedorId of either the new invoice or the matching existing one. All
    /// checks that need no database access run before the transaction opens.
    /// </summary>
    public async Task<Guid> RegistrarFactura(Guid tenant, string user, GuardarGastoFacturaDTO dto)
    {
        Exigir(dto.IdempotencyKey != Guid.Empty, "Falta la clave de la operación.");
        Fecha(dto.FechaEmision); Fecha(dto.FechaVencimiento); Fecha(dto.PeriodoDesde); Fecha(dto.PeriodoHasta);
        // The period must not run backwards. It may span at most 3660 days, so equal start and end
        // dates are allowed.
        Exigir(dto.PeriodoHasta >= dto.PeriodoDesde && (dto.PeriodoHasta - dto.PeriodoDesde).Days <= 3660, "Revisa el período del servicio (máximo diez años).");
        var moneda = Moneda(dto.Moneda); var folio = Texto(dto.Folio, 100); var contrato = Texto(dto.Contrato, 100);
        Exigir(folio is not null, "Escribe el número de factura.");
        // The total is checked again after summing, because two valid parts can still give a total
        // the Importe check rejects.
        Importe(dto.Subtotal); Importe(dto.Impuestos); var total = dto.Subtotal + dto.Impuestos; Importe(total, false);
        await Proveedor(tenant, dto.ProveedorClienteId);
        Exigir(Enum.IsDefined(dto.Tipo), "Tipo de gasto no válido.");
        var tipo = dto.Tipo;
        // A linked recurring service replaces the type sent by the client with its own type. A
        // service with no provider or no currency set accepts any provider or currency.
        if (dto.ServicioRecurrenteId.HasValue)
        {
            var servicio = await db.ServiciosRecurrentes.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.ServicioRecurrenteId == dto.ServicioRecurrenteId);
            Exigir(servicio is not null, "Servicio no válido."); tipo = servicio!.Tipo;
            Exigir(servicio.ProveedorClienteId is null || servicio.ProveedorClienteId == dto.ProveedorClienteId, "La factura debe corresponder al proveedor del servicio.");
            Exigir(servicio.Moneda is null || servicio.Moneda == moneda, "La moneda de la factura difiere del servicio.");
        }
        var cambio = Cambio(moneda, dto.TipoCambioMxn, dto.FuenteTipoCambio, dto.FechaTipoCambio);
        await ValidarDistribuciones(tenant, dto.Distribuciones, total);
        // The duplicate key is the SHA-256 hex of the provider id, the upper-cased contract and
        // the upper-cased folio. A null contract leaves its segment empty. For example, folio
        // "a-12" with no contract hashes "<id>||A-12", so it matches a later "A-12" from the same
        // provider.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{dto.ProveedorClienteId:N}|{contrato?.ToUpperInvariant()}|{folio.ToUpperInvariant()}")));
        return await Transaccion(async () =>
        {
            // Matches a non-voided invoice with the same document key, or any invoice with the
            // same operation key, including a voided one.
            var existing = await db.GastosFacturas.Include(x => x.Factura).FirstOrDefaultAsync(x => x.InquilinoId == tenant && ((!x.Anulada && x.ClaveDocumento == key) ||
                x.Factura.IdempotencyKey == dto.IdempotencyKey));
            if (existing is not null)
            {
                // A replay is accepted only if the stored key, currency, amounts, dates, service
                // and distribution flag all equal the request. Notes, exchange rate and
                // distributions are not compared.
                Exigir(existing.ClaveDocumento == key && existing.Moneda == moneda && existing.Factura.Total == total && existing.Factura.FechaEmision.Date == dto.FechaEmision.Date &&
                    existing.Factura.Subtotal == dto.Subtotal && existing.Factura.Impuestos == dto.Impuestos &&
                    existing.PeriodoDesde == dto.PeriodoDesde.Date && existing.PeriodoHasta == dto.PeriodoHasta.Date &&
                    existing.ServicioRecurrenteId == dto.ServicioRecurrenteId && existing.DistribuirPorPeriodo == dto.DistribuirPorPeriodo, "Ya existe la factura o clave de operación con datos diferentes. Abre el documento existente.");
                return existing.FacturaProveedorId;
            }
            // The earlier lookup went through GastosFacturas. This check catches an operation key
            // already held by a supplier invoice that has no expense row.
            var keyUsed = await db.FacturasProveedor.AnyAsync(x => x.InquilinoId == tenant && x.IdempotencyKey == dto.IdempotencyKey);
            Exigir(!keyUsed, "Esta operación pertenece a otra factura.");
            var id = Guid.NewGuid();
            // The receipt date is the server's local date. The payable opens with both its amount
            // and its balance equal to the total, under its own new operation key.
            var factura = new FacturaProveedor { FacturaProveedorId = id, InquilinoId = tenant, ProveedorClienteId = dto.ProveedorClienteId, Folio = folio, FechaEmision = dto.FechaEmision.Date,
                FechaRecepcion = DateTime.Today, FechaVencimiento = dto.FechaVencimiento.Date, Subtotal = dto.Subtotal, Impuestos = dto.Impuestos, Total = total,
                Estado = EstadoFacturaProveedor.Aprobada, IdempotencyKey = dto.IdempotencyKey, CreadaPorId = user,
                CuentaPorPagar = new CuentasPorPagar { CuentasPorPagarId = Guid.NewGuid(), InquilinoId = tenant, FacturaProveedorId = id, ProveedorClienteId = dto.ProveedorClienteId,
                    Fecha_Actual = dto.FechaEmision.Date, FechaVencimiento = dto.FechaVencimiento.Date, Importe = total, Saldo_Proveedor = total,
                    Estado = EstadoFinancieroCompra.PendienteFactura, IdempotencyKey = Guid.NewGuid(), Descripcion = $"Gasto {folio}" }
            };
            db.FacturasProveedor.Add(factura);
            db.GastosFacturas.Add(new GastoFactura
            {
                FacturaProveedorId = id, InquilinoId = tenant, Factura = factura, ServicioRecurrenteId = dto.ServicioRecurrenteId, Tipo = tipo, Contrato = contrato, ClaveDocumento = key,
                Moneda = moneda, TipoCambioMxn = cambio, FuenteTipoCambio = Texto(dto.FuenteTipoCambio, 200), FechaTipoCambio = dto.FechaTipoCambio?.Date,
                PeriodoDesde = dto.PeriodoDesde.Date, PeriodoHasta = dto.PeriodoHasta.Date,
                DistribuirPorPeriodo = dto.DistribuirPorPeriodo, Notas = Texto(dto.Notas, 1000), CreadaUtc = DateTime.UtcNow,
                Distribuciones = Distribuciones(tenant, id, dto.Distribuciones)
            });
            // Saves before reloading, so the query inside Factura sees the new rows before the
            // pending item is synchronized.
            await db.SaveChangesAsync();
            var tenantId = tenant;
            var nuevaFactura = await Factura(tenant, id);
            await SincronizarPendiente(tenantId, nuevaFactura);
            return id;
        });
    }

    /// <summary>
    /// Changes only the exchange rate, notes and cost distributions. The distributions are
    /// validated against the stored total, so the amounts themselves stay fixed.
    /// </summary>
    public async Task<Guid> Clasificar(Guid tenant, Guid id, GuardarGastoFacturaDTO dto) => await Transaccion(async () =>
    {
        var gasto = await Factura(tenant, id);
        // Any accounting event for the invoice blocks reclassification, whatever kind of event it
        // is.
        Exigir(!gasto.Anulada && !await db.GastosEventosContables.AnyAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id),
            "La factura contabilizada o anulada conserva su clasificación histórica.");
        await ValidarDistribuciones(tenant, dto.Distribuciones, gasto.Factura.Total);
        gasto.TipoCambioMxn = Cambio(gasto.Moneda, dto.TipoCambioMxn, dto.FuenteTipoCambio, dto.FechaTipoCambio);
        gasto.FuenteTipoCambio = Texto(dto.FuenteTipoCambio, 200);
        gasto.FechaTipoCambio = dto.FechaTipoCambio?.Date;
        gasto.Notas = Texto(dto.Notas, 1000);
        // Old distributions are all removed and the new set added, so the request must carry the
        // complete allocation and not just the changes.
        db.GastosDistribuciones.RemoveRange(gasto.Distribuciones);
        gasto.Distribuciones = Distribuciones(tenant, id, dto.Distribuciones);
        db.GastosDistribuciones.AddRange(gasto.Distribuciones);
        return id;
    });

    public async Task<Guid> RegistrarPago(Guid tenant, string user, Guid id, GuardarGastoPagoDTO dto)
    {
        Importe(dto.Monto, false); Fecha(dto.Fecha); Exigir(dto.IdempotencyKey != Guid.Empty, "Falta la clave de la operación.");
        await ValidarDimensiones(tenant, null, null, null, dto.CuentaSalidaId);
        return await Transaccion(async () =>
        {
            var gasto = await Factura(tenant, id); Exigir(!gasto.Anulada, "La factura está anulada.");
            // A payment replay is recognized only by its operation key, and it must match invoice,
            // amount and date. Means, account and reference are not compared.
            var repetido = await db.GastosPagos.Include(x => x.Pago).FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.Pago.IdempotencyKey == dto.IdempotencyKey);
            if (repetido is not null)
            {
                Exigir(repetido.FacturaProveedorId == id && repetido.Pago.Importe == dto.Monto && repetido.Pago.Fecha.Date == dto.Fecha.Date,
                    "La clave de pago ya se utilizó con datos diferentes.");
                return repetido.PagoProveedorId;
            }
            // Catches an operation key already held by a supplier payment that is not linked to
            // any expense invoice.
            var keyUsed = await db.PagosProveedor.AnyAsync(x => x.InquilinoId == tenant && x.IdempotencyKey == dto.IdempotencyKey);
            Exigir(!keyUsed, "La clave de pago pertenece a otro movimiento.");
            // The exchange rate is checked against the payment date, not the invoice date.
            var cambio = Cambio(gasto.Moneda, dto.TipoCambioMxn, dto.FuenteTipoCambio, dto.Fecha);
            var medio = Texto(dto.Medio, 80); var fuente = Texto(dto.FuenteTipoCambio, 200); var referencia = Texto(dto.Referencia, 200);
            var cuenta = gasto.Factura.CuentaPorPagar!;
            // The balance is reduced before the payment rows are added, so the zero-balance check
            // below sees the new balance.
            cuenta.AplicarPago(dto.Monto, dto.Fecha.Date);
            var pago = new PagoProveedor { PagoProveedorId = Guid.NewGuid(), InquilinoId = tenant, CuentasPorPagarId = cuenta.CuentasPorPagarId,
                IdempotencyKey = dto.IdempotencyKey, Importe = dto.Monto, Fecha = dto.Fecha.Date, Referencia = referencia, UsuarioId = user };
            db.PagosProveedor.Add(pago);
            db.GastosPagos.Add(new GastoPago { PagoProveedorId = pago.PagoProveedorId, Pago = pago, InquilinoId = tenant, FacturaProveedorId = id,
                Medio = medio, CuentaSalidaId = dto.CuentaSalidaId,
                Secuencia = await db.GastosPagos.Where(x => x.InquilinoId == tenant && x.FacturaProveedorId == id).MaxAsync(x => (int?)x.Secuencia) is { } seq ? seq + 1 : 1,
                TipoCambioMxn = cambio, FuenteTipoCambio = fuente });
            // The invoice closes only when the balance is exactly zero.
            if (cuenta.Saldo_Proveedor == 0) gasto.Factura.Estado = EstadoFacturaProveedor.Pagada;
            await SincronizarPendiente(tenant, gasto);
            return pago.PagoProveedorId;
        });
    }

    public async Task<Guid> ClasificarPago(Guid tenant, Guid id, Guid pagoId, GuardarGastoPagoDTO dto)
    {
        await ValidarDimensiones(tenant, null, null, null, dto.CuentaSalidaId);
        return await Transaccion(async () =>
        {
            var gasto = await Factura(tenant, id);
            var pago = await db.GastosPagos.Include(x => x.Pago)
                .FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.PagoProveedorId == pagoId);
            Exigir(!gasto.Anulada && pago is not null && !pago.Anulado, "Pago no válido.");
            // A payment is treated as posted when an event exists under the key "pago:" followed
            // by its id.
            Exigir(await Evento(tenant, id, "pago:" + pagoId) is null, "El pago contabilizado conserva su clasificación histórica.");
            // Amount and date stay as recorded. Only the rate, source, means, outgoing account and
            // reference change, and the rate is checked against the original payment date.
            pago!.TipoCambioMxn = Cambio(gasto.Moneda, dto.TipoCambioMxn, dto.FuenteTipoCambio, pago.Pago.Fecha);
            pago.FuenteTipoCambio = Texto(dto.FuenteTipoCambio, 200);
            pago.Medio = Texto(dto.Medio, 80);
            pago.CuentaSalidaId = dto.CuentaSalidaId;
            pago.Pago.Referencia = Texto(dto.Referencia, 200);
            return pagoId;
        });
    }

    public async Task<Guid> Adjuntar(Guid tenant, Guid id, GastoDocumentoDTO dto)
    {
        var gasto = await Factura(tenant, id); Exigir(!gasto.Anulada, "La factura está anulada.");
        var bytes = dto.Contenido;
        Exigir(bytes is { Length: > 0 and <= 10_485_760 }, "El archivo debe tener entre 1 byte y 10 MB.");
        // Backslashes become slashes so that GetFileName drops Windows-style folders on every
        // platform. For example, "C:\docs\f.pdf" becomes "f.pdf".
        var name = Texto(Path.GetFileName(dto.Nombre?.Replace('\\', '/')), 150); Exigir(name is not null, "Falta el nombre del archivo.");
        // The extension picks which content check applies. A file whose bytes do not match its
        // extension leaves type null and is rejected.
        var extension = Path.GetExtension(name).ToLowerInvariant();
        string? type = null;
        // A PDF must begin with the ASCII text "%PDF-".
        if (extension == ".pdf" && bytes.Length >= 5 && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-") type = "application/pdf";
        // A PNG must begin with this fixed eight-byte signature. Take(8) lets a shorter file fail
        // the comparison without an index error.
        if (extension == ".png" && bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) type = "image/png";
        if ((extension is ".jpg" or ".jpeg") && bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255) type = "image/jpeg";
        if (extension == ".xml")
        {
            try
            {
                // DTDs are prohibited, no external resolver is used, and the character count is
                // capped. Reading to the end proves the whole document is well formed, and any
                // XmlException leaves type null.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10_485_760 };
                using var stream = new MemoryStream(bytes); using var reader = XmlReader.Create(stream, settings); while (reader.Read()) { }
                type = "application/xml";
            }
            catch (XmlException) { }
        }
        Exigir(type is not null, "Adjunta un PDF, XML, PNG o JPEG válido.");
        // An attachment tied to a payment is allowed only if that payment belongs to this invoice.
        if (dto.PagoProveedorId is not null)
            Exigir(await db.GastosPagos.AnyAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.PagoProveedorId == dto.PagoProveedorId), "El pago no pertenece a esta factura.");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        return await Transaccion(async () =>
        {
            // The same content for the same invoice and payment returns the stored document id.
            // This check runs before the count, so re-sending an existing file still succeeds at
            // the limit.
            var existing = await db.GastosDocumentos.FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.Sha256 == hash && x.PagoProveedorId == dto.PagoProveedorId);
            if (existing is not null) return existing.GastoDocumentoId;
            // The limit counts every attachment on the invoice, including those tied to payments.
            var count = await db.GastosDocumentos.CountAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id);
            Exigir(count < 25, "Máximo 25 adjuntos por factura.");
            var doc = new GastoDocumento { GastoDocumentoId = Guid.NewGuid(), InquilinoId = tenant, FacturaProveedorId = id, PagoProveedorId = dto.PagoProveedorId, Nombre = name, ContentType = type, Sha256 = hash, Contenido = bytes, CreadoUtc = DateTime.UtcNow };
            db.GastosDocumentos.Add(doc);
            return doc.GastoDocumentoId;
        });
    }

    /// <summary>
    /// Looks a document up only by tenant and document id, and reports its size as the stored
    /// content length.
    /// </summary>
    public async Task<GastoDocumentoDTO> Documento(Guid tenant, Guid id)
    {
        var doc = await db.GastosDocumentos.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.GastoDocumentoId == id);
        Exigir(doc is not null, "Documento no encontrado.");
        return new GastoDocumentoDTO { Id = id, Nombre = doc!.Nombre, ContentType = doc.ContentType, Contenido = doc.Contenido, Bytes = doc.Contenido.Length };
    }
}
