/*
 * Hands pending WhatsApp attachment downloads to Hangfire every 15 seconds. Each tick opens a
 * fresh scope and marks rows with four or more attempts whose reservation has lapsed as
 * definitively failed. It then loads up to 50 of the oldest eligible rows and claims each with a
 * conditional update before enqueuing ProcessAsync with its id, account key and message id. The
 * claim pushes DescargaDespachoUtc two minutes ahead, so later ticks skip a row already handed off
 * until that window passes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Ordenes;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog.Context;
using System.Threading;
namespace Brimezo.Server.Services.WhatsApp
{
    public class WhatsAppMediaDispatcher(IServiceScopeFactory scopes, ILogger<WhatsAppMediaDispatcher> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    // A new scope per tick gives each pass its own DbContext, so tracked state or
                    // a failed query does not carry into the next tick.
                    using var scope = scopes.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var jobs = scope.ServiceProvider.GetRequiredService<IBackgroundJobClient>();
                    var now = DateTime.UtcNow;
                    await db.OrdenTrabajoInteracciones.Where(x =>
                        x.EstadoAdjunto == EstadoAdjuntoWhatsApp.Pendiente &&
                        x.DescargaReservaUtc < now && x.DescargaIntentos >= 4)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(x => x.EstadoAdjunto, EstadoAdjuntoWhatsApp.Error)
                            .SetProperty(x => x.DescargaError, "Se agotaron los intentos de descarga.")
                            .SetProperty(x => x.ModificadoUtc, now), stoppingToken);
                    var workload = await db.OrdenTrabajoInteracciones.AsNoTracking()
                        .Where(x => x.ArchivoId == null && x.DescargaIntentos < 4 &&
                            x.EstadoAdjunto == EstadoAdjuntoWhatsApp.Pendiente &&
                            (x.DescargaReservaUtc == null || x.DescargaReservaUtc < now) &&
                            (x.DescargaSiguienteUtc == null || x.DescargaSiguienteUtc <= now) &&
                            (x.DescargaDespachoUtc == null || x.DescargaDespachoUtc < now))
                        .OrderBy(x => x.RecibidoUtc).Take(50).ToListAsync(stoppingToken);
                    foreach (var item in workload)
                    {
                        // The update repeats the DespachoUtc test so that only one pass wins a
                        // row. A count of 1 means this pass set the two-minute hold; 0 means
                        // another got there first and nothing is enqueued.
                        var claimed = await db.OrdenTrabajoInteracciones
                            .Where(x => x.OrdenTrabajoInteraccionId == item.OrdenTrabajoInteraccionId && (x.DescargaDespachoUtc == null || x.DescargaDespachoUtc < now))
                            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DescargaDespachoUtc, now.AddMinutes(2)), stoppingToken);
                        if (claimed == 1)
                        {
                            jobs.Enqueue<IWhatsAppMediaJobProcessor>(x => x.ProcessAsync(
                                item.OrdenTrabajoInteraccionId, item.WhatsAppCuentaKey, item.MensajeExternoId));
                        }
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception exception) { logger.LogError(exception, "No se pudieron despachar descargas de WhatsApp"); }
            }
        }
    }
}
