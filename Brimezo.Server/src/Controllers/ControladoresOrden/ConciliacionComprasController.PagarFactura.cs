/*
 * Records supplier payments against purchase invoices and re-splits already posted invoice ledger
 * entries between the CapTot account and the spare-parts account, for callers in the admin role
 * with a Bearer token. Both endpoints run their work inside EjecutarEnTransaccion and tag every
 * ledger line with the fiscal session read from the caller's claims. PagarFactura adds a
 * PagoProveedor, raises the invoice's paid amounts with a direct SQL update, and posts the
 * bank/advance pair and, when there is ITBIS, a fiscal pair. ConciliarFacturaSobrepagada sums
 * LibroAuxiliar rows through raw SqlClient commands on the context's own connection. It then
 * computes the intended CapTot/CapRep split and posts only positive shortfalls through LibroCap.
 */
using Brimezo.Server.Data;
using Brimezo.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.ControladoresOrden;

[ApiController]
[Route("api/compras/conciliacion")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class ConciliacionComprasController(
    AppDbContext db,
    CuentasContablesService cuentasService,
    LibroContableService libro,
    ILogger<ConciliacionComprasController> logger
) : ControllerBase
{
    /// <summary>
    /// Registra un pago a proveedor sobre una factura de compra. Afecta solo la factura,
    /// no las OS de servicio técnico.
    ///
    /// Libros:
    ///   - AdvProviders: Cr Advance Providers (211100) importe | Db Bancos importe+ITBIS
    ///   - Fiscal:       Db Impto.Pagado (514002) ITBIS        | Cr Contrapartida fiscal (900001) ITBIS
    /// </summary>
    [HttpPost("pagar-factura")]
    public async Task<ActionResult<Guid>> PagarFactura([FromBody] RegistrarPagoProveedorDTO dto)
    {
        // Read before any validation; a missing or unparseable SesionFiscalId claim yields
        // Guid.Empty, which is then stamped on the payment and on every ledger line.
        var sesion = ObtenerSesionFiscal();
        // Only Monto is range-checked; Itbis is used as given, including zero.
        if (dto.Monto <= 0) return BadRequest("El monto debe ser mayor a 0.");

        // Resolved once, before the transaction, and used only as the debit side of the bank line.
        var cuentaId = await cuentasService.ObtenerIdCuentaBancoYValidar(dto.CuentaBancoCodigo);

        var resultado = await EjecutarEnTransaccion(async tx =>
        {
            // A missing invoice throws instead of returning a 404, so the exception leaves the
            // lambda.
            var factura = await db.FacturasProveedores.FindAsync(dto.FacturaId)
                ?? throw new InvalidOperationException($"Factura {dto.FacturaId} no existe.");
            // Returned before the payment is added or any SQL runs, so nothing has been staged for
            // this request yet.
            if (factura.Anulada) return BadRequest("No se puede pagar una factura anulada.");

            // 1. Registro del pago
            var pago = new PagoProveedor
            {
                Id = Guid.NewGuid(),
                FacturaId = dto.FacturaId,
                Fecha = dto.Fecha,
                Monto = dto.Monto,
                Itbis = dto.Itbis,
                CuentaBancoCodigo = dto.CuentaBancoCodigo,
                NumeroReferencia = dto.NumeroReferencia,
                Nota = dto.Nota,
                SesionFiscalId = sesion.Id
            };
            // Add only tracks the entity; the row is written when the context saves changes,
            // unlike the UPDATE below, which executes immediately.
            db.Set<PagoProveedor>().Add(pago);

            // 2. Actualizar saldo factura
            await db.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE app.FacturasProveedores
                SET MontoPagado = MontoPagado + {dto.Monto},
                    ItbisPagado = ItbisPagado + {dto.Itbis}
                WHERE Id = {dto.FacturaId}");

            // 3. Obtener todas las cuentas necesarias
            var cuentaProoveedor = await cuentasService.ObtenerIdCuenta("211100")
                ?? throw new InvalidOperationException("Cuenta Advance Providers (211100) no existe.");
            // Each account is looked up by code, and a missing code aborts with an exception after
            // the invoice update has already executed.
            var cuentaItbis = await cuentasService.ObtenerIdCuenta("514002")
                ?? throw new InvalidOperationException("Cuenta Impto. Pagado (514002) no existe.");
            var cuentaFiscal = await cuentasService.ObtenerIdCuenta("900001")
                ?? throw new InvalidOperationException("Cuenta contrapartida fiscal (900001) no existe.");

            // ─── AdvProviders: Cr AdvProv importe | Db Bancos importe+ITBIS ───
            const string conceptoAdv = "Pago a proveedor";
            // Both AdvProv lines share this general entry and the reference "PAG-" plus the first
            // 8 characters of the payment Guid, e.g. "PAG-3f2a9c1e". With Monto 1000 and Itbis
            // 180, 211100 is credited 1000 and the bank is debited 1180.
            var asientoGenAdv = await cuentasService.ObtenerOCrearAsientoGeneralPorTipo("PAG");

            // 1. Cr Advance Providers por monto
            await libro.RegistrarAsientoResumen(
                cuentaProoveedor, dto.Fecha, "AdvProv", conceptoAdv, $"PAG-{pago.Id.ToString()[..8]}",
                0, dto.Monto, parcial: false, "ConciliacionCompras", pago.Id,
                SesionFiscalId: sesion.Id,
                IdAsientoGeneral: asientoGenAdv);

            // 2. Db Bancos por monto + ITBIS
            await libro.RegistrarAsientoResumen(
                cuentaId, dto.Fecha, "AdvProv", conceptoAdv, $"PAG-{pago.Id.ToString()[..8]}",
                dto.Monto + dto.Itbis, 0, parcial: false, "ConciliacionCompras", pago.Id,
                SesionFiscalId: sesion.Id,
                IdAsientoGeneral: asientoGenAdv);

            // ─── Fiscal: Db Impto.Pagado ITBIS | Cr Contrapartida fiscal ITBIS ───
            if (dto.Itbis > 0)
            {
                // The fiscal pair is skipped entirely when Itbis is zero or negative.
                const string conceptoFiscal = "Pago a proveedor";
                // Requested separately from asientoGenAdv; whether it is the same entry is decided
                // by ObtenerOCrearAsientoGeneralPorTipo.
                var asientoGenFiscal = await cuentasService.ObtenerOCrearAsientoGeneralPorTipo("PAG");

                // Debits 514002 by Itbis; the next call credits 900001 by the same amount, so the
                // fiscal pair nets to zero.
                await libro.RegistrarAsientoResumen(
                    cuentaItbis, dto.Fecha, "Fiscal", conceptoFiscal, $"PAG-{pago.Id.ToString()[..8]}",
                    dto.Itbis, 0, parcial: false, "ConciliacionCompras", pago.Id,
                    SesionFiscalId: sesion.Id,
                    IdAsientoGeneral: asientoGenFiscal);

                await libro.RegistrarAsientoResumen(
                    cuentaFiscal, dto.Fecha, "Fiscal", conceptoFiscal, $"PAG-{pago.Id.ToString()[..8]}",
                    0, dto.Itbis, parcial: false, "ConciliacionCompras", pago.Id,
                    SesionFiscalId: sesion.Id,
                    IdAsientoGeneral: asientoGenFiscal);
            }

            // The new payment Id is the success result passed back out through
            // EjecutarEnTransaccion.
            return Ok(pago.Id);
        });

        // This is whatever the lambda returned, either Ok(pago.Id) or the BadRequest for an
        // annulled invoice.
        return resultado;
    }

    /// <summary>
    /// Conciliar el saldo de una factura que ya fue pagada parcialmente pero con cuentas mal
    /// clasificadas por el viejo bug del desglose. Compara SUM(PAG + AJST) monetario con
    /// SUM(CAP + NC) y deja CapTot y CapRep[codigoProv] en el valor correcto.
    /// </summary>
    [HttpPost("conciliar-factura-sobrepagada/{facturaId:guid}")]
    public async Task<ActionResult<string>> ConciliarFacturaSobrepagada(Guid facturaId)
    {
        // Same claim-based session as PagarFactura; its Id goes on every CAP line posted here.
        var sesion = ObtenerSesionFiscal();

        var resultado = await EjecutarEnTransaccion(async tx =>
        {
            // Detalles are loaded eagerly because step 4b searches them for a spare-parts line.
            var factura = await db.FacturasProveedores
                .Include(f => f.Detalles)
                .FirstOrDefaultAsync(f => f.Id == facturaId)
                ?? throw new InvalidOperationException($"Factura {facturaId} no existe.");
            // Annulled invoices are rejected before any query or posting.
            if (factura.Anulada) return BadRequest("La factura fue anulada; no se concilia.");

            // 1. Suma monetaria CAP-NC y monetaria PAG+AJST desde los asientos
            const string sqlBase = @"
                SELECT
                    SUM(CASE WHEN la.Tipo = 'CAP' THEN la.Haber * 1.18
                             WHEN la.Tipo = 'NC'  THEN -la.Debe * 1.18 ELSE 0 END) AS CapNeto,
                    SUM(CASE WHEN la.Tipo IN ('PAG', 'AJST') THEN la.Debe * 1.18 ELSE 0 END) AS PaddAjstMonetario
                FROM app.LibroAuxiliar la
                WHERE {0} = @FacturaId
                  AND la.Tipo IN ('CAP', 'NC', 'PAG', 'AJST')
                  AND la.Fecha <= @Fecha";

            // The cast assumes the context uses the SQL Server provider; reusing its connection
            // keeps these reads on the same connection as the EF work.
            var conn = (Microsoft.Data.SqlClient.SqlConnection)db.Database.GetDbConnection();
            // Remembers whether this method opened the connection, so the finally block closes
            // only a connection it opened itself.
            bool debeAbrir = conn.State != System.Data.ConnectionState.Open;
            if (debeAbrir) await conn.OpenAsync();
            try
            {
                decimal capNeto = 0m;
                decimal paddAjstMonetario = 0m;
                await using (var cmd = conn.CreateCommand())
                {
                    // The {0} slot is filled only with the fixed column name; the invoice id and
                    // date remain SQL parameters. Example: a CAP Haber of 1000 gives 1180, and an
                    // NC Debe of 100 gives -118, so CapNeto is 1062.
                    cmd.CommandText = string.Format(sqlBase, "la.RnFactProvId");
                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@FacturaId", System.Data.SqlDbType.UniqueIdentifier) { Value = facturaId });
                    cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@Fecha", System.Data.SqlDbType.DateTime) { Value = factura.Fecha });
                    await using var rdr = await cmd.ExecuteReaderAsync();
                    if (await rdr.ReadAsync())
                    {
                        // SUM over no matching rows returns NULL, which is read as 0 here.
                        capNeto = rdr.IsDBNull(0) ? 0m : rdr.GetDecimal(0);
                        paddAjstMonetario = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                    }
                }

                // 2. Descubrir la cuenta CapRep a la que está registrado el CAP original
                //    (buscamos entre todas las cuentas del Catalogo con prefijo "CapRep-")
                var cuentasCapRep = await db.CuentasContables
                    .Where(c => c.Codigo.StartsWith("CapRep-"))
                    .Select(c => c.Codigo)
                    .ToListAsync();
                // Holds the scaled CAP credits already posted for this invoice to accounts whose
                // code starts with "CapRep-".
                decimal capRepNeto = 0m;
                const string sqlCapRep = @"
                    SELECT SUM(la.Haber * 1.18)
                    FROM app.LibroAuxiliar la
                    WHERE la.RnFactProvId = @FacturaId
                      AND la.Tipo = 'CAP' AND la.Debe = 0 AND la.Fecha <= @Fecha
                      AND la.Cuenta IN ({0})";
                // When no such accounts exist, the query is skipped, since an empty IN list is
                // invalid SQL, and capRepNeto stays 0.
                if (cuentasCapRep.Count > 0)
                {
                    // Builds "@Cuenta0,@Cuenta1,..." so that every account code is bound as its
                    // own parameter.
                    var inCuentasCapRep = string.Join(",", cuentasCapRep.Select((_, i) => $"@Cuenta{i}"));
                    await using var cmd2 = conn.CreateCommand();
                    cmd2.CommandText = string.Format(sqlCapRep, inCuentasCapRep);
                    cmd2.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@FacturaId", System.Data.SqlDbType.UniqueIdentifier) { Value = facturaId });
                    cmd2.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@Fecha", System.Data.SqlDbType.DateTime) { Value = factura.Fecha });
                    for (int i = 0; i < cuentasCapRep.Count; i++)
                        cmd2.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter($"@Cuenta{i}", System.Data.SqlDbType.NVarChar) { Value = cuentasCapRep[i] });
                    await using var rdr2 = await cmd2.ExecuteReaderAsync();
                    if (await rdr2.ReadAsync())
                        capRepNeto = rdr2.IsDBNull(0) ? 0m : rdr2.GetDecimal(0);
                }

                // 3. Determinar el desglose CapTot / CapRep — el total aplicado no cambia,
                //    sólo la distribución entre categorías contables.
                decimal sumaRepEsperado = factura.SumaRepuestos;
                // Target CapRep is SumaRepuestos times 1.18, capped at capNeto. With SumaRepuestos
                // 500 and capNeto 1062, CapRep is 590 and CapTot is 472. With SumaRepuestos 1000,
                // CapRep is 1062 and CapTot is 0.
                decimal capRepDebido = sumaRepEsperado > 0m ? Math.Min(sumaRepEsperado * 1.18m, capNeto) : 0m;
                decimal capTotDebido = capNeto - capRepDebido;

                // 4. Decidir si hay algo que corregir (descuadre monetario PAG+AJST vs CAP-NC)
                decimal descuadre = paddAjstMonetario - capNeto;
                // Already reconciled only when PAG+AJST matches CAP-NC and the posted CapRep
                // matches its target, both within one cent.
                if (Math.Abs(descuadre) < 0.01m && Math.Abs(capRepNeto - capRepDebido) < 0.01m)
                    return Ok($"Factura {factura.NumeroInterno} ya está conciliada (PAG+AJST = CAP-NC = {capNeto:N2}).");

                // ─── 4a. Ajustar CapTot: Cr/Db para reflejar capTotDebido ───
                var cuentaCapTot = await cuentasService.ObtenerIdCuentaCapTot()
                    ?? throw new InvalidOperationException("Cuenta CapTot no existe.");
                // The whole capTotDebido is posted as the delta, measured from zero.
                decimal deltaCapTot = capTotDebido - 0m; // CapTot actual de esta factura = 0 (nunca se le aplicó)
                // A half-cent threshold, so zero or negative amounts post nothing.
                if (deltaCapTot > 0.005m)
                    await LibroCap(cuentaCapTot, factura, deltaCapTot, "Conciliacion-CapTot", sesion.Id);

                // ─── 4b. Ajustar CapRep[codigoProv] si hay repuestos ───
                if (capRepDebido > 0m)
                {
                    // Takes the first non-annulled "Otros Gastos" or "Refacciones" detail whose
                    // department is exactly "SRVTEC " with some covered or received quantity. With
                    // no match, the CapRep step is skipped without notice.
                    var det = factura.Detalles.FirstOrDefault(d =>
                        (d.Refaccion == "Otros Gastos" || d.Refaccion == "Refacciones") &&
                        !d.Anulada && d.DepartamentoTrabajo == "SRVTEC "
                        && (d.CantidadAmparada > 0m || d.CantidadRecibida > 0m));
                    if (det != null)
                    {
                        // "Otros Gastos" maps to provider code 211108, and anything else matched
                        // above maps to 211109.
                        string codigoProv = det.Refaccion == "Otros Gastos" ? "211108" : "211109";
                        var (codigoContable, nombreProv) = await cuentasService.ObtenerCuentaProveedorPorCodigo(codigoProv);
                        var cuentaCapRepId = await cuentasService.ObtenerIdCuenta("600004");
                        var cuentaProv = await cuentasService.ObtenerOCrearCuentaProveedor(codigoContable, nombreProv);
                        // If 600004 or the provider account cannot be resolved, no CapRep line is
                        // posted and no error is raised.
                        if (cuentaCapRepId != null && cuentaProv != null)
                        {
                            // Only a shortfall is posted; if capRepNeto already exceeds the
                            // target, nothing is reversed.
                            decimal deltaCapRep = capRepDebido - capRepNeto;
                            if (deltaCapRep > 0.005m)
                                await LibroCap(cuentaCapRepId.Value, factura, deltaCapRep, $"Conciliacion-CapRep", sesion.Id, cuentaProv);
                        }
                    }
                }

                // Logs the deltas computed, not only those posted, so values under half a cent
                // still appear here.
                logger.LogInformation("Conciliada factura {id} ({num}): deltaCapTot={delta}, deltaCapRep={deltaCapRep}",
                    facturaId, factura.NumeroInterno, capTotDebido - 0m,
                    capRepDebido > 0m ? capRepDebido - capRepNeto : 0m);
            }
            finally
            {
                // Runs even when a query throws, leaving the connection in the state it was in on
                // entry.
                if (debeAbrir && conn.State == System.Data.ConnectionState.Open) await conn.CloseAsync();
            }

            // The message always shows CapTot starting from 0.00, matching the assumption made in
            // step 4a.
            return Ok($"Factura {factura.NumeroInterno} conciliada. CapTot={0.0:F2}->{capTotDebido:F2}, CapRep={capRepNeto:F2}->{capRepDebido:F2}");
        });

        return resultado;
    }

    /// <summary>
    /// Posts one balanced CAP pair on the invoice date with the invoice's NumeroInterno as
    /// reference: a debit of monto to cuentaId and a credit of monto to 211100. Both lines share
    /// the same general entry and the optional provider account.
    /// </summary>
    private async Task LibroCap(Guid cuentaId, FacturaProveedor factura, decimal monto, string concepto,
        Guid sesionId, CuentaProveedorUnificado? cuentaProv = null)
    {
        var asientoGen = await cuentasService.ObtenerOCrearAsientoGeneralPorTipo("CAP");
        await libro.RegistrarAsientoResumen(
            cuentaId, factura.Fecha, "CAP", concepto, factura.NumeroInterno,
            monto, 0, parcial: false, origen: "Conciliacion", origenId: null,
            SesionFiscalId: sesionId,
            IdCuentaProv: cuentaProv?.Id,
            IdAsientoGeneral: asientoGen);

        // Looked up on every call; if the code is missing, the debit line above has already been
        // recorded when this throws.
        var cuentaCxP = await cuentasService.ObtenerIdCuenta("211100")
            ?? throw new InvalidOperationException("Cuenta Advance Providers (211100) no existe.");
        await libro.RegistrarAsientoResumen(
            cuentaCxP, factura.Fecha, "CAP", concepto, factura.NumeroInterno,
            0, monto, parcial: false, origen: "Conciliacion", origenId: null,
            SesionFiscalId: sesionId,
            IdCuentaProv: cuentaProv?.Id,
            IdAsientoGeneral: asientoGen);
    }

    /// <summary>
    /// Reads the session from the caller's claims: Guid.Empty when SesionFiscalId is absent or
    /// invalid, "Sin sesion" when there is no name, and an empty string for missing initials.
    /// </summary>
    private (Guid Id, string Nombre, string Iniciales) ObtenerSesionFiscal()
    {
        var id = Guid.TryParse(User.FindFirstValue("SesionFiscalId"), out var s) ? s : Guid.Empty;
        var n = User.FindFirstValue(ClaimTypes.Name) ?? "Sin sesion";
        var i = User.FindFirstValue("SesionIniciales") ?? "";
        return (id, n, i);
    }
}
