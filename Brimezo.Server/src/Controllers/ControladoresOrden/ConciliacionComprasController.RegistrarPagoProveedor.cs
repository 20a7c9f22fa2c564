/*
 * Records a tenant's payment to a supplier against an open payable. After checking the session,
 * idempotency key and amount, it refuses payables whose supplier invoice is linked to an expense.
 * Inside a serializable transaction it then reloads the payable, validates the amount and the
 * matching invoice, adds a payment record, applies it to the payable and commits.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    [HttpPost("cuentas-por-pagar/{cuentaId:guid}/pagos")]
    public async Task<ActionResult<Guid>> RegistrarPagoProveedor(Guid cuentaId, [FromBody] RegistrarPagoProveedorDTO dto)
    {
        var sesion = await ObtenerSesion();
        // A non-null Item3 is returned as the error message; otherwise Item1 is the tenant id used
        // in every query below.
        if (sesion.Item3 != null) return BadRequest(sesion.Item3);
        if (dto == null || dto.IdempotencyKey == Guid.Empty || dto.Importe <= 0)
            return BadRequest("Idempotencia e importe positivo son requeridos.");
        // True only when this tenant's payable has its supplier invoice referenced by one of the
        // tenant's expenses.
        var tieneGasto = await context.CuentasPorPagar.AnyAsync(c =>
            c.CuentasPorPagarId == cuentaId && c.InquilinoId == sesion.Item1
            && context.GastosFacturas.Any(g => g.InquilinoId == sesion.Item1
            && g.FacturaProveedorId == c.FacturaProveedorId));
        if (tieneGasto)
            return BadRequest("Registra este pago en Gastos y servicios para conservar su moneda, comprobantes y contabilidad.");
        return await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, System.Data.IsolationLevel.Serializable, async transaccion =>
        {
            // Reloaded inside the transaction so the pending balance checked below is read under
            // serializable isolation.
            var cuenta = await context.CuentasPorPagar.FirstOrDefaultAsync(c => c.CuentasPorPagarId == cuentaId && c.InquilinoId == sesion.Item1);
            if (cuenta == null) return NotFound();
            if (cuenta.Anulada) return BadRequest("No se pueden aplicar pagos a una cuenta por pagar anulada.");
            // Rounded to cents, half away from zero: 10.005 becomes 10.01, and 0.004 becomes 0,
            // which the next line rejects.
            var importe = decimal.Round(dto.Importe, 2, MidpointRounding.AwayFromZero);
            // Allows one cent over the balance: with Pendiente 100.00, an amount of 100.01 passes
            // and 100.02 fails.
            if (importe <= 0 || cuenta.Pendiente + 0.01m < importe)
                return BadRequest($"El importe debe ser positivo y no superar {cuenta.Pendiente}.");
            // Excludes proposals and cancelled invoices, then takes the most recent invoice
            // carrying the payable's number.
            var invoice = await context.Invoices.Where(i => i.InquilinoId == sesion.Item1 && i.Number == cuenta.NumeroFactura
                && i.Status != InvoiceStatus.Proposal && i.Status != InvoiceStatus.Cancelled)
                .OrderByDescending(i => i.IssueDate).FirstOrDefaultAsync();
            if (invoice == null || invoice.CurrencyCode != cuenta.Currency || invoice.BancoId == null || dto.BancoId != invoice.BancoId)
                return BadRequest("El pago debe corresponder a una factura de compra registrada con la misma moneda y banco.");
            // Falls back to today's UTC date when no payment date is sent.
            var fecha = dto.FechaPago ?? DateTime.UtcNow.Date;
            // Notes and detail are joined and trimmed; if both are blank, the description uses a
            // fixed text.
            var estadoCuenta = new CuentasporCobrar
            {
                InquilinoId = sesion.Item1,
                InvoiceId = invoice.InvoiceId,
                InvoiceNumber = invoice.Number,
                BankAccountId = invoice.BancoId!.Value.ToString(),
                VoucherNumber = dto.NumeroComprobante,
                Date = fecha,
                Amount = importe,
                Accounting = false,
                Cancelled = false,
                Notes = ($"{dto.Notes} {dto.Detalle}").Trim(),
                Description = string.IsNullOrWhiteSpace($"{dto.Notes} {dto.Detalle}") ? "Pago a proveedor nacional" : ($"{dto.Notes} {dto.Detalle}").Trim(),
                IdempotencyKey = dto.IdempotencyKey,
                CreatedAt = DateTime.UtcNow
            };
            context.CuentasPorCobrar.Add(estadoCuenta);
            cuenta.RegistrarAplicacionAPago(Shared.Models.CuentasparaBancos.TipoAplicacionPago.PagoRegistrado, importe, estadoCuenta.CuentasporCobrarId, dto.IdempotencyKey);
            // The new record and the payable's updated application are saved together before the
            // commit.
            await context.SaveChangesAsync();
            await transaccion.CommitAsync();
            return Ok(estadoCuenta.CuentasporCobrarId);
        }, true);
    }
}
