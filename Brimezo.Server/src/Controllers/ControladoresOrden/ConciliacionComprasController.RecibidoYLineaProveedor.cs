/*
 * Supports purchase reconciliation with two helpers that share no state. One sums the received
 * quantities per product for a tenant's order, using only non-cancelled transactions of one
 * operation type. The other turns an incoming invoice line into a new numbered entity.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class ConciliacionComprasController : ControllerBase
{
    /// <summary>
    /// Cantidades ya recepcionadas ACTIVAS (no canceladas) por producto de la orden.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> RecibidoActivoPorProductoAsync(
        Guid ordenId, Guid inquilinoId,
        TipoDeOperacion operacion = TipoDeOperacion.RecepcionPorFactura)
    {
        // Flattens the detail lines of matching transactions, then groups and sums them per
        // product. Products with no active receipt get no key, so a missing key means nothing
        // received.
        return await context.TransaccionArticulos.AsNoTracking()
            .Where(x => x.OrdenId == ordenId && x.InquilinoId == inquilinoId
                && x.TipoDeOperacion == operacion && !x.Cancelada)
            .SelectMany(x => x.DetalleDeTransaccionArticulos)
            .GroupBy(x => x.ProductoId)
            .Select(x => new { ProductoId = x.Key, Cantidad = x.Sum(y => y.Cantidad) })
            .ToDictionaryAsync(x => x.ProductoId, x => x.Cantidad);
    }

    private static FacturaProveedorLinea CrearLineaProveedor(
        RegistrarFacturaProveedorLineaDTO linea,
        List<Guid> ordenIds,
        int indice)
    {
        // The line number is one-based from indice. OrdenId falls back to the single order only
        // when exactly one is given, otherwise null. A non-positive Total is recomputed, e.g. 3 ×
        // 10 + 6 tax = 36.
        return new FacturaProveedorLinea
        {
            FacturaProveedorLineaId = Guid.NewGuid(),
            OrdenId = linea.OrdenId ?? (ordenIds.Count == 1 ? ordenIds[0] : null),
            TransaccionRecepcionId = linea.TransaccionRecepcionId,
            ProductoId = linea.ProductoId,
            NumeroLinea = indice + 1,
            Descripcion = linea.Descripcion?.Trim(),
            Cantidad = linea.Cantidad,
            PrecioUnitario = linea.PrecioUnitario,
            ImporteImpuestos = linea.ImporteImpuestos,
            Total = linea.Total > 0 ? linea.Total : linea.Cantidad * linea.PrecioUnitario + linea.ImporteImpuestos
        };
    }
}
