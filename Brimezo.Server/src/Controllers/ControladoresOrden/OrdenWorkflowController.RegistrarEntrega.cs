/*
 * Marks customer-order shipments as delivered inside a transaction the caller has already opened,
 * either one shipment by id or every shipment in transit. Both paths load the order within the
 * session's tenant, reject supplier orders, set each shipment's state and delivery time, and pass
 * the delivered ids to ActualizarEstadoDespuesDeEntrega. They then save and commit tx, but only on
 * the success path.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Shared.Models.Ordenes;
using System.Linq;

namespace Brimezo.Server.Controllers.ControladoresOrden;

/// <summary>
/// Endpoints de transición de estado y envíos de una orden.
/// </summary>
public partial class OrdenWorkflowController : ControllerBase
{
    /// <summary>
    /// Registra la entrega de un envío en tránsito de la orden, dentro de la
    /// transacción <paramref name="tx"/>. Un envío ya entregado no se vuelve a
    /// registrar.
    /// </summary>
    private async Task<ActionResult> RegistrarEntregaEnvioEnTransaccion(
        Guid ordenId,
        (Guid inquilinoId, string usuarioId, string nombre) sesion,
        Guid envioOrdenId,
        IDbContextTransaction tx)
    {
        var orden = await context.Ordenes
            .Include(x => x.Cliente)
            .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);

        if (orden is null)
            return NotFound();

        // An order whose client did not load, or whose ClienteProveedor is not the default value,
        // is rejected before any shipment is touched.
        if (orden.Cliente is null || orden.Cliente.ClienteProveedor != default)
            return BadRequest("Las órdenes de proveedores registran recepciones, no entregas.");

        var envio = await context.EnviosOrden
            .FirstOrDefaultAsync(x => x.EnvioOrdenId == envioOrdenId && x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);

        if (envio is null)
            return NotFound();

        // An already delivered shipment returns 204 with no changes, so repeating the call
        // succeeds.
        if (envio.Estado == EstadoEnvioOrden.Entregado)
            return NoContent();

        // Any state other than EnTransito is rejected, so a shipment can only move from EnTransito
        // to Entregado.
        if (envio.Estado != EstadoEnvioOrden.EnTransito)
            return BadRequest("El envío no está en tránsito.");

        envio.Estado = EstadoEnvioOrden.Entregado;
        envio.FechaEntrega = DateTime.Now;

        // The summary text is the carrier and the tracking number joined by one space.
        await ActualizarEstadoDespuesDeEntrega(orden, sesion.usuarioId,
            new[] { envio.EnvioOrdenId },
            envio.Transportista + " " + envio.NumeroGuia);

        // Saving happens before the commit, so every change above is written inside tx before tx
        // becomes final.
        await context.SaveChangesAsync();
        await tx.CommitAsync();

        return NoContent();
    }

    /// <summary>
    /// Registra la entrega de todos los envíos en tránsito de la orden, dentro
    /// de la transacción <paramref name="tx"/>.
    /// </summary>
    private async Task<ActionResult> RegistrarEntregaEnviosEnTransaccion(
        Guid ordenId,
        (Guid inquilinoId, string usuarioId, string nombre) sesion,
        IDbContextTransaction tx)
    {
        var orden = await context.Ordenes
            .Include(x => x.Cliente)
            .FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.inquilinoId);

        if (orden is null)
            return NotFound();

        if (orden.Cliente is null || orden.Cliente.ClienteProveedor != default)
            return BadRequest("Las órdenes de proveedores registran recepciones, no entregas.");

        // Only shipments still in EnTransito are loaded, so shipments that are already delivered
        // keep their original FechaEntrega.
        var envios = await context.EnviosOrden
            .Where(x => x.OrdenId == ordenId && x.Estado == EstadoEnvioOrden.EnTransito)
            .ToListAsync();

        if (envios.Count == 0)
            return BadRequest("No existe un envío en tránsito.");

        // The time is read once, so every shipment in this batch gets an identical FechaEntrega.
        var ahora = DateTime.Now;
        foreach (var envio in envios)
        {
            envio.Estado = EstadoEnvioOrden.Entregado;
            envio.FechaEntrega = ahora;
        }

        // The summary gives the count, for example 3 shipments give "3 envío(s)".
        await ActualizarEstadoDespuesDeEntrega(orden, sesion.usuarioId,
            envios.Select(x => x.EnvioOrdenId).ToList(),
            $"{envios.Count} envío(s)");

        await context.SaveChangesAsync();
        await tx.CommitAsync();

        return NoContent();
    }
}
