/*
 * Registers a supplier invoice for a company's pending purchase orders through one POST endpoint.
 * A repeated idempotency key returns the invoice already saved. Otherwise the endpoint checks the
 * supplier, the orders, the optional electronic invoice (CFDI) and its UUID, the receipts, the
 * products and the lines, all scoped to the tenant in sesion.Item1. It then saves the invoice,
 * moves each order from Pendiente to Facturada with an audit entry, and commits everything in one
 * transaction. Only after a successful commit does RecalcularInterno run the match for each order.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    [HttpPost("registrar")]
    [HttpPost("facturas")]
    public async Task<ActionResult<Guid>> Registrar(RegistrarFacturaProveedorDTO dto)
    {
        var sesion = await ObtenerSesion();
        var recalcular = false;
        // A repeated request with the same tenant and idempotency key gets the earlier invoice id
        // back rather than an error, so retries never create a second invoice.
        var facturaDuplicada = await context.FacturasProveedor.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == sesion.Item1 && x.IdempotencyKey == dto.IdempotencyKey);
        if (facturaDuplicada is not null) return facturaDuplicada.FacturaProveedorId;
        if (!string.IsNullOrWhiteSpace(dto.UuidCfdi) && !Guid.TryParse(dto.UuidCfdi, out _)) return BadRequest("El UUID del CFDI no es válido.");
        string? uuid = NormalizarUuid(dto.UuidCfdi);
        var proveedor = await context.Clientes.AsNoTracking().FirstOrDefaultAsync(x => x.ClienteId == dto.ProveedorClienteId && x.InquilinoId == sesion.Item1 && x.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Proveedor);
        if (proveedor is null) return BadRequest("El proveedor no existe en esta empresa.");

        var ordenIds = dto.OrdenIds.Distinct().ToList();
        var ordenes = await context.Ordenes.Include(x => x.Cliente).Where(x => ordenIds.Contains(x.OrdenId) && x.InquilinoId == sesion.Item1).ToListAsync();
        // The orders are loaded with tracking so that their state change below is saved. The count
        // check rejects ids that don't exist or belong to another tenant: three distinct ids with
        // only two found gives 2 != 3.
        if (ordenes.Count != ordenIds.Count || ordenes.Any(x => x.Cancelada || x.ClienteId != dto.ProveedorClienteId || x.EstadoFinancieroCompra != EstadoFinancieroCompra.PendienteFactura)) return BadRequest("Las órdenes deben ser compras vigentes del mismo proveedor.");

        if (dto.CfdiComprobanteId.HasValue)
        {
            var cfdi = await context.CFDImetadata.AsNoTracking().FirstOrDefaultAsync(x => x.ComprobanteId == dto.CfdiComprobanteId.Value);
            var rfcEmpresa = await context.Conceptos.AsNoTracking().Where(x => x.InquilinoId == sesion.Item1 && x.Tipo == TipoDeConcepto.RFC_EMISOR).Select(x => x.Valor).FirstOrDefaultAsync();
            // && binds tighter than ||, so a match needs either a non-empty purchase order id on
            // the CFDI that is among the selected orders, or a non-blank supplier RFC that equals
            // the issuer RFC and a receiver RFC that equals the company's RFC, all normalized.
            var coincide = cfdi is not null && (ordenIds.Contains(cfdi.OrdenCompraId ?? Guid.Empty) || !string.IsNullOrWhiteSpace(proveedor.Rfc) && NormalizarRfc(cfdi.RFCEmisor) == NormalizarRfc(proveedor.Rfc) && NormalizarRfc(cfdi.RFCReceptor) == NormalizarRfc(rfcEmpresa));
            if (cfdi is null || cfdi.Cancelada || cfdi.TipoDeComprobante != "I" || cfdi.OrdenVentaId.GetValueOrDefault() != Guid.Empty || !coincide) return BadRequest("El CFDI no es un comprobante de ingreso vigente asociado a estas compras.");
            var cfdiUuid = cfdi.ComprobanteId.ToString().ToUpperInvariant();
            // A UUID given by the caller must equal the CFDI's id in upper case. When a CFDI is
            // selected, its id always becomes the stored UUID.
            if (uuid != null && uuid != cfdiUuid) return BadRequest("El UUID indicado no coincide con el CFDI seleccionado.");
            uuid = cfdiUuid;
        }
        // Duplicate UUIDs within a tenant are rejected with 409 and the existing folio. This check
        // runs even when the UUID came only from the request.
        if (uuid != null && await context.FacturasProveedor.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == sesion.Item1 && x.UuidCfdi == uuid) is { } duplicada) return Conflict($"El CFDI {uuid} ya está registrado como factura {duplicada.Folio}.");

        var recepcionIds = (dto.RecepcionIds ?? new()).Distinct().ToList();
        var recepciones = new Dictionary<Guid, Guid>();
        if (recepcionIds.Count > 0)
        {
            // A receipt qualifies only if it belongs to the tenant, is not cancelled, has
            // TipoDeOperacion RecepcionPorFactura and is linked to one of the selected orders. The
            // dictionary maps each receipt to its order for the per-line check below.
            recepciones = await context.TransaccionArticulos.Where(x => recepcionIds.Contains(x.TransaccionArticulosId) && x.InquilinoId == sesion.Item1 && x.OrdenId.HasValue && ordenIds.Contains(x.OrdenId.Value) && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura && !x.Cancelada).ToDictionaryAsync(x => x.TransaccionArticulosId, x => x.OrdenId!.Value);
            if (recepciones.Count != recepcionIds.Count) return BadRequest("Una o más recepciones no pertenecen a las órdenes seleccionadas.");
        }
        var productos = dto.Lineas.Where(x => x.ProductoId.HasValue).Select(x => x.ProductoId!.Value).Distinct().ToList();
        var productosValidos = await context.Productos.CountAsync(x => productos.Contains(x.ProductoId) && x.InquilinoId == sesion.Item1);
        // Product ids are counted after Distinct, so several lines naming the same product are
        // checked once.
        if (productosValidos != productos.Count) return BadRequest("Una o más líneas contienen productos de otra empresa.");
        foreach (var linea in dto.Lineas)
        {
            if (ordenIds.Count > 1 && linea.OrdenId == null) return BadRequest("Cada línea de una factura multiórden debe indicar su orden.");
            if (linea.OrdenId != null && !ordenIds.Contains(linea.OrdenId.Value)) return BadRequest("Una línea referencia una orden no vinculada.");
            if (linea.TransaccionRecepcionId != null && !recepcionIds.Contains(linea.TransaccionRecepcionId.Value)) return BadRequest("Una línea referencia una recepción no vinculada.");
            if (linea.OrdenId != null && linea.TransaccionRecepcionId != null && recepciones.GetValueOrDefault(linea.TransaccionRecepcionId.Value) != linea.OrdenId.Value) return BadRequest("La recepción de una línea no pertenece a la orden indicada.");
        }

        // Disposing the transaction without CommitAsync rolls it back. An exception in
        // SaveChangesAsync therefore leaves neither the invoice nor the order changes stored.
        // The retrying execution strategy set in Startup refuses a transaction opened directly, so it runs through TransaccionResiliente.
        var respuesta = await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, async tx => {
        // Lines keep the request order and get Orden_linea numbers starting at 1. FechaRecepcion
        // uses the server's local clock.
        var factura = new FacturaProveedor
        {
            FacturaProveedorId = Guid.NewGuid(),
            InquilinoId = sesion.Item1,
            ProveedorClienteId = dto.ProveedorClienteId,
            CfdiComprobanteId = dto.CfdiComprobanteId,
            UuidCfdi = uuid,
            Serie = dto.Serie?.Trim(),
            Folio = dto.Folio.Trim(),
            FechaEmision = dto.FechaEmision,
            FechaRecepcion = DateTime.Now,
            FechaVencimiento = dto.FechaVencimiento,
            Subtotal = dto.Subtotal,
            Impuestos = dto.Impuestos,
            Total = dto.Total,
            Estado = EstadoFacturaProveedor.Registrada,
            IdempotencyKey = dto.IdempotencyKey,
            CreadaPorId = sesion.Item2,
            Ordenes = ordenIds.Select(id => new FacturaProveedorOrden { OrdenId = id }).ToList(),
            Recepciones = recepcionIds.Select(id => new FacturaProveedorRecepcion { TransaccionArticulosId = id }).ToList(),
            Lineas = dto.Lineas.Select((l, i) => CrearLineaProveedor(l, ordenIds, i)).ToList()
        };
        context.FacturasProveedor.Add(factura);
        foreach (var orden in ordenes)
        {
            orden.EstadoFinancieroCompra = EstadoFinancieroCompra.ListaParaPagar;
            // Each audit entry records the Pendiente to Facturada move and links the new invoice
            // id. It is written in the same save as the invoice.
            AgregarAuditoria(sesion, orden.OrdenId, TipoAccionAuditoriaCompra.FacturaRegistrada, EstadoFinancieroCompra.PendienteFactura.ToString(), EstadoFinancieroCompra.ListaParaPagar.ToString(), $"Factura de proveedor {factura.Serie}{factura.Folio} registrada.", factura.FacturaProveedorId);
        }
        await context.SaveChangesAsync();
        await tx.CommitAsync();
        recalcular = true;
        return factura.FacturaProveedorId;
        });

        // Runs after the transactional call has returned, once for each distinct order id.
        if (recalcular)
        {
            foreach (var ordenId in ordenIds)
            {
                await RecalcularInterno(ordenId, sesion, devolverDetalle: false);
            }
        }
        return respuesta;
    }
}
