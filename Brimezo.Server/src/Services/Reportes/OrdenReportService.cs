/*
 * Builds a tenant's report figures from accepted, non-cancelled orders through one EF Core
 * context. The monthly chart runs two grouped queries over a year-long window, one for item totals
 * with tax and one for payments, then merges them in memory into twelve month rows. The summary
 * runs one query for orders whose item total exceeds their payments and a second that counts
 * non-cancelled orders by acceptance.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Reportes;

public class OrdenReportService : IOrdenReportService
{
    private readonly ApplicationDbContext _context;

    /// <summary>
    /// Every query here shares this context, so each one is awaited before the next starts, since
    /// one EF Core context cannot run two operations at once.
    /// </summary>
    public OrdenReportService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<GraficaMensualDTO>> ObtenerGraficaMensualAsync(
        Guid inquilinoId,
        DateTime desde,
        CancellationToken cancellationToken = default)
    {
        // Total facturado por mes
        var facturadoPorMes = await FacturadoPorMesQuery(inquilinoId, desde)
            .ToListAsync(cancellationToken);

        // Total cobrado por mes
        var cobradoPorMes = await CobradoPorMesQuery(inquilinoId, desde)
            .ToListAsync(cancellationToken);

        // Both queries group by year and month, so ToDictionary never meets a duplicate key.
        var facturado = facturadoPorMes
            .ToDictionary(x => (x.Year, x.Month), x => x.Total);

        var cobrado = cobradoPorMes
            .ToDictionary(x => (x.Year, x.Month), x => x.Total);

        var resultado = new List<GraficaMensualDTO>(12);

        // Always yields twelve rows, starting at the month of desde.
        for (var i = 0; i < 12; i++)
        {
            var fecha = desde.AddMonths(i);
            var key = (fecha.Year, fecha.Month);

            // A month with no orders or no payments is missing from its dictionary, so TryGetValue
            // leaves that total at zero.
            facturado.TryGetValue(key, out var totalFacturado);
            cobrado.TryGetValue(key, out var totalCobrado);

            // Math.Round on decimal rounds half to even, so 10.125 becomes 10.12. TotalCobrado is
            // passed through unrounded.
            resultado.Add(new GraficaMensualDTO
            {
                Year = fecha.Year,
                Month = fecha.Month,
                TotalFacturado = Math.Round(totalFacturado, 2),
                TotalCobrado = totalCobrado
            });
        }

        return resultado;
    }

    // Total facturado por mes
    internal IQueryable<MonthlyAmount> FacturadoPorMesQuery(Guid inquilinoId, DateTime desde)
    {
        // Each item counts its price without tax times quantity, plus its tax amount. When the tax
        // amount is null, the per-unit tax difference times quantity is used instead: 100 and 116
        // at quantity 2 gives 200 + 32 = 232. The decimal? cast lets an empty cart sum to null,
        // which becomes 0. Each order is rounded before the monthly sum.
        return OrdenesDelPeriodo(inquilinoId, desde)
            .Select(orden => new
            {
                orden.FechaOrden.Value.Year,
                orden.FechaOrden.Value.Month,
                Total = Math.Round(orden.Carrito.Articulos
                    .Select(articulo => (decimal?)(articulo.PrecioSinImpuestos * articulo.Cantidad
                        + (articulo.ImporteImpuestos
                           ?? (articulo.PrecioConImpuestos - articulo.PrecioSinImpuestos) * articulo.Cantidad)))
                    .Sum() ?? 0, 2)
            })
            .GroupBy(x => new { x.Year, x.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                Total = g.Sum(x => x.Total)
            })
            .Select(x => new MonthlyAmount(x.Year, x.Month, x.Total));
    }

    // Total cobrado por mes
    internal IQueryable<MonthlyAmount> CobradoPorMesQuery(Guid inquilinoId, DateTime desde)
    {
        // SelectMany drops orders without payments. Each payment is filed under its order's month.
        return OrdenesDelPeriodo(inquilinoId, desde)
            .SelectMany(orden => orden.ListaDePagos, (orden, pago) => new
            {
                orden.FechaOrden.Value.Year,
                orden.FechaOrden.Value.Month,
                pago.ImportePagado
            })
            .GroupBy(x => new { x.Year, x.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                Total = g.Sum(x => x.ImportePagado)
            })
            .Select(x => new MonthlyAmount(x.Year, x.Month, x.Total));
    }

    public async Task<ResumenOrdenesDTO> ObtenerResumenSinPagoAsync(
        Guid inquilinoId,
        CancellationToken cancellationToken = default)
    {
        // The query yields no row when nothing is owed, so a DTO with default values stands in.
        var resultado = await ResumenSinPagoQuery(inquilinoId)
            .SingleOrDefaultAsync(cancellationToken) ?? new ResumenOrdenesDTO();

        // At most two groups come back, one per Aceptada value. A missing group sums to zero
        // below.
        var conteos = await _context.Ordenes
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && !x.Cancelada)
            .GroupBy(x => x.Aceptada)
            .Select(g => new
            {
                Aceptada = g.Key,
                Cantidad = g.Count()
            })
            .ToListAsync(cancellationToken);

        resultado.CantidadCotizaciones = conteos.Where(x => !x.Aceptada).Sum(x => x.Cantidad);
        resultado.CantidadOrdenes = conteos.Where(x => x.Aceptada).Sum(x => x.Cantidad);

        return resultado;
    }

    internal IQueryable<ResumenOrdenesDTO> ResumenSinPagoQuery(Guid inquilinoId)
    {
        // The amount owed is the item total minus all payments, and only positive balances are
        // kept. An overpaid order therefore neither counts nor lowers the debt, while an order of
        // 232 with 200 paid adds 32.
        var ordenesSinPago = _context.Ordenes
            .AsNoTracking()
            .Where(x =>
                x.InquilinoId == inquilinoId &&
                x.Aceptada &&
                !x.Cancelada)
            .Select(orden => new
            {
                Total = Math.Round(orden.Carrito.Articulos
                    .Select(articulo => (decimal?)(articulo.PrecioSinImpuestos * articulo.Cantidad
                        + (articulo.ImporteImpuestos
                           ?? (articulo.PrecioConImpuestos - articulo.PrecioSinImpuestos) * articulo.Cantidad)))
                    .Sum() ?? 0, 2),
                Pagado = orden.ListaDePagos
                    .Where(pago => pago.OrdenId == orden.OrdenId)
                    .Select(pago => (decimal?)pago.ImportePagado)
                    .Sum() ?? 0
            })
            .Select(x => new
            {
                Adeudo = x.Total - x.Pagado
            })
            .Where(x => x.Adeudo > 0);

        // Grouping by a constant folds all remaining orders into one group, so Count and Sum
        // return one row.
        return ordenesSinPago
            .GroupBy(_ => 1)
            .Select(g => new ResumenOrdenesDTO
            {
                CantidadSinPagar = g.Count(),
                TotalDeuda = g.Sum(x => x.Adeudo)
            });
    }

    // Desde y un año exacto hacia adelante
    private IQueryable<Brimezo.Shared.Models.Ordenes.Orden> OrdenesDelPeriodo(
        Guid inquilinoId,
        DateTime desde)
    {
        // The window is half-open, so an order dated exactly at hasta is excluded. Orders with no
        // FechaOrden fail both comparisons.
        var hasta = desde.AddMonths(12);
        return _context.Ordenes
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.Aceptada && !x.Cancelada
                     && x.FechaOrden >= desde && x.FechaOrden < hasta);
    }
}
