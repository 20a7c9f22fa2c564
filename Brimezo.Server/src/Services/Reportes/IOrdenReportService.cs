/*
 * Per-tenant order reports: monthly chart rows starting from a given date, and a summary of orders
 * without payment.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Reportes;

public interface IOrdenReportService
{
    Task<List<GraficaMensualDTO>> ObtenerGraficaMensualAsync(Guid inquilinoId, DateTime desde, CancellationToken cancellationToken = default);
    Task<ResumenOrdenesDTO> ObtenerResumenSinPagoAsync(Guid inquilinoId, CancellationToken cancellationToken = default);
}
