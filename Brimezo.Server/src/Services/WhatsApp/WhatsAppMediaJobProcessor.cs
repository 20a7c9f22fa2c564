/*
 * Downloads the media attached to one order interaction and stores it, as a Hangfire background
 * job. It first claims the row with a single conditional update that sets a lease identifier, a
 * five-minute lease expiry and an incremented attempt count. It then checks that the tenant, the
 * account and the message still match the configured account before fetching the file. Success and
 * failure are both written only through a query filtered by this run's lease. A run that finds the
 * row already claimed, finished, exhausted or not yet due returns without doing anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Embarques;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Services.WhatsApp;

public class WhatsAppMediaJobProcessor : IWhatsAppMediaJobProcessor
{
    private readonly ApplicationDbContext db;
    private readonly IWaapiMediaFetcher fetcher;
    private readonly IImageFileStore files;
    private readonly ILogger<WhatsAppMediaJobProcessor> logger;
    private readonly WaapiOptions options;

    public WhatsAppMediaJobProcessor(ApplicationDbContext db, IWaapiMediaFetcher fetcher, IImageFileStore files, ILogger<WhatsAppMediaJobProcessor> logger, IOptions<WaapiOptions> options)
    { this.db = db; this.fetcher = fetcher; this.files = files; this.logger = logger; this.options = options.Value; }

    /// <summary>
    /// Hangfire re-runs the job only when it throws; the catch block below rethrows only retryable
    /// failures.
    /// </summary>
    [Hangfire.AutomaticRetry(Attempts = 3, DelaysInSeconds = [60, 180, 600])]
    public async Task ProcessAsync(Guid interaccionId, string cuentaKey, string messageId)
    {
        // The claim succeeds only when the row has no file and fewer than 4 attempts, is Pendiente
        // or Procesando, has no live lease and is due. A lease whose expiry has passed can be
        // taken over, so a crashed run blocks the row for at most five minutes.
        var now = DateTime.UtcNow;
        var lease = Guid.NewGuid();
        var locked = await db.OrdenTrabajoInteracciones
            .Where(x => x.OrdenTrabajoInteraccionId == interaccionId && x.ArchivoId == null && x.DescargaIntentos < 4
                && (x.EstadoAdjunto == EstadoAdjuntoWhatsApp.Pendiente || x.EstadoAdjunto == EstadoAdjuntoWhatsApp.Descargando)
                && (x.DescargaReservaUtc == null || x.DescargaReservaUtc < now)
                && (x.DescargaSiguienteUtc == null || x.DescargaSiguienteUtc <= now))
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DescargaReservaId, lease)
                .SetProperty(x => x.DescargaReservaUtc, now.AddMinutes(5))
                .SetProperty(x => x.EstadoAdjunto, EstadoAdjuntoWhatsApp.Descargando)
                .SetProperty(x => x.DescargaIntentos, x => x.DescargaIntentos + 1));
        // Zero rows updated means another run holds the row, or it no longer qualifies.
        if (locked == 0) return;
        // This read comes after the claim, so DescargaIntentos already includes this attempt.
        var interaccion = await db.OrdenTrabajoInteracciones.AsNoTracking().Include(x => x.OrdenTrabajo)
            .SingleAsync(x => x.OrdenTrabajoInteraccionId == interaccionId);
        // Every later write goes through this filter, so a run whose lease was taken over writes
        // nothing.
        var owned = db.OrdenTrabajoInteracciones.Where(x => x.OrdenTrabajoInteraccionId == interaccionId && x.DescargaReservaId == lease);
        try
        {
            var tenant = interaccion.OrigenInquilinoId;
            var tenantActual = interaccion.OrdenTrabajo.InquilinoId;
            // The tenant check fails when the order has moved to another tenant since the message
            // arrived; these identity failures are not temporary, so they end in Error without a
            // retry.
            if (tenant != tenantActual || interaccion.WhatsAppCuentaKey != cuentaKey || interaccion.MensajeExternoId != messageId)
                throw new WaapiMediaException("La identidad de descarga no coincide con el mensaje.", false);
            var account = options.ObtenerCuentas().SingleOrDefault(x => x.Key == interaccion.WhatsAppCuentaKey);
            // The account must still exist, still use the same instance and still target the same
            // tenant.
            if (account == null || account.InstanceId != interaccion.WhatsAppInstancia || !Guid.TryParse(account.InquilinoIdDestino, out var tenantCuenta) || tenantCuenta != tenant)
                throw new WaapiMediaException("La cuenta configurada cambió de instancia o empresa. Revisa el origen antes de reintentar.", false);
            var media = await fetcher.DescargarAsync(interaccion.WhatsAppCuentaKey!, messageId);
            // A null result is treated as a temporary failure, so the job is retried later.
            if (media == null) throw new WaapiMediaException("WAAPI aún no entrega el archivo.", true);
            var id = files.SaveWhatsApp(media.Contenido, media.NombreArchivo, interaccion.OrdenTrabajo.InquilinoId);
            // Placeholder text recognized by WhatsAppAdjunto.EsMarcador is replaced with a
            // description built from the MIME type and file name. Other text is kept as it is.
            var texto = WhatsAppAdjunto.EsMarcador(interaccion.Contenido)
                ? WhatsAppAdjunto.Describir(null, media.MimeType, media.NombreArchivo) : interaccion.Contenido;
            // Clearing the lease, error and next-due fields leaves a Completado row that the claim
            // filter will never match again.
            await owned.ExecuteUpdateAsync(s => s
                .SetProperty(x => x.ArchivoId, id)
                .SetProperty(x => x.ArchivoNombre, media.NombreArchivo)
                .SetProperty(x => x.ArchivoTipo, media.MimeType)
                .SetProperty(x => x.ArchivoSha256, EmbarqueService.Hash(media.Contenido))
                .SetProperty(x => x.ArchivoBytes, (long)media.Contenido.Length)
                .SetProperty(x => x.Contenido, texto)
                .SetProperty(x => x.EstadoAdjunto, EstadoAdjuntoWhatsApp.Disponible)
                .SetProperty(x => x.ModificadoUtc, DateTime.UtcNow)
                .SetProperty(x => x.DescargaReservaUtc, (DateTime?)null)
                .SetProperty(x => x.DescargaReservaId, (Guid?)null)
                .SetProperty(x => x.DescargaError, (string?)null)
                .SetProperty(x => x.DescargaSiguienteUtc, (DateTime?)null));
        }
        catch (Exception ex)
        {
            // Attempts 1 to 3 retry unless the exception is a WaapiMediaException marked not
            // temporary. Example: on the fourth attempt the count is 4, so retry is false and the
            // row becomes Error.
            var retry = interaccion.DescargaIntentos < 4 && ex is not WaapiMediaException { Temporal: false };
            await owned.ExecuteUpdateAsync(s => s
                .SetProperty(x => x.EstadoAdjunto, retry ? EstadoAdjuntoWhatsApp.Pendiente : EstadoAdjuntoWhatsApp.Error)
                .SetProperty(x => x.DescargaError, ex is WaapiMediaException ? ex.Message : "No se pudo completar la descarga. Reintenta más tarde.")
                .SetProperty(x => x.DescargaSiguienteUtc, retry ? DateTime.UtcNow.AddSeconds(60 * interaccion.DescargaIntentos) : null)
                .SetProperty(x => x.DescargaReservaUtc, (DateTime?)null)
                .SetProperty(x => x.DescargaReservaId, (Guid?)null)
                .SetProperty(x => x.ModificadoUtc, DateTime.UtcNow));
            logger.LogWarning(ex, "Descarga fallida para {InteraccionId}", interaccionId);
            // Non-retryable failures are swallowed so that Hangfire does not run the job again.
            if (retry) throw;
        }
    }
}
