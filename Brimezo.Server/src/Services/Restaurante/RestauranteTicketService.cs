/*
 * Assembles ticket DTOs from read-only Entity Framework queries scoped to a tenant. Comanda builds
 * a kitchen or bar slip for one round, and Caja builds a payment receipt for a closed account.
 * Both use Cabecera for the shared header of restaurant identity, table, waiter and snapshot time.
 * Invalid or inconsistent requests are rejected with RestauranteException carrying HTTP-style
 * codes 400, 404 or 409.
 */
namespace Brimezo.Server.Services.Restaurante;

using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Restaurante;

public class RestauranteTicketService(ApplicationDbContext db, RestauranteService restaurante)
{
    public async Task<TicketRestauranteDTO> Comanda(Guid tenant, Guid id, EstacionRestaurante estacion, CancellationToken ct)
    {
        // Rejects station values outside the enum, such as a number cast to EstacionRestaurante,
        // with 400.
        if (!Enum.IsDefined(estacion)) throw new RestauranteException("Estación no válida.", 400);
        var comanda = await db.Set<ComandaRestaurante>().AsNoTracking()
            .Include(x => x.Lineas).Include(x => x.Cuenta).ThenInclude(x => x.Mesa)
            .SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.Id == id, ct) ?? throw new RestauranteException("Comanda no encontrada.", 404);
        // Slips are refused once the account is closed, which steers reprints of finished services
        // to the receipt.
        if (comanda.Cuenta.CerradaUtc != null) throw new RestauranteException("El servicio está cerrado. Consulta su comprobante en caja.", 409);
        // Ordering by Id keeps the same line order on every reprint of a station's slip.
        var lineas = comanda.Lineas.Where(x => x.Estacion == estacion).OrderBy(x => x.Id).ToArray();
        if (lineas.Length == 0) throw new RestauranteException("La ronda no contiene productos para esta estación.", 404);
        var ticket = await Cabecera(tenant, comanda.Cuenta, ct);
        // Any station other than Cocina is labelled as bar.
        ticket.Tipo = estacion == EstacionRestaurante.Cocina ? "Cocina" : "Barra";
        ticket.ComandaId = id; ticket.FechaUtc = Utc(comanda.EnviadaUtc);
        ticket.Lineas = [.. lineas.Select(x => Linea(x, false))];
        return ticket;
    }

    public async Task<TicketRestauranteDTO> Caja(Guid tenant, Guid cuentaId, CancellationToken ct)
    {
        // The payment is looked up first, so an account without a confirmed payment gets 404. The
        // account query that follows uses SingleAsync and throws if the account row is missing.
        var cobro = await db.Set<CobroRestaurante>().AsNoTracking()
            .SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.CuentaId == cuentaId, ct)
                ?? throw new RestauranteException("Este servicio no tiene un cobro confirmado.", 404);
        var cuenta = await db.Set<CuentaRestaurante>().AsNoTracking()
            .Include(x => x.Mesa).Include(x => x.Comandas).ThenInclude(x => x.Lineas)
            .SingleAsync(x => x.InquilinoId == tenant && x.Id == cuentaId, ct);
        var ticket = await Cabecera(tenant, cuenta, ct);
        ticket.Tipo = "Caja"; ticket.FechaUtc = Utc(cobro.CreadoUtc);
        ticket.Cobro = RestauranteCobroService.Dto(cobro);
        // Lines run in round send order, then by Id, and cancelled items are left off the receipt.
        ticket.Lineas = [.. cuenta.Comandas.OrderBy(x => x.EnviadaUtc).ThenBy(x => x.Id)
            .SelectMany(x => x.Lineas.OrderBy(l => l.Id))
            .Where(x => x.Estado != Brimezo.Shared.DTOs.EstadoLineaComanda.Cancelada).Select(x => Linea(x, true))];
        // The account must be closed and the billed lines must add up to exactly the payment
        // total. For example, lines of 120.00 and 80.50 sum to 200.50, so a payment total of
        // 200.00 is rejected with 409.
        var suma = ticket.Lineas.Sum(x => x.Importe ?? 0);
        if (!cuenta.CerradaUtc.HasValue || suma != cobro.Total)
            throw new RestauranteException("El detalle no coincide con el cobro. Revisa la venta en Brimezo.", 409);
        return ticket;
    }

    private async Task<TicketRestauranteDTO> Cabecera(Guid tenant, CuentaRestaurante cuenta, CancellationToken ct)
    {
        var ticket = new TicketRestauranteDTO { Identidad = await restaurante.Identidad(tenant, ct),
            CuentaId = cuenta.Id, Mesa = cuenta.Mesa.Nombre, Salon = cuenta.Mesa.Salon, Comensales = cuenta.Comensales };
        // A waiter id with no matching user prints the generic "Mesero" label.
        ticket.Mesero = await db.Set<ApplicationUser>().Where(x => x.Id == cuenta.MeseroId).Select(x => x.Nombre).SingleOrDefaultAsync(ct) ?? "Mesero";
        ticket.ConsultadoUtc = DateTime.UtcNow; return ticket;
    }

    /// <summary>
    /// Amounts are only computed for receipts; slips leave Importe null.
    /// </summary>
    private static LineaTicketRestauranteDTO Linea(LineaComanda x, bool caja) => new()
    {
        Producto = x.Producto, Cantidad = x.Cantidad, Importe = caja ? RestaurantePrecios.Total(x) : null,
        Notas = x.Notas, Estado = x.Estado, MotivoCancelacion = x.MotivoCancelacion,
    };
    /// <summary>
    /// Stored times are only relabelled as UTC, not converted, so the "UTC" text on the ticket
    /// relies on the database holding UTC values.
    /// </summary>
    private static DateTime Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
