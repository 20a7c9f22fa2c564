/*
 * Handles the "crear" POST endpoint, which records one payment from a single customer or supplier
 * against one or more orders, each optionally tied to a specific invoice-order link. It resolves
 * the signed-in user's tenant, rejects missing header fields, and confirms that the customer and
 * the bank account belong to that tenant. It then loads the orders and invoice links in bulk and
 * checks each detail line against its document's outstanding balance, using the invoice XML total
 * when one is found. Only after every line passes does it check the accounting configuration,
 * obtain the next folio, save the payment and call SincronizarPagoContabilidad, so a failed check
 * leaves nothing saved.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        [HttpPost("crear")]
        public async Task<ActionResult<Guid>> CrearPago(CrearPagoDTO dto)
        {
            var usuario = await _userManager.GetUserAsync(HttpContext.User);
            if (usuario == null)
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            // The user is read again through the context so that Inquilino is loaded, since every
            // later query is scoped by its InquilinoId.
            var user = await context.Users.Include(x => x.Inquilino).Where(x => x.Id == usuario.Id).FirstOrDefaultAsync();
            if (user?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa");

            // An empty or null detail list is rejected before any order or invoice data is
            // queried.
            if (dto.Detalles == null || !dto.Detalles.Any())
                return BadRequest("Agrega al menos un documento al pago");

            if (!dto.CuentasBancariasId.HasValue)
                return BadRequest("La cuenta bancaria es requerida");

            if (!dto.FormadePagoId.HasValue)
                return BadRequest("La forma de pago es requerida");

            if (!dto.MonedaId.HasValue)
                return BadRequest("La moneda es requerida");

            if (!dto.FechaPago.HasValue)
                return BadRequest("La fecha de pago es requerida");

            var inquilinoId = user.Inquilino.InquilinoId;
            // The customer must belong to the current tenant, and its ClienteProveedor value later
            // decides the payment's EfectoDelPago.
            var cliente = await context.Clientes
                .Where(x => x.ClienteId == dto.ClienteId)
                .Where(x => x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();
            if (cliente == null)
                return BadRequest("El cliente del pago no pertenece a la empresa actual");

            var cuenta = await context.CuentasBancarias
                .AsNoTracking()
                .Where(x => x.CuentasBancariasId == dto.CuentasBancariasId.Value)
                .Where(x => x.InquilinoId == inquilinoId)
                .FirstOrDefaultAsync();

            if (cuenta == null)
                return BadRequest("La cuenta bancaria seleccionada no existe o no pertenece a la empresa actual");

            // Only accounts in the Activa state can receive payments.
            if (cuenta.Estado != EstadoCuentaBancaria.Activa)
                return BadRequest("La cuenta bancaria debe estar activa para registrar pagos");

            // Distinct is applied because several detail lines may point at the same order, for
            // example one line per invoice of that order.
            var ordenIds = dto.Detalles
                .Select(x => x.OrdenId)
                .Distinct()
                .ToList();

            var facturaOrdenIds = dto.Detalles
                .Where(x => x.FacturaOrdenId.HasValue)
                .Select(x => x.FacturaOrdenId!.Value)
                .Distinct()
                .ToList();

            // This query is not filtered by tenant, so the loop rejects any order whose
            // InquilinoId differs from the current tenant's.
            var ordenes = await context.Ordenes
                .Include(x => x.Cliente)
                .Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .Where(x => ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // Every link of every order in the payment is loaded, not only the selected ones, so
            // that relacionesOrden.Count passed to CalcularPagado counts all invoices of the
            // order.
            var relaciones = await context.FacturaOrden
                .Where(x => facturaOrdenIds.Contains(x.FacturaOrdenId) || ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // Invoice XML is looked up only for links the request selected explicitly.
            var xmlsPorFactura = BuscarXmlFacturas(relaciones
                .Where(x => facturaOrdenIds.Contains(x.FacturaOrdenId))
                .Select(x => x.FacturaId));

            var relacionesPorOrden = relaciones
                .GroupBy(x => x.OrdenId)
                .ToDictionary(x => x.Key, x => x.ToList());

            var detalles = new List<DetallePago>();
            foreach (var detalle in dto.Detalles)
            {
                // Zero and negative amounts are rejected.
                if (detalle.ImportePagado <= 0)
                    return BadRequest("Cada importe pagado debe ser mayor a cero");

                var orden = ordenes.FirstOrDefault(x => x.OrdenId == detalle.OrdenId);
                if (orden == null || orden.InquilinoId != inquilinoId || orden.Cancelada || !orden.Aceptada)
                    return BadRequest("Uno de los documentos seleccionados no es válido para pago");

                if (orden.ClienteId != dto.ClienteId)
                    return BadRequest("Todos los documentos del pago deben pertenecer al mismo cliente");

                // An order with no invoice links gets an empty list, so CalcularPagado receives a
                // count of 0.
                if (!relacionesPorOrden.TryGetValue(orden.OrdenId, out var relacionesOrden))
                    relacionesOrden = new List<FacturaOrden>();

                FacturaOrden? relacion = null;
                if (detalle.FacturaOrdenId != null)
                {
                    // The selected link must belong to this same order, so a FacturaOrdenId taken
                    // from another order fails here.
                    relacion = relacionesOrden.FirstOrDefault(x => x.FacturaOrdenId == detalle.FacturaOrdenId.Value);
                    if (relacion == null)
                        return BadRequest("La relación factura-orden seleccionada no existe");
                }

                Comprobante? xml = null;
                if (relacion != null)
                    xmlsPorFactura.TryGetValue(relacion.FacturaId, out xml);

                // The invoice XML total is used when a link was selected and its XML was found;
                // otherwise the order total is used. For example, a total of 1160 with 400 already
                // paid leaves a balance of 760, so a line of 800 is rejected.
                decimal documento = xml?.Total ?? Convert.ToDecimal(orden.Total);
                decimal pagado = CalcularPagado(orden, detalle.FacturaOrdenId, relacionesOrden.Count);
                decimal saldo = documento - pagado;
                if (detalle.ImportePagado > saldo)
                    return BadRequest($"El importe excede el saldo pendiente de la orden {orden.FolioOrden}");

                detalles.Add(new DetallePago
                {
                    OrdenId = orden.OrdenId,
                    FacturaOrdenId = detalle.FacturaOrdenId,
                    ImportePagado = detalle.ImportePagado
                });
            }

            // The accounting configuration is checked only after every line has passed validation,
            // and before a folio is taken.
            var errorPagoPoliza = await polizas.ErrorDeConfiguracionAsync(inquilinoId);
            if (errorPagoPoliza != null)
                return BadRequest(errorPagoPoliza);

            // A null folio means that no folio is configured for the FolioPagos concept.
            int? folio = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.FolioPagos);
            if (!folio.HasValue)
                return BadRequest("No está configurado el folio de pagos");

            var mov = new Pago
            {
                FechaPago = dto.FechaPago!.Value,
                FolioPago = folio.Value,
                ClienteId = dto.ClienteId,
                BancosId = dto.BancosId ?? cuenta.BancosId,
                CuentasBancariasId = dto.CuentasBancariasId,
                FormadePagoId = dto.FormadePagoId,
                MonedaId = dto.MonedaId,
                ModalidaddePago = dto.ModalidaddePago,
                Comentarios = dto.Comentarios,
                EfectoDelPago = cliente.ClienteProveedor == ClienteProveedor.Proveedor
                    ? EfectoDelPago.haber
                    : EfectoDelPago.debe,
                DetalledePagos = detalles
            };
            context.Pagos.Add(mov);
            await context.SaveChangesAsync();
            // Accounting is synchronized after SaveChangesAsync because it needs the PagoId
            // generated by that save.
            await SincronizarPagoContabilidad(inquilinoId, mov.PagoId);

            return mov.PagoId;
        }
    }
}
