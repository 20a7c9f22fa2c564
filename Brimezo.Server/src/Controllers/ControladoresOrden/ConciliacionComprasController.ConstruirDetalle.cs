/*
 * Assembles a read-only reconciliation snapshot of one purchase order for one tenant.
 * ObtenerPorOrden loads the order's non-cancelled receipts and returns, its linked supplier
 * invoices, and every reconciliation-related record, with every query filtered by the tenant id.
 * It builds one comparison line per product that appears in the cart, a transaction or an invoice
 * line. It then maps everything into a single ConciliacionCompraDetalleDTO, so the per-product
 * arithmetic decides the header totals. All queries use AsNoTracking, so nothing here is written
 * back to the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class ConciliacionComprasController : ControllerBase
    {
        /// <summary>
        /// Needs orden with its Carrito.Articulos (and their Producto) and Cliente already loaded,
        /// because they are read here and never queried; a missing cart is treated as an empty list
        /// rather than an error.
        /// </summary>
        private async Task<ConciliacionCompraDetalleDTO> ConstruirDetalle(Orden orden, Guid inquilinoId)
        {
            // Receipts (Compra) and returns (CompraDevolucion) are loaded together and split later
            // by TipoDeOperacion; cancelled transactions are excluded, so they never count toward
            // received quantities.
            var transacciones = await context.TransaccionArticulos
                .AsNoTracking()
                .Include(x => x.DetalleDeTransaccionArticulos)
                .ThenInclude(x => x.Producto)
                .Where(x => x.InquilinoId == inquilinoId
                    && x.OrdenId == orden.OrdenId
                    && !x.Cancelada
                    && (x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura || x.TipoDeOperacion == TipoDeOperacion.DevolucionProveedor))
                .ToListAsync();

            // Invoices count when any of their linked orders is this one, so one invoice can
            // appear under several orders; invoices whose Estado casts to 3 are excluded.
            var facturas = await context.FacturasProveedor
                .AsNoTracking()
                .Include(x => x.Lineas)
                .ThenInclude(x => x.Producto)
                .Include(x => x.Ordenes)
                .Where(x => x.InquilinoId == inquilinoId
                    && x.Ordenes.Any(o => o.OrdenId == orden.OrdenId)
                    && (int)x.Estado != 3)
                .ToListAsync();

            // The product set is the union of cart items, transaction details and invoice lines,
            // deduplicated; invoice lines without a ProductoId are left out of the per-product
            // comparison, though their invoice still appears in Facturas.
            var productoIds = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>()).Select(x => x.ProductoId)
                .Concat(transacciones.SelectMany(x => x.DetalleDeTransaccionArticulos).Select(x => x.ProductoId))
                .Concat(facturas.SelectMany(x => x.Lineas).Where(x => x.ProductoId.HasValue).Select(x => x.ProductoId!.Value))
                .Distinct()
                .ToList();

            var lineas = new List<LineaComparacionCompraDTO>();
            // A product present in only one source still gets a line, with zeros for the other
            // sources, which is how unordered receipts or invoiced-only items show up.
            foreach (var productoId in productoIds)
            {
                var ordenadas = (orden.Carrito?.Articulos ?? new List<ArticuloCarrito>()).Where(x => x.ProductoId == productoId).ToList();
                var recibidas = transacciones.Where(x => x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura)
                    .SelectMany(x => x.DetalleDeTransaccionArticulos)
                    .Where(x => x.ProductoId == productoId)
                    .ToList();
                var devueltas = transacciones.Where(x => x.TipoDeOperacion == TipoDeOperacion.DevolucionProveedor)
                    .SelectMany(x => x.DetalleDeTransaccionArticulos)
                    .Where(x => x.ProductoId == productoId)
                    .ToList();
                var facturadas = facturas.SelectMany(x => x.Lineas).Where(x => x.ProductoId == productoId).ToList();

                var cantidadOrdenada = ordenadas.Sum(x => (decimal)x.Cantidad);
                // Received quantity is net of returns: receiving 10 and returning 3 gives 7; if
                // returns exceed receipts the result goes negative and is kept as is.
                var cantidadRecibida = recibidas.Sum(x => x.Cantidad) - devueltas.Sum(x => x.Cantidad);
                var cantidadFacturada = facturadas.Sum(x => x.Cantidad);
                // The cart quantity is multiplied by the pre-tax unit price to get the ordered
                // amount, while Impuestos is summed exactly as stored on each cart line, with no
                // multiplication by quantity.
                var importeOrdenado = ordenadas.Sum(x => x.PrecioSinImpuestos * x.Cantidad);
                var impuestoOrdenado = ordenadas.Sum(x => x.Impuestos);
                // The received amount is valued at each detail's CostoUnitario and netted the same
                // way as the quantity: 10 at 5 minus 3 at 5 gives 35, so PrecioRecibido becomes 35
                // / 7 = 5.
                var importeRecibido = recibidas.Sum(x => x.Cantidad * x.CostoUnitario) - devueltas.Sum(x => x.Cantidad * x.CostoUnitario);
                // The product name is taken from the cart first, then from receipts, then from
                // invoices; each average price is amount divided by quantity and falls back to 0
                // when that quantity is zero, which avoids a division by zero.
                lineas.Add(new LineaComparacionCompraDTO
                {
                    ProductoId = productoId,
                    Producto = ordenadas.FirstOrDefault()?.Producto?.Nombre ?? recibidas.FirstOrDefault()?.Producto?.Nombre ?? facturadas.FirstOrDefault()?.Producto?.Nombre,
                    CantidadOrdenada = cantidadOrdenada,
                    CantidadRecibida = cantidadRecibida,
                    CantidadFacturada = cantidadFacturada,
                    PrecioOrdenado = cantidadOrdenada == 0 ? 0 : importeOrdenado / cantidadOrdenada,
                    PrecioRecibido = cantidadRecibida == 0 ? 0 : importeRecibido / cantidadRecibida,
                    PrecioFacturado = cantidadFacturada == 0 ? 0 : facturadas.Sum(x => x.Cantidad * x.PrecioUnitario) / cantidadFacturada,
                    ImpuestoOrdenado = impuestoOrdenado,
                    ImpuestoFacturado = facturadas.Sum(x => x.ImporteImpuestos),
                    TotalOrdenado = importeOrdenado + impuestoOrdenado,
                    TotalRecibido = importeRecibido,
                    TotalFacturado = facturadas.Sum(x => x.Total)
                });
            }

            // At most one reconciliation record is expected per tenant and order; when none
            // exists, tolerances come from the configuration and Diferencias becomes an empty
            // list.
            var conciliacion = await context.ConciliacionesCompra
                .AsNoTracking()
                .Include(x => x.Diferencias)
                .FirstOrDefaultAsync(x => x.InquilinoId == inquilinoId && x.OrdenId == orden.OrdenId);
            // Payables are matched through the loaded invoice ids, so an order with no qualifying
            // invoices gets no payables and, as a result, no payments.
            var cuentas = await context.CuentasPorPagar
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.FacturaProveedorId != null && facturas.Select(f => f.FacturaProveedorId).Contains(x.FacturaProveedorId.Value))
                .ToListAsync();
            var cuentaIds = cuentas.Select(x => x.CuentasPorPagarId).ToList();
            // Payments are sorted newest first here, and CuentaDto keeps that order when it groups
            // them per payable.
            var pagos = await context.PagosProveedor
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && cuentaIds.Contains(x.CuentasPorPagarId))
                .OrderByDescending(x => x.Fecha)
                .ToListAsync();
            // Audit entries and operational events are each limited to the 100 most recent by
            // Fecha.
            var auditoria = await context.AuditoriasCompra
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.OrdenId == orden.OrdenId)
                .OrderByDescending(x => x.Fecha)
                .Take(100)
                .ToListAsync();
            var eventos = await context.EventosCompraOrden
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.OrdenId == orden.OrdenId)
                .OrderByDescending(x => x.Fecha)
                .Take(100)
                .ToListAsync();
            var configuracion = await ObtenerConfiguracionEntidad(inquilinoId);
            // Only receipt transactions can be lot origins; returns are never used to look up
            // lots.
            var recepcionIds = transacciones.Where(x => x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura).Select(x => x.TransaccionArticulosId).ToList();
            var lotes = await context.LotesSeriales
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId
                    && x.TransaccionOrigenId != null
                    && recepcionIds.Contains(x.TransaccionOrigenId.Value))
                .ToListAsync();
            var loteIds = lotes.Select(x => x.LoteSerialId).ToList();
            // Only stock rows with a positive quantity are kept, so lots that are fully consumed
            // or returned drop out of LotesDisponibles.
            var stockLotes = await context.StockLotes
                .AsNoTracking()
                .Where(x => loteIds.Contains(x.LoteSerialId) && x.Cantidad > 0)
                .ToListAsync();

            // Header totals are sums of the per-product lines, so invoice amounts on lines without
            // a product are not part of TotalFacturado even though those invoices are listed.
            return new ConciliacionCompraDetalleDTO
            {
                OrdenId = orden.OrdenId,
                FolioCotizacion = orden.FolioCotizacion,
                FechaCotizacion = orden.FechaCotizacion,
                FolioOrden = orden.FolioOrden,
                FechaOrden = orden.FechaOrden,
                ProveedorClienteId = orden.ClienteId,
                Proveedor = orden.Cliente?.Nombre,
                EstadoOperativo = orden.EstadoCompra,
                EstadoFinanciero = orden.EstadoFinancieroCompra,
                ToleranciaCantidad = conciliacion?.ToleranciaCantidad ?? configuracion.ToleranciaCantidad,
                ToleranciaMonto = conciliacion?.ToleranciaMonto ?? configuracion.ToleranciaMonto,
                DiasAlertaVencimiento = configuracion.DiasAlertaVencimiento,
                TotalOrdenado = lineas.Sum(x => x.TotalOrdenado),
                TotalRecibido = lineas.Sum(x => x.TotalRecibido),
                TotalFacturado = lineas.Sum(x => x.TotalFacturado),
                SaldoPendiente = cuentas.Sum(x => x.Saldo_Proveedor),
                CuentaPorPagarId = cuentas.Select(x => (Guid?)x.CuentasPorPagarId).FirstOrDefault(),
                CuentasPorPagar = cuentas.Select(x => CuentaDto(x)).ToList(),
                Lineas = lineas.OrderBy(x => x.Producto).ToList(),
                Facturas = facturas.Select(x => new FacturaProveedorResumenDTO
                {
                    FacturaProveedorId = x.FacturaProveedorId,
                    UuidCfdi = x.UuidCfdi,
                    Folio = x.Serie + x.Folio,
                    FechaEmision = x.FechaEmision,
                    FechaVencimiento = x.FechaVencimiento,
                    Subtotal = x.Subtotal,
                    Impuestos = x.Impuestos,
                    Total = x.Total,
                    Estado = x.Estado
                }).ToList(),
                Diferencias = conciliacion?.Diferencias.Select(x => new DiferenciaConciliacionCompraDTO
                {
                    DiferenciaConciliacionCompraId = x.DiferenciaConciliacionCompraId,
                    ProductoId = x.ProductoId,
                    Producto = lineas.FirstOrDefault(l => l.ProductoId == x.ProductoId)?.Producto,
                    Tipo = x.Tipo,
                    Estado = x.Estado,
                    Descripcion = x.Descripcion,
                    CantidadEsperada = x.CantidadEsperada,
                    CantidadReal = x.CantidadReal,
                    MontoEsperado = x.MontoEsperado,
                    MontoReal = x.MontoReal,
                    FechaDecision = x.FechaDecision,
                    UsuarioDecisionId = x.UsuarioDecisionId,
                    ComentarioDecision = x.ComentarioDecision
                }).ToList() ?? new List<DiferenciaConciliacionCompraDTO>(),
                EventosOperativos = eventos.Select(x => new EventoCompraOrdenDTO
                {
                    Tipo = x.Tipo,
                    EstadoAnterior = x.EstadoAnterior,
                    EstadoNuevo = x.EstadoNuevo,
                    Fecha = x.Fecha,
                    UsuarioId = x.UsuarioId,
                    Comentario = x.Comentario,
                    TransaccionArticulosId = x.TransaccionArticulosId
                }).ToList(),
                Auditoria = auditoria.Select(x => new AuditoriaCompraDTO
                {
                    Accion = x.Accion,
                    EstadoAnterior = x.EstadoAnterior,
                    EstadoNuevo = x.EstadoNuevo,
                    Fecha = x.Fecha,
                    UsuarioId = x.UsuarioId,
                    Comentario = x.Comentario
                }).ToList(),
                Recepciones = transacciones.Where(x => x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura).Select(x => new RecepcionVinculableDTO
                {
                    TransaccionArticulosId = x.TransaccionArticulosId,
                    Folio = x.Folio,
                    Fecha = x.Fecha,
                    Total = x.DetalleDeTransaccionArticulos.Sum(d => d.Cantidad * d.CostoUnitario)
                }).ToList(),
                LotesDisponibles = lotes.SelectMany(lote => stockLotes
                    .Where(x => x.LoteSerialId == lote.LoteSerialId)
                    .Select(s => new LoteDisponibleDevolucionDTO
                    {
                        LoteSerialId = lote.LoteSerialId,
                        ProductoId = lote.ProductoId,
                        Codigo = lote.LoteSerialId.ToString("N"),
                        ContenedorId = s.ContenedorId,
                        Disponible = s.Cantidad
                    }))
                    .ToList(),
            };

            // A local function, callable above its declaration, that captures the pagos list
            // loaded earlier, so that load must finish before the DTO is built; each payable gets
            // only the payments whose CuentasPorPagarId matches its own.
            CuentaPorPagarResumenDTO CuentaDto(CuentasPorPagar x) => new()
            {
                CuentasPorPagarId = x.CuentasPorPagarId,
                ProveedorClienteId = x.ProveedorClienteId,
                Importe = x.Importe,
                Saldo = x.Saldo_Proveedor,
                FacturaFolio = facturas.FirstOrDefault(f => f.FacturaProveedorId == x.FacturaProveedorId)?.Folio,
                FechaVencimiento = x.FechaVencimiento,
                Estado = x.Estado,
                Pagos = pagos.Where(p => p.CuentasPorPagarId == x.CuentasPorPagarId).Select(p => new PagoProveedorResumenDTO
                {
                    PagoProveedorId = p.PagoProveedorId,
                    Fecha = p.Fecha,
                    Importe = p.Importe,
                    Referencia = p.Referencia,
                    Comentario = p.Comentario,
                    UsuarioId = p.UsuarioId
                }).ToList()
            };
        }
    }
}
