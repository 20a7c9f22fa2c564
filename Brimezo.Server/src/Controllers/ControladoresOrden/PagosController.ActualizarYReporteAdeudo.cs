/*
 * Handles three kinds of request: editing an existing payment, creating a new one, and serving a
 * client debt report as JSON or as a PDF. An edit works in four steps. It first resolves the
 * tenant and checks its accounting setup. It then loads the payment and the orders and invoice
 * links it names, and checks each detail line against that document's remaining balance. Last, it
 * replaces the old lines and saves. A create fills in the next payment folio and swaps nested
 * objects for their ids. It then sets the payment effect from the client type and checks the bank
 * account and orders before saving. Both write paths call SincronizarPagoContabilidad only after
 * SaveChangesAsync has run, and both report endpoints use ConstruirReporteAdeudo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Reportes;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        [HttpPut("actualizar/{id:guid}")]
        public async Task<ActionResult> ActualizarPago(Guid id, CrearPagoDTO dto)
        {
            // A tenant resolution error ends the request here, as 401 when usuarioEsInquilino is
            // true and as 400 otherwise.
            var (inquilinoId, usuarioEsInquilino, errorContexto) = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(errorContexto))
                return usuarioEsInquilino ? Unauthorized(errorContexto) : BadRequest(errorContexto);

            // The accounting configuration is checked before the payment is read or changed, so a
            // tenant with a setup error gets 400 and nothing is modified.
            var errorPoliza = await polizas.ErrorDeConfiguracionAsync(inquilinoId);
            if (errorPoliza is not null)
                return BadRequest(errorPoliza);

            // The client filter scopes the lookup to the tenant, so another tenant's payment id
            // gives 404. DetalledePagos is loaded because those lines are removed further down.
            var pago = await context.Pagos
                .Include(x => x.DetalledePagos)
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.PagoId == id && x.Cliente.InquilinoId == inquilinoId);

            if (pago is null)
                return NotFound();

            if (dto.Detalles is null || !dto.Detalles.Any())
                return BadRequest("Agrega al menos un documento al pago");

            if (dto.CuentasBancariasId is null)
                return BadRequest("La cuenta bancaria es requerida");

            if (dto.FormadePagoId is null)
                return BadRequest("La forma de pago es requerida");

            if (dto.MonedaId is null)
                return BadRequest("La moneda es requerida");

            if (dto.FechaPago is null)
                return BadRequest("La fecha de pago es requerida");

            var cuenta = await context.CuentasBancarias
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.CuentasBancariasId == dto.CuentasBancariasId.Value && x.InquilinoId == inquilinoId);

            if (cuenta is null)
                return BadRequest("La cuenta bancaria seleccionada no existe o no pertenece a la empresa actual");

            if (cuenta.Estado != EstadoCuentaBancaria.Activa)
                return BadRequest("La cuenta bancaria debe estar activa para registrar pagos");

            // Orders and invoice links are loaded in batches up front, so the loop below only does
            // in-memory lookups.
            var ordenIds = dto.Detalles.Select(x => x.OrdenId).Distinct().ToList();
            var facturaOrdenIds = dto.Detalles.Where(x => x.FacturaOrdenId.HasValue).Select(x => x.FacturaOrdenId!.Value).Distinct().ToList();

            var ordenes = await context.Ordenes
                .Include(x => x.Cliente)
                .Include(x => x.Carrito)
                    .ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .Where(x => ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // Links are loaded both by explicit id and by order. facturasPorOrden therefore holds
            // every link of each order, and its count is passed to CalcularPagado.
            var facturasOrden = await context.FacturaOrden
                .Where(x => facturaOrdenIds.Contains(x.FacturaOrdenId) || ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // Invoice XML is fetched only for links named explicitly in the detail lines. Other
            // documents fall back to the order total.
            var comprobantesPorFactura = BuscarXmlFacturas(facturasOrden.Where(x => facturaOrdenIds.Contains(x.FacturaOrdenId)).Select(x => x.FacturaId));
            var facturasPorOrden = facturasOrden.GroupBy(x => x.OrdenId).ToDictionary(x => x.Key, x => x.ToList());
            var detalles = new List<DetallePago>();

            foreach (var detalle in dto.Detalles)
            {
                if (detalle.ImportePagado <= 0)
                    return BadRequest("Cada importe pagado debe ser mayor a cero");

                // A Guid.Empty order id marks a line tied to no document. It keeps only its amount
                // and skips the ownership and balance checks.
                if (detalle.OrdenId == Guid.Empty)
                {
                    detalles.Add(new DetallePago
                    {
                        OrdenId = null,
                        FacturaOrdenId = null,
                        ImportePagado = detalle.ImportePagado,
                    });
                    continue;
                }

                var orden = ordenes.FirstOrDefault(x => x.OrdenId == detalle.OrdenId);
                // The order must belong to the tenant, be accepted and not be cancelled. A missing
                // order is rejected with the same message.
                if (orden is null || orden.InquilinoId != inquilinoId || orden.Cancelada || !orden.Aceptada)
                    return BadRequest("Uno de los documentos seleccionados no es válido para pago");

                if (orden.ClienteId != pago.ClienteId)
                    return BadRequest("Todos los documentos del pago deben pertenecer al mismo cliente");

                // An order with no invoice links gets an empty list, so it reports a link count of
                // zero.
                if (!facturasPorOrden.TryGetValue(orden.OrdenId, out var facturas))
                    facturas = [];

                FacturaOrden? facturaOrden = null;
                if (detalle.FacturaOrdenId.HasValue)
                {
                    // The search runs only within this order's links, so a FacturaOrdenId that
                    // belongs to a different order is rejected.
                    facturaOrden = facturas.FirstOrDefault(x => x.FacturaOrdenId == detalle.FacturaOrdenId.Value);
                    if (facturaOrden is null)
                        return BadRequest("La relación factura-orden seleccionada no existe");
                }

                Comprobante? comprobante = null;
                if (facturaOrden is not null)
                    comprobantesPorFactura.TryGetValue(facturaOrden.FacturaId, out comprobante);

                // The document amount is the invoice XML total when it is available, and otherwise
                // the order total converted to decimal.
                var importeDocumento = comprobante?.Total ?? Convert.ToDecimal(orden.Total);
                var pagadoDocumento = CalcularPagado(orden, detalle.FacturaOrdenId, facturas.Count, id);
                var saldoDocumento = importeDocumento - pagadoDocumento;

                // A tolerance of 0.01 applies. With a balance of 500.00, a payment of 500.01 is
                // accepted and 500.02 is rejected.
                if (detalle.ImportePagado > saldoDocumento + 0.01m)
                    return BadRequest($"El importe excede el saldo pendiente de la orden {orden.FolioOrden}");

                detalles.Add(new DetallePago
                {
                    OrdenId = orden.OrdenId,
                    FacturaOrdenId = detalle.FacturaOrdenId,
                    ImportePagado = detalle.ImportePagado,
                });
            }

            // Every validation return happens before this point, so a rejected request leaves the
            // stored lines untouched. The old lines are removed and the new list is written in one
            // SaveChangesAsync.
            context.DetallePago.RemoveRange(pago.DetalledePagos);
            pago.FechaPago = dto.FechaPago.Value;
            pago.BancosId = dto.BancosId;
            pago.CuentasBancariasId = dto.CuentasBancariasId;
            pago.FormadePagoId = dto.FormadePagoId;
            pago.MonedaId = dto.MonedaId;
            pago.ModalidaddePago = dto.ModalidaddePago;
            pago.Comentarios = dto.Comentarios;
            pago.DetalledePagos = detalles;
            await context.SaveChangesAsync();

            // Accounting sync runs after the save, using the stored payment id.
            await SincronizarPagoContabilidad(inquilinoId, pago.PagoId);

            return NoContent();
        }

        /// <summary>
        /// The body is a full Pago graph. Its nested objects are reduced to foreign keys before it
        /// is added.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Pago pago)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

            var usercontodo = context.Users.Where(x=>x.Id==user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino is null)
                return BadRequest("Este usuario no pertenece a ninguna empresa");

            var errorPoliza = await polizas.ErrorDeConfiguracionAsync(usercontodo.Inquilino.InquilinoId);
            if (errorPoliza is not null)
                return BadRequest(errorPoliza);

            // Folios are handed out per tenant for the payments concept. With no folio configured
            // the request fails.
            var siguienteFolio = await folios.SiguienteDesdeConceptoAsync(usercontodo.Inquilino.InquilinoId, TipoDeConcepto.FolioPagos);
            if (siguienteFolio is null)
                return BadRequest("No está configurado el folio de pagos");

            pago.FolioPago = siguienteFolio.Value;
            // Each navigation object is swapped for its id and nulled, so context.Add does not
            // track those related objects as new rows.
            pago.FormadePagoId = pago.FormadePago.FormadePagoId;
            pago.FormadePago = null;
            pago.BancosId = pago.Bancos.BancosId;
            pago.Bancos = null;
            pago.MonedaId = pago.Moneda.MonedaId;
            pago.Moneda = null;

            var cliente = await context.Clientes
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ClienteId == pago.ClienteId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (cliente is null)
                return BadRequest("El cliente del pago no existe o no pertenece a esta empresa");

            // Payments to a supplier get effect haber, and every other client type gets debe.
            pago.EfectoDelPago = cliente.ClienteProveedor == ClienteProveedor.Proveedor
                ? EfectoDelPago.haber
                : EfectoDelPago.debe;
            pago.Cliente = null;

            if (pago.CuentasBancarias is null)
                return BadRequest("La cuenta bancaria es requerida");

            var cuentaId = pago.CuentasBancarias.CuentasBancariasId;
            var cuenta = await context.CuentasBancarias
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.CuentasBancariasId == cuentaId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (cuenta is null)
                return BadRequest("La cuenta bancaria seleccionada no existe o no pertenece a la empresa actual");

            if (cuenta.Estado != EstadoCuentaBancaria.Activa)
                return BadRequest("La cuenta bancaria debe estar activa para registrar pagos");

            pago.CuentasBancariasId = cuentaId;
            pago.CuentasBancarias = null;

            // Detail lines get the same flattening for their order and contract order.
            foreach (var detalle in pago.DetalledePagos)
            {
                if (detalle.Orden is not null)
                {
                    detalle.OrdenId = detalle.Orden.OrdenId;
                    detalle.Orden = null;
                }

                if (detalle.OrdenParaContrato is not null)
                {
                    detalle.OrdenParaContratoId = detalle.OrdenParaContrato.OrdenParaContratoId;
                    detalle.OrdenParaContrato = null;
                }
            }

            var inquilinoPagoId = usercontodo.Inquilino.InquilinoId;
            // Only non-empty order ids are checked. Lines without an order pass through as they
            // are.
            var ordenIdsPago = pago.DetalledePagos
                .Where(x => x.OrdenId.HasValue && x.OrdenId.Value != Guid.Empty)
                .Select(x => x.OrdenId!.Value)
                .Distinct()
                .ToList();

            if (ordenIdsPago.Count > 0)
            {
                // The ids are distinct, so equal counts mean every id is an order of this tenant.
                // For example, three ids with two matches returns 400.
                var ordenesDeLaEmpresa = await context.Ordenes
                    .CountAsync(x => ordenIdsPago.Contains(x.OrdenId) && x.InquilinoId == inquilinoPagoId);

                if (ordenesDeLaEmpresa != ordenIdsPago.Count)
                    return BadRequest("Uno de los documentos seleccionados no es válido para pago");
            }

            context.Add(pago);
            await context.SaveChangesAsync();

            await SincronizarPagoContabilidad(usercontodo.Inquilino.InquilinoId, pago.PagoId);

            return pago.PagoId;
        }

        [HttpGet("reporte-adeudo")]
        public async Task<ActionResult<ReporteAdeudoClienteDTO>> GetReporteAdeudo(
            [FromQuery] Guid clienteId,
            [FromQuery] bool todasLasEmpresas = false,
            [FromQuery] int? dias = null)
        {
            // A non-null error from the builder is returned unchanged, and otherwise the report is
            // returned.
            var (reporte, error) = await ConstruirReporteAdeudo(clienteId, todasLasEmpresas, dias);
            if (error is not null)
                return error;

            return reporte;
        }

        [HttpGet("reporte-adeudo/pdf")]
        public async Task<IActionResult> GetReporteAdeudoPdf(
            [FromQuery] Guid clienteId,
            [FromQuery] bool todasLasEmpresas = false,
            [FromQuery] int? dias = null)
        {
            var (reporte, error) = await ConstruirReporteAdeudo(clienteId, todasLasEmpresas, dias);
            if (error is not null)
                return error;

            var report = new PDF_ReporteAdeudo();
            // The PDF bytes come from the same report object that the JSON endpoint returns.
            var byteArray = report.Report(reporte);
            // The file name uses the server's local date in yyyyMMdd format.
            var fileName = $"reporte-adeudo-{DateTime.Now:yyyyMMdd}.pdf";
            return File(byteArray, "application/pdf", fileName);
        }

    }
}
