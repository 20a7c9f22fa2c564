/*
 * Lists, for one order of the caller's tenant, how much of each cart line can still be shipped.
 * The order is loaded with its customer and cart. Supplier orders and orders outside two
 * fulfilment states are rejected. Three read-only queries build per-key sums: active reservations,
 * shipment lines from shipments that are not cancelled, and older sales, which are read only when
 * the order has no active reservation. Each goods line's ordered quantity is reduced by its
 * matching sums, lines with nothing left are dropped, and the rest are sorted by product name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Services;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Controlador de acciones manuales del empleado sobre una orden ya
    /// cerrada — preparar el embarque (cuánta mercancía se puede mandar).
    /// </summary>
    public partial class OrdenWorkflowController : ControllerBase
    {
        /// <summary>
        /// Devuelve las líneas de artículo del carrito que todavía se pueden
        /// embarcar: <c>Cantidad</c> − reservas activas (aún no enviadas) − envíos ya
        /// registrados. Fundamenta que un embarque no se cuente dos veces.
        /// </summary>
        [HttpGet("preparacion-envio")]
        [ProducesResponseType(typeof(PreparacionEnvioOrdenDTO), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<PreparacionEnvioOrdenDTO>> ObtenerPreparacionEnvio(Guid ordenId)
        {
            // If the session lookup returns an error message, the request stops here with a 400
            // carrying that message.
            var sesion = await this.ObtenerSesion();
            if (sesion.error != null)
                return BadRequest(sesion.error);

            // Filtering by InquilinoId as well as the id means an order that belongs to another
            // tenant returns 404, just like an order that does not exist.
            var orden = await this.context.Ordenes.AsNoTracking()
                .Include(x => x.Cliente)
                .Include(x => x.Carrito)
                .ThenInclude(x => x.Articulos)
                .ThenInclude(x => x.Producto)
                .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);
            if (orden == null)
                return NotFound();

            // An order with no customer loaded is rejected the same way as a supplier order.
            if (orden.Cliente == null || orden.Cliente.ClienteProveedor != ClienteProveedor.Cliente)
                return BadRequest("Las órdenes de proveedores no generan embarques de venta.");

            EstadoCumplimientoOrden[] estadosEmbarcables =
            [
                EstadoCumplimientoOrden.Empacada,
                EstadoCumplimientoOrden.ParcialmenteEnviada
            ];
            // Only Empacada and EnvioParcial pass (the states Embarcar takes), and every other
            // state returns 400.
            if (!estadosEmbarcables.Contains(orden.EstadoCumplimiento))
                return BadRequest("La orden no está disponible para embarque.");

            // Several reservations on one cart line are summed, so reservations of 2 and 3 give 5.
            // Lines with no active reservation have no key and later count as 0.
            var reservadas = await this.context.ReservasInventarioOrden.AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.Estado == EstadoReservaInventario.Activa)
                .GroupBy(x => x.ArticuloCarritoId)
                .Select(x => new { ArticuloCarritoId = x.Key, Cantidad = x.Sum(r => r.Cantidad) })
                .ToDictionaryAsync(x => x.ArticuloCarritoId, x => x.Cantidad);

            // Shipments in every state except Cancelado are subtracted, including shipments that
            // are still in progress.
            var enviadas = await this.context.EnviosOrdenLineas.AsNoTracking()
                .Where(x => x.EnvioOrden.OrdenId == ordenId
                    && x.EnvioOrden.Estado != EstadoEnvioOrden.Cancelado)
                .GroupBy(x => x.ArticuloCarritoId)
                .Select(x => new { ArticuloCarritoId = x.Key, Cantidad = x.Sum(r => r.Cantidad) })
                .ToDictionaryAsync(x => x.ArticuloCarritoId, x => x.Cantidad);

            Dictionary<Guid, decimal> ventasLegadas;
            // Reservations and older sales are never both subtracted: one active reservation
            // anywhere on the order leaves this dictionary empty. Otherwise only non-cancelled
            // transactions of operation type 1 with no EnvioOrdenId count, and only their details
            // that carry an ArticuloId.
            if (reservadas.Count != 0)
                ventasLegadas = new Dictionary<Guid, decimal>();
            else
                ventasLegadas = await this.context.TransaccionArticulos.AsNoTracking()
                    .Where(x => x.OrdenId == ordenId
                        && x.EnvioOrdenId == null
                        && (int)x.TipoDeOperacion == 1
                        && !x.Cancelada)
                    .SelectMany(x => x.DetalleDeTransaccionArticulos)
                    .Where(x => x.ArticuloId.HasValue)
                    .GroupBy(x => x.ArticuloId!.Value)
                    .Select(x => new { ArticuloId = x.Key, Cantidad = x.Sum(d => d.Cantidad) })
                    .ToDictionaryAsync(x => x.ArticuloId, x => x.Cantidad);

            // A missing cart yields an empty list. Service products and lines without a loaded
            // product are skipped.
            var lineas = (orden.Carrito?.Articulos ?? [])
                .Where(x => x.Producto != null && !x.Producto.Es_Servicio)
                .Select(x =>
                {
                    // Shipped and shippable (reserved, or sold before shipments existed) go out
                    // separately; the DTO derives what is pending and what can ship now.
                    var disponible = x.Cantidad
                        - (reservadas.TryGetValue(x.ArticuloCarritoId, out var reservadaActiva) ? reservadaActiva : 0)
                        - (enviadas.TryGetValue(x.ArticuloCarritoId, out var enviada) ? enviada : 0)
                        - (ventasLegadas.TryGetValue(x.ArticuloCarritoId, out var vendidaLegada) ? vendidaLegada : 0);
                    return new LineaPendienteEnvioOrdenDTO
                    {
                        ArticuloCarritoId = x.ArticuloCarritoId,
                        ProductoId = x.ProductoId,
                        ProductoNombre = x.Producto?.Nombre ?? x.Especificacion,
                        Precio = x.PrecioSinImpuestos,
                        PrecioFinal = x.PrecioConImpuestos,
                        CantidadOrdenada = x.Cantidad,
                        CantidadEnviada = enviada,
                        CantidadReservada = reservadaActiva + vendidaLegada
                    };
                })
                .Where(x => x.CantidadPendiente > 0)
                .OrderBy(x => x.ProductoNombre)
                .ToList();

            // If every line is fully covered, the response is still 200 with an empty Lineas list.
            return new PreparacionEnvioOrdenDTO { OrdenId = ordenId, Lineas = lineas };
        }
    }
}
