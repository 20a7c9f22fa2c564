/*
 * Links an issued invoice to an accepted order of the caller's company, shows one payment with its
 * documents, and lists a company's latest payments. Every action first resolves the caller's
 * company and then filters data by its InquilinoId. Linking reads the invoice XML, checks its type
 * and the issuer and receiver RFC, saves a FacturaOrden row, syncs the order's accounting and
 * returns the pending balance. A link that already exists is returned without running those checks
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        [HttpPost("vincular-factura-orden")]
        public async Task<ActionResult<DocumentoPendientePagoDTO>> VincularFacturaOrden(VincularFacturaOrdenDTO dto)
        {
            // Guid.Empty counts as missing, so a client that sends default ids gets a 400 before
            // any lookup.
            if (dto == null || dto.FacturaId == Guid.Empty || dto.OrdenId == Guid.Empty)
            {
                return BadRequest("Selecciona una factura y una orden válidas");
            }

            var contextoEmpresa = await ObtenerContextoEmpresaAsync();
            // A non-empty Error means the company could not be resolved, and EsAutorizacion
            // chooses between 401 and 400.
            if (!string.IsNullOrWhiteSpace(contextoEmpresa.Error))
            {
                return contextoEmpresa.EsAutorizacion
                    ? Unauthorized(contextoEmpresa.Error)
                    : BadRequest(contextoEmpresa.Error);
            }

            // The client is needed for the receiver RFC check, and the cart and payment list come
            // with the order that CrearDocumentoPendiente receives.
            var orden = await context.Ordenes
                .Include(x => x.Cliente)
                .Include(x => x.Carrito)
                    .ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId);

            // An order of another company gets the same response as a missing one, so ids from
            // other tenants reveal nothing.
            if (orden == null || orden.InquilinoId != contextoEmpresa.InquilinoId || orden.Cancelada || !orden.Aceptada)
            {
                return BadRequest("La orden seleccionada no es válida para pago");
            }

            // These links are loaded before the new one is added, so the income count below leaves
            // out the invoice being linked.
            var relacionesExistentes = await context.FacturaOrden
                .Where(x => x.OrdenId == orden.OrdenId)
                .ToListAsync();

            var xmlFacturas = BuscarXmlFacturas(relacionesExistentes.Select(x => x.FacturaId));
            var relacionesIngreso = FiltrarRelacionesIngreso(relacionesExistentes, xmlFacturas);

            // The XML is looked up before the existing-link branch because both paths pass it to
            // CrearDocumentoPendiente.
            var xmlFactura = BuscarXmlFactura(dto.FacturaId);
            // Linking the same invoice again skips the XML, type and RFC checks and returns the
            // existing document only while a balance remains.
            var relacionExistente = relacionesExistentes.FirstOrDefault(x => x.FacturaId == dto.FacturaId);
            if (relacionExistente != null)
            {
                var dtoExistente = CrearDocumentoPendiente(orden, relacionExistente, relacionesIngreso.Count, xmlFactura);
                return dtoExistente.Pendiente <= 0
                    ? BadRequest("La factura ya está vinculada y no tiene saldo pendiente")
                    : dtoExistente;
            }

            if (xmlFactura == null)
            {
                return NotFound("No se encontró el XML de la factura seleccionada");
            }

            // Only types "P" and "E" are refused, and any other type goes on to the RFC checks.
            if (xmlFactura.TipoDeComprobante == "P" || xmlFactura.TipoDeComprobante == "E")
            {
                return BadRequest("El comprobante seleccionado no es una factura de ingreso (es complemento de pago o nota de crédito); no se puede vincular como documento de cobro.");
            }

            if (!MismoRfc(xmlFactura.Emisor?.Rfc, contextoEmpresa.RfcEmpresa))
            {
                return BadRequest("La factura seleccionada no fue emitida por la empresa actual");
            }

            if (!MismoRfc(xmlFactura.Receptor?.Rfc, orden.Cliente?.Rfc))
            {
                return BadRequest("La factura seleccionada no corresponde al cliente de la orden");
            }

            var relacion = new FacturaOrden
            {
                FacturaOrdenId = Guid.NewGuid(),
                FacturaId = dto.FacturaId,
                OrdenId = orden.OrdenId,
                Comentarios = dto.Comentarios
            };

            context.FacturaOrden.Add(relacion);

            // Datos de la orden al vincular; el estatus de la orden no se modifica aquí.
            orden.FacturaId ??= dto.FacturaId;
            if (string.IsNullOrWhiteSpace(orden.FacturaFolio))
            {
                orden.FacturaFolio = ObtenerFolioXml(xmlFactura);
            }

            // The new invoice passed the type check, so the income count grows by one. For
            // example, two earlier income links give 3.
            var documento = CrearDocumentoPendiente(orden, relacion, relacionesIngreso.Count + 1, xmlFactura);
            if (documento.Pendiente <= 0)
            {
                return BadRequest("La orden seleccionada no tiene saldo pendiente");
            }

            // Saving first lets SincronizarOrdenContabilidad read the new link from the database.
            await context.SaveChangesAsync();

            await SincronizarOrdenContabilidad(contextoEmpresa.InquilinoId, orden.OrdenId);
            return documento;
        }
        [HttpGet("{id:guid}")]
        public async Task<ActionResult<Pago>> GetById(Guid id)
        {
            var contextoInquilino = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(contextoInquilino.Error))
            {
                return contextoInquilino.EsAutorizacion
                    ? Unauthorized(contextoInquilino.Error)
                    : BadRequest(contextoInquilino.Error);
            }

            // Filtering by the client's InquilinoId makes a payment of another company return 404,
            // the same as a missing id.
            var pago = await context.Pagos
                .AsNoTracking()
                .Where(p => p.PagoId == id)
                .Where(p => p.Cliente.InquilinoId == contextoInquilino.InquilinoId)
                .Include(p => p.Cliente)
                .Include(p => p.Bancos)
                .Include(p => p.CuentasBancarias)
                .Include(p => p.FormadePago)
                .Include(p => p.Moneda)
                .Include(p => p.DetalledePagos)
                    .ThenInclude(d => d.Orden)
                        .ThenInclude(o => o.Carrito)
                .Include(p => p.DetalledePagos)
                    .ThenInclude(d => d.FacturaOrden)
                .FirstOrDefaultAsync();

            if (pago == null) return NotFound();
            // A null detail list is treated as empty, and only details with a FacturaOrden add
            // invoice ids to the single XML lookup.
            var xmlFacturas = BuscarXmlFacturas((pago.DetalledePagos ?? []).Where(d => d.FacturaOrden != null).Select(d => d.FacturaOrden!.FacturaId));
            foreach (var detalle in pago.DetalledePagos ?? [])
            {
                // The query uses AsNoTracking, so these TotalDocumento values fill the response
                // only and are not tracked for saving.
                detalle.TotalDocumento = ObtenerTotalDocumento(detalle, xmlFacturas);
            }

            return pago;
        }

        [HttpGet("ultimas-transacciones")]
        public async Task<ActionResult<List<TransaccionBancariaDTO>>> GetUltimasTransacciones([FromQuery] int cantidad = 10)
        {
            // The company is resolved through the Identity user and its Inquilino rather than the
            // shared helper, so the error messages differ from the other actions.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var userConInquilino = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();

            if (userConInquilino?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna empresa");
            }
            var idInquilino = userConInquilino.Inquilino.InquilinoId;

            // The newest FechaPago comes first, limited to cantidad rows, so the default of 10
            // returns the company's ten latest payments. TotalImporte is summed from ImportePagado
            // inside the same query.
            var ultimos = await context.Pagos
                .AsNoTracking()
                .Where(p => p.Cliente.InquilinoId == idInquilino)
                .Include(p => p.Cliente)
                .Include(p => p.Bancos)
                .Include(p => p.DetalledePagos)
                .OrderByDescending(p => p.FechaPago)
                .Take(cantidad)
                .Select(p => new TransaccionBancariaDTO
                {
                    PagoId = p.PagoId,
                    ClienteNombre = p.Cliente != null ? p.Cliente.Nombre : string.Empty,
                    FolioPago = p.FolioPago,
                    FechaPago = p.FechaPago,
                    Comentarios = p.Comentarios,
                    PagoConfirmado = p.PagoConfirmado,
                    TotalImporte = p.DetalledePagos.Sum(d => d.ImportePagado),
                    CuentasBancariasId = p.CuentasBancariasId,
                    BancoNombre = p.Bancos != null ? p.Bancos.Nombre : string.Empty
                })
                .ToListAsync();

            // When the company has no payments, the response is an empty list rather than 404.
            return ultimos;
        }
    }
}
