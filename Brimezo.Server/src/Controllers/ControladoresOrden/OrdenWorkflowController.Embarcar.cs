/*
 * Ships a packed customer order. It checks the order, rejects a carrier and tracking number pair
 * already in use, and builds shipment lines from active stock reservations or, when the order has
 * none, from earlier stock exits not yet tied to a shipment. It then saves the shipment, records
 * the sale or links those exits, and moves the order to shipped or partly shipped. Every write
 * runs inside one database transaction, so a failure leaves nothing partly saved.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenWorkflowController : ControllerBase
    {
        [HttpPost("embarcar")]
        public async Task<ActionResult<EmbarcarOrdenResultadoDTO>> Embarcar(
            Guid ordenId,
            [FromBody] EmbarcarOrdenDTO dto)
        {
            var sesion = await ObtenerSesion();
            // An early return disposes this transaction without committing it, so nothing written
            // before that point is kept.
            // The retrying execution strategy set in Startup refuses a transaction opened directly, so it runs through TransaccionResiliente.
            return await Helpers.TransaccionResiliente.EjecutarAsync<ActionResult<EmbarcarOrdenResultadoDTO>>(context, async tx => {
            // Matching InquilinoId to sesion.Item1 means another tenant's order gets NotFound, not
            // an error that would reveal the order exists.
            var orden = await context.Ordenes
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.Item1);
            if (orden == null) return NotFound();
            if (orden.Cliente == null || orden.Cliente.ClienteProveedor != ClienteProveedor.Cliente)
                return BadRequest("Las órdenes de proveedores no generan embarques de venta.");
            // Embarque_Parcial is accepted so that an order shipped in part can take further
            // shipments.
            if (orden.EstadoCumplimiento != EstadoCumplimientoOrden.Empacada
                && orden.EstadoCumplimiento != EstadoCumplimientoOrden.ParcialmenteEnviada)
                return BadRequest("La orden debe estar empacada antes de embarcarse.");

            // The trimmed values are used both for the duplicate check and for the stored
            // shipment, so the comparison matches stored data.
            var transportista = dto.Transportista.Trim();
            var numeroGuia = dto.NumeroGuia.Trim();
            // The check covers only this order and skips cancelled shipments, so a cancelled
            // tracking number can be registered again.
            var guiaYaExiste = await context.EnviosOrden.AnyAsync(x =>
                x.OrdenId == ordenId
                && x.Estado != EstadoEnvioOrden.Cancelado
                && x.Transportista == transportista
                && x.NumeroGuia == numeroGuia);
            if (guiaYaExiste) return BadRequest("Esta guía ya fue registrada para la orden.");

            // Ordering by date and then by id gives a fixed oldest-first order for taking
            // quantities from reservations below.
            var reservas = await context.ReservasInventarioOrden.AsNoTracking()
                .Where(x => x.OrdenId == ordenId && x.Estado == EstadoReservaInventario.Activa)
                .OrderBy(x => x.FechaReserva)
                .ThenBy(x => x.ReservaInventarioOrdenId)
                .ToListAsync();
            // Earlier exits are loaded only when there are no reservations. They are tracked so
            // that setting EnvioOrdenId later is saved.
            var salidasSinEmbarque = reservas.Count > 0
                ? null
                : await context.TransaccionArticulos
                    .Include(x => x.DetalleDeTransaccionArticulos)
                    .Where(x => x.OrdenId == ordenId
                        && x.EnvioOrdenId == null
                        && x.TipoDeOperacion == TipoDeOperacion.Venta
                        && !x.Cancelada)
                    .ToListAsync();
            // The reservation branch leaves this null. The empty list lets the later code loop
            // over it safely.
            salidasSinEmbarque ??= [];
            if (reservas.Count == 0 && salidasSinEmbarque.Count == 0)
                return BadRequest("La orden no tiene reservas ni una salida histórica para embarcar.");

            var cantidadesPorReserva = new Dictionary<Guid, decimal>();
            decimal cantidadPendiente;
            List<EnvioOrdenLinea> lineas;
            if (reservas.Count > 0)
            {
                // Lines the client sends for the same item are summed. With no lines sent, the
                // whole reserved quantity of each item is shipped.
                var solicitadas = dto.Lineas?.Count > 0
                    ? dto.Lineas.GroupBy(x => x.ArticuloCarritoId)
                        .Select(x => new EmbarcarOrdenLineaDTO { ArticuloCarritoId = x.Key, Cantidad = x.Sum(r => r.Cantidad) }).ToList()
                    : reservas.GroupBy(x => x.ArticuloCarritoId)
                        .Select(x => new EmbarcarOrdenLineaDTO { ArticuloCarritoId = x.Key, Cantidad = x.Sum(r => r.Cantidad) }).ToList();
                if (solicitadas.Count == 0 || solicitadas.Any(x => x.Cantidad <= 0m))
                    return BadRequest("Selecciona al menos una cantidad válida para embarcar.");

                foreach (var solicitada in solicitadas)
                {
                    var candidatas = reservas.Where(x => x.ArticuloCarritoId == solicitada.ArticuloCarritoId).ToList();
                    if (candidatas.Count == 0) return BadRequest("Una línea seleccionada ya no tiene inventario reservado.");
                    var pendiente = solicitada.Cantidad;
                    // Takes from the oldest reservation first. For example, asking for 7 against
                    // reservations of 5 and 4 gives {r1: 5, r2: 2}.
                    foreach (var reserva in candidatas)
                    {
                        var aplicar = Math.Min(pendiente, reserva.Cantidad);
                        // A plain assignment is enough, because requests are grouped by item and
                        // each reservation belongs to exactly one item.
                        if (aplicar > 0m) cantidadesPorReserva[reserva.ReservaInventarioOrdenId] = aplicar;
                        pendiente -= aplicar;
                        if (pendiente == 0m) break;
                    }
                    // Nothing has been saved yet, so this rejection leaves no changes behind.
                    if (pendiente > 0m) return BadRequest("La cantidad a embarcar excede el inventario reservado.");
                }

                var reservasSeleccionadas = reservas.Where(x => cantidadesPorReserva.ContainsKey(x.ReservaInventarioOrdenId)).ToList();
                // Each line carries the quantity actually taken from its reservations, not the
                // full reserved amount.
                lineas = reservasSeleccionadas
                    .GroupBy(x => new { x.ArticuloCarritoId, x.ProductoId, x.ContenedorId, x.LoteSerialId })
                    .Select(x => new EnvioOrdenLinea { EnvioOrdenLineaId = Guid.NewGuid(), ArticuloCarritoId = x.Key.ArticuloCarritoId, ProductoId = x.Key.ProductoId, ContenedorId = x.Key.ContenedorId, LoteSerialId = x.Key.LoteSerialId, PackingOrdenId = null, Cantidad = x.Sum(r => cantidadesPorReserva[r.ReservaInventarioOrdenId]) }).ToList();
                // The pending amount counts every active reservation on the order. For example, 9
                // reserved and 7 shipped leaves 2, which makes the shipment partial.
                cantidadPendiente = reservas.Sum(x => x.Cantidad) - cantidadesPorReserva.Values.Sum();
            }
            else
            {
                // Details with no ArticuloId, and exits with no container, are dropped. That
                // filter is why the null-forgiving Value reads below cannot fail.
                lineas = salidasSinEmbarque
                    .SelectMany(x => x.DetalleDeTransaccionArticulos.Select(d => new { Transaccion = x, Detalle = d }))
                    .Where(x => x.Detalle.ArticuloId.HasValue && x.Transaccion.ContenedorId.HasValue)
                    .GroupBy(x => new { ArticuloCarritoId = x.Detalle.ArticuloId, x.Detalle.ProductoId, x.Transaccion.ContenedorId, x.Detalle.LoteSerialId })
                    .Select(x => new EnvioOrdenLinea
                    {
                        EnvioOrdenLineaId = Guid.NewGuid(),
                        ArticuloCarritoId = x.Key.ArticuloCarritoId!.Value,
                        ProductoId = x.Key.ProductoId,
                        ContenedorId = x.Key.ContenedorId!.Value,
                        LoteSerialId = x.Key.LoteSerialId,
                        Cantidad = x.Sum(r => r.Detalle.Cantidad)
                    }).ToList();
                // A shipment built from earlier exits always ships everything, so nothing is left
                // pending.
                cantidadPendiente = 0m;
                if (dto.Lineas?.Count > 0)
                {
                    var solicitadas = dto.Lineas.GroupBy(x => x.ArticuloCarritoId)
                        .ToDictionary(x => x.Key, x => x.Sum(r => r.Cantidad));
                    var historicas = lineas.GroupBy(x => x.ArticuloCarritoId)
                        .ToDictionary(x => x.Key, x => x.Sum(r => r.Cantidad));
                    // The client's totals per item must match the earlier exits exactly. For
                    // example, sending 3 where 5 left stock is rejected.
                    if (solicitadas.Count != historicas.Count
                        || solicitadas.Any(x => !historicas.TryGetValue(x.Key, out var cantidad) || cantidad != x.Value))
                        return BadRequest("Las órdenes históricas deben embarcarse completas.");
                }
            }
            // This can happen when every earlier detail was dropped by the filter above.
            if (lineas.Count == 0)
                return BadRequest("No se pudieron reconstruir las líneas del embarque.");

            var envio = new EnvioOrden
            {
                EnvioOrdenId = Guid.NewGuid(), InquilinoId = sesion.Item1, OrdenId = ordenId, Estado = EstadoEnvioOrden.EnTransito, FechaCreacion = DateTime.Now, FechaEnvio = DateTime.Now, Transportista = transportista, NumeroGuia = numeroGuia, Servicio = dto.Servicio?.Trim(), Peso = dto.Peso, Notas = dto.Notas?.Trim(), ArchivoEtiquetaId = dto.ArchivoEtiquetaId, Lineas = lineas
            };
            context.EnviosOrden.Add(envio);
            // The first save writes the shipment inside the open transaction before its id is
            // passed on or set on the exit transactions.
            await context.SaveChangesAsync();
            // In the earlier-exit branch, setting EnvioOrdenId takes these exits out of the
            // EnvioOrdenId == null filter, so a later call cannot ship them again.
            if (reservas.Count > 0)
                await inventario.RegistrarVentaDesdeReservas(ordenId, envio.EnvioOrdenId, sesion.Item2, cantidadesPorReserva);
            else
                foreach (var transaccion in salidasSinEmbarque) transaccion.EnvioOrdenId = envio.EnvioOrdenId;

            var anterior = orden.EstadoCumplimiento;
            var nuevoEstado = cantidadPendiente > 0m
                ? EstadoCumplimientoOrden.ParcialmenteEnviada
                : EstadoCumplimientoOrden.Enviada;
            // The move from the old state to the new one is checked before the order is changed.
            Brimezo.Shared.Models.Ordenes.FlujoOrden.ValidarTransicion(anterior, nuevoEstado);
            orden.EstadoCumplimiento = nuevoEstado;
            // The ??= keeps the date of the first shipment when later partial shipments follow.
            orden.FechaEnvio ??= envio.FechaEnvio;
            AgregarEvento(orden, sesion.Item2, TipoEventoOrden.Cambio_Estado, anterior, orden.EstadoCumplimiento,
                cantidadPendiente > 0m ? $"Embarque parcial por {envio.Transportista}, guía {envio.NumeroGuia}. Pendiente: {cantidadPendiente:0.####}." : $"Embarcada por {envio.Transportista}, guía {envio.NumeroGuia}.");
            // The second save writes the state change, the event and any linked exits. The commit
            // then makes them visible together with the shipment.
            await context.SaveChangesAsync();
            await tx.CommitAsync();
            return new EmbarcarOrdenResultadoDTO { EnvioOrdenId = envio.EnvioOrdenId, EstadoCumplimiento = orden.EstadoCumplimiento, EsParcial = cantidadPendiente > 0m, CantidadPendiente = cantidadPendiente };
            }, false);
        }
    }
}
