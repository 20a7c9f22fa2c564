/*
 * Registers a payment against a tenant's payable account. A repeated idempotency key returns the
 * earlier payment id. Otherwise the account and amount are validated, the payment is added and
 * applied to the account, and a fully paid account marks its invoice Aprobada. For each order
 * linked to that invoice, the order's financial status is derived from every payable of the
 * order's invoices, copied to its reconciliation row and recorded in an audit entry. All changes
 * are only tracked until the single save and commit inside TransaccionResiliente.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Server.Services;
using Microsoft.Extensions.Configuration;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class ConciliacionComprasController : ControllerBase
    {
        /// <summary>
        /// Aplica un pago a la cuenta; al liquidar, marca la factura como PorPagar.
        /// Registra auditoría e IdempotencyKey.
        /// </summary>
        [HttpPost("{cuentaId:guid}/pagos")]
        [HttpPost("cuentas/{cuentaId:guid}/pagos")]
        public async Task<ActionResult<Guid>> RegistrarPago(Guid cuentaId, [FromBody] RegistrarPagoProveedorDTO dto)
        {
            var sesion = await ObtenerSesion();
            // The lookup is scoped to the tenant in sesion.Item1, so a retried request gets the
            // stored payment id back instead of creating a second payment.
            var yaExiste = await this.context.PagosProveedor
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.InquilinoId == sesion.Item1 &&
                    x.IdempotencyKey == dto.IdempotencyKey);

            if (yaExiste != null)
                return yaExiste.PagoProveedorId;

            // Loaded with tracking so that the balance changes from AplicarPago and the invoice
            // status are saved. The included order links drive the loop below.
            var cuenta = await this.context.CuentasPorPagar
                .Include(x => x.FacturaProveedor)
                .ThenInclude(x => x.Ordenes)
                .FirstOrDefaultAsync(x =>
                    x.CuentasPorPagarId == cuentaId &&
                    x.InquilinoId == sesion.Item1);

            if (cuenta == null)
                return NotFound();

            // A non-positive Saldo_Proveedor also counts as settled, even when Estado is not
            // Pagada.
            if (cuenta.Estado == EstadoFinancieroCompra.Pagada ||
                cuenta.Saldo_Proveedor <= 0m)
                return BadRequest("La cuenta ya está liquidada.");

            if (dto.Importe <= 0m)
                return BadRequest("El importe del pago debe ser mayor que cero.");

            // An amount equal to the balance is accepted and settles the account. Example: with a
            // balance of 100.00, a payment of 100.00 passes and a payment of 100.01 is rejected.
            if (dto.Importe > cuenta.Saldo_Proveedor)
                return BadRequest(
                    $"El pago excede el saldo pendiente de {cuenta.Saldo_Proveedor:0.00}.");

            // Captured before AplicarPago, so every audit entry below records the account's
            // earlier status, not the order's own earlier status.
            var estadoAnterior = cuenta.Estado;

            var pago = new PagoProveedor
            {
                PagoProveedorId   = Guid.NewGuid(),
                InquilinoId       = sesion.Item1,
                CuentasPorPagarId = cuentaId,
                IdempotencyKey    = dto.IdempotencyKey,
                Fecha             = dto.Fecha,
                Importe           = dto.Importe,
                Referencia        = dto.Referencia?.Trim(),
                Comentario        = dto.Comentario?.Trim(),
                UsuarioId         = sesion.Item2
            };

            this.context.PagosProveedor.Add(pago);

            // Aplica el pago a la cuenta
            cuenta.AplicarPago(dto.Importe, dto.Fecha);

            // Al liquidarse la cuenta → factura PorPagar
            if (cuenta.Estado == EstadoFinancieroCompra.Pagada)
                cuenta.FacturaProveedor.Estado = EstadoFacturaProveedor.Aprobada;

            // Actualiza EstadoFinancieroCompra en cada orden de la factura
            foreach (var enlace in cuenta.FacturaProveedor.Ordenes)
            {
                var orden = await this.context.Ordenes
                    .FirstAsync(x =>
                        x.OrdenId     == enlace.OrdenId &&
                        x.InquilinoId == sesion.Item1);

                // Collects every invoice linked to this order, so the order's status reflects all
                // of its payables and not only the one being paid.
                var facturasOrdenIds = await this.context.FacturasProveedorOrdenes
                    .Where(x =>
                        x.OrdenId     == orden.OrdenId)
                    .Select(x => x.FacturaProveedorId)
                    .ToListAsync();

                // A tracking query returns the already tracked cuenta instance, so its in-memory
                // balance after AplicarPago takes part in the evaluation below.
                var cuentasOrden = await this.context.CuentasPorPagar
                    .Where(x =>
                        x.InquilinoId == sesion.Item1 &&
                        x.FacturaProveedorId != null &&
                        facturasOrdenIds.Contains(
                            x.FacturaProveedorId!.Value))
                    .ToListAsync();

                // Example: balances of 0 and 50, where the second account has an Anticipo of 20,
                // give ParcialmentePagada. The same balances with no advance give ListaParaPagar,
                // and all balances at zero give Pagada.
                var fin = cuentasOrden.All(x => x.Saldo_Proveedor <= 0m)
                    ? EstadoFinancieroCompra.Pagada
                    : (cuentasOrden.Any(x => x.Anticipo > 0m)
                        ? EstadoFinancieroCompra.ParcialmentePagada
                        : EstadoFinancieroCompra.ListaParaPagar);

                orden.EstadoFinancieroCompra = fin;

                var conciliacion = await this.context.ConciliacionesCompra
                    .FirstOrDefaultAsync(x =>
                        x.OrdenId     == orden.OrdenId &&
                        x.InquilinoId == sesion.Item1);

                // When an order has no reconciliation row, only the order's status changes.
                if (conciliacion != null)
                    conciliacion.Estado = fin;

                this.AgregarAuditoria(
                    sesion,
                    orden.OrdenId,
                    TipoAccionAuditoriaCompra.PagoRegistrado,
                    estadoAnterior.ToString(),
                    fin.ToString(),
                    $"Pago de proveedor por {dto.Importe:0.00}. {dto.Comentario}".Trim(),
                    cuenta.FacturaProveedorId,
                    cuenta.CuentasPorPagarId);
            }

            // The retrying execution strategy set in Startup refuses a transaction opened directly, so it runs through TransaccionResiliente.
            return await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(this.context, async tx => {

            // This one save writes the payment, the account, the invoice, the orders, the
            // reconciliations and the audit entries together.
            await this.context.SaveChangesAsync();
            await tx.CommitAsync();

            return pago.PagoProveedorId;
            }, false);
        }
    }
}
