/*
 * Runs a background loop that, once per pass and within one DI scope and one ApplicationDbContext,
 * first marks as completed every unfinished follow-up task linked to an order that is now accepted
 * or cancelled. It then loads the sent quotes whose expiry day falls in a window around today and
 * drops those that already have any linked task. For each remaining quote it builds one task and
 * assigns it to the creator's employee record, looked up per tenant. Errors in a pass are logged,
 * and the loop goes on to the next interval.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Services.Crm;

/// <summary>
/// Job periódico: (1) auto-cierra los <see cref="Pendiente"/> de seguimiento de una
/// cotización que se aceptó o canceló, y (2) genera un pendiente de seguimiento por cada
/// cotización Enviada cuyo vencimiento está próximo o ya pasó. Cada alerta se le asigna
/// al vendedor (<c>CreadoPorUserId</c>) para que aparezca en su bandeja de
/// Pendientes. Opera cross-tenant (no hay usuario logueado) dentro de un único scope
/// por corrida.
/// </summary>
public class SeguimientoCotizacionesJob : BackgroundService
{
    /// <summary>
    /// A new scope is created on each pass because the DbContext is a scoped service, while this
    /// job lives for the whole host lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SeguimientoCotizacionesJob> _logger;

    /// <summary>
    /// Días de anticipación para avisar que una cotización está por vencer. 3 días
    /// deja margen de maniobra para que el vendedor se mueva con el cliente antes de
    /// que expire la vigencia, sin inundar la bandeja con alertas a destiempo.
    /// </summary>
    private const int DiasPorVencer = 3;

    /// <summary>
    /// Cuántos días atrás revisamos al buscar cotizaciones recién vencidas. Le da al
    /// job una ventana para ponerse al corriente si el sistema estuvo caído varios
    /// días — sin esto, las cotizaciones que vencieron durante la caída quedarían sin
    /// pendiente de seguimiento jamás.
    /// </summary>
    private const int DiasVencidas = 7;

    /// <summary>Longitud máxima del título del pendiente.</summary>
    private const int MaxTituloLargo = 160;

    /// <summary>Retraso inicial para no competir con el arranque/seeding del host.</summary>
    private static readonly TimeSpan RetrasoInicial = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Intervalo entre corridas. 6h es suficiente: el job detecta cotizaciones por
    /// vencer (queremos avisar 3 días antes, no al día exacto), y mantiene la
    /// bandeja al corriente sin consultar la DB cross-tenant a cada hora.
    /// </summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromHours(6);

    // es-MX para nombres de mes en títulos/descripciones ("nov", "ene").
    private static readonly CultureInfo Cultura = new("es-MX");

    public SeguimientoCotizacionesJob(
        IServiceScopeFactory scopeFactory,
        ILogger<SeguimientoCotizacionesJob> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation during the initial delay returns before any pass runs. A pass is started only
    /// after the previous one finishes, so passes never overlap. If cancellation interrupts a query
    /// inside a pass, the pass's catch-all logs it as an error, and then the while check ends the
    /// loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(RetrasoInicial, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            await GenerarPendientesAsync(stoppingToken);
            // Task.Delay throws TaskCanceledException when the token fires, and the break turns
            // that into a normal shutdown.
            try { await Task.Delay(Intervalo, stoppingToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    private async Task GenerarPendientesAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // ExecuteUpdateAsync runs its UPDATE immediately, outside SaveChangesAsync.
            // Auto-closed tasks therefore stay closed even if the later generation step fails.
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // 2.1 — Auto-cierre: si la cotización ya se aceptó o canceló, su pendiente de
            // seguimiento está resuelto. Se hace ANTES de generar nuevos para que el set
            // de candidatas abajo no refleje pendientes ya obsoletos.
            //
            // ExecuteUpdateAsync: el UPDATE corre entero en SQL, sin traer los
            // pendientes a memoria ni pasar por SaveChangesAsync.
            var cerrados = await context.Pendientes
                .Where(p => p.OrdenId != null
                         && p.Estado != EstadoPendiente.Hecha
                         && context.Ordenes.Any(o =>
                                o.OrdenId == p.OrdenId
                             && (o.Aceptada || o.Cancelada)))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.Estado, EstadoPendiente.Hecha)
                    .SetProperty(p => p.FechaCompletado, DateTime.Now), ct);
            // cerrados is the row count reported by the UPDATE, so nothing is logged on passes
            // where no task was closed.
            if (cerrados > 0)
            {
                _logger.LogInformation(
                    "SeguimientoCotizacionesJob: {Count} pendientes auto-cerrados (cotización aceptada o cancelada)",
                    cerrados);
            }

            // 2.2 — Generación. Candidatas: cotización Enviada (no borrador, no aceptada,
            // no cancelada) con vencimiento en la ventana [hoy − DiasVencidas, hoy + DiasPorVencer].
            // Comparamos el día (sin hora) para no depender de la hora exacta del job.
            var hoy = DateTime.Today;
            // Both bounds are inclusive. Example: if today is day 10, desde is day 3 and hasta is
            // day 13. A quote expiring on day 3 qualifies, and one expiring on day 2 is never
            // picked up again.
            var desde = hoy.AddDays(-DiasVencidas);
            var hasta = hoy.AddDays(DiasPorVencer);

            // Proyectar a columnas planas en vez de cargar entidades completas.
            List<CandidataDto> candidatas;
            {
                // The filter is translated to SQL. The .Date comparison means a quote expiring
                // late in the evening of day 13 still falls inside the window.
                var all = context.Ordenes
                    .Where(o =>
                        !o.Aceptada &&
                        !o.Cancelada &&
                        !o.EsBorrador &&
                        o.FechaVencimiento != null &&
                        o.FechaVencimiento.Value.Date >= desde &&
                        o.FechaVencimiento.Value.Date <= hasta);
                // ClienteNombre is null when the order has no related client; the title logic
                // later replaces it with a generic word.
                candidatas = await all
                    .Select(o => new CandidataDto
                    {
                        OrdenId = o.OrdenId,
                        InquilinoId = o.InquilinoId,
                        FolioCotizacion = o.FolioCotizacion,
                        FechaVencimiento = o.FechaVencimiento,
                        CreadoPorId = o.CreadoPorId,
                        ClienteNombre = o.Cliente != null ? o.Cliente.Nombre : null,
                    })
                    .ToListAsync(ct);
            }

            // Returning early skips SaveChangesAsync, but the auto-close from the first step is
            // already persisted.
            if (candidatas.Count == 0) return;

            // The query returns one row per order, so these IDs are distinct and no order can
            // receive two tasks in the same pass.
            var idsCandidatas = candidatas.Select(c => c.OrdenId).ToList();

            // Idempotencia: no generar si ya existe un pendiente de seguimiento (abierto O
            // completado) para esa orden — un seguimiento atendido NO se regenera.
            var yaConPendienteSet = (await context.Pendientes
                .Where(p => p.OrdenId != null && idsCandidatas.Contains(p.OrdenId.Value))
                .Select(p => p.OrdenId!.Value)
                .Distinct()
                .ToListAsync(ct))
                .ToHashSet();

            // A task in any state blocks generation. An order therefore gets a generated task at
            // most once across all passes, as long as its task row is kept.
            var pendientesACrear = candidatas
                .Where(c => !yaConPendienteSet.Contains(c.OrdenId))
                .ToList();

            if (pendientesACrear.Count == 0) return;

            // Resolver CreadoPorId (ApplicationUserId) → EmpleadoId del tenant. Es cross-tenant
            // (el job no tiene tenant del request); la llave compuesta
            // (ApplicationUserId, InquilinoId) hace la búsqueda sin ambigüedad. Si alguna cotización
            // no tiene creador, o el creador no está ligado a un Empleado, EmpleadoId queda en null.
            var pares = pendientesACrear
                .Where(c => !string.IsNullOrEmpty(c.CreadoPorId))
                .Select(c => new { c.CreadoPorId, c.InquilinoId })
                .Distinct()
                .ToList();
            // The employee query filters only by user ID, so it may return employees of the same
            // user in other tenants. The tenant is applied afterwards through the composite
            // dictionary key.
            var userIds = pares
                .Select(p => p.CreadoPorId!)
                .Distinct()
                .ToList();
            var empleadoPorUser = await context.Empleados
                .Where(e => e.ApplicationUserId != null && userIds.Contains(e.ApplicationUserId))
                .Select(e => new { e.EmpleadoId, e.ApplicationUserId, e.InquilinoId })
                .ToListAsync(ct);
            // If several employees share the same user and tenant, the first one returned is used.
            // The query sets no order, so which one that is isn't fixed.
            var empleadoIdPorUserYTenant = empleadoPorUser
                .GroupBy(e => (e.ApplicationUserId, e.InquilinoId))
                .ToDictionary(g => g.Key, g => g.First().EmpleadoId);

            foreach (var c in pendientesACrear)
            {
                // Non-null is guaranteed by the candidate filter, which excluded orders without an
                // expiry date.
                var venceEn = c.FechaVencimiento!.Value;
                var vencDate = venceEn.Date;
                // A quote expiring today is not considered expired, so it gets the "vence el"
                // wording rather than the re-quote wording.
                var vencida = vencDate < hoy;
                // A null or blank client name falls back to the literal "cliente", so the title
                // never shows an empty name.
                var cliente = string.IsNullOrWhiteSpace(c.ClienteNombre) ? "cliente" : c.ClienteNombre!.Trim();

                var titulo = vencida
                    ? $"Cotización #{c.FolioCotizacion} de {cliente} venció — re-cotizar o cerrar"
                    : $"Dar seguimiento: cotización #{c.FolioCotizacion} de {cliente} vence el {vencDate.ToString("dd-MMM", Cultura)}";
                // The title is cut to 159 characters, trailing whitespace is trimmed, and an
                // ellipsis is appended, so the result is at most 160 characters. For example, a
                // 200-character title becomes 159 characters plus "…". Descriptions are never
                // truncated.
                if (titulo.Length > MaxTituloLargo) titulo = titulo[..(MaxTituloLargo - 1)].TrimEnd() + "…";

                var descripcion = vencida
                    ? $"La cotización #{c.FolioCotizacion} venció el {vencDate.ToString("dd-MMM-yyyy", Cultura)}. Contacta al cliente para re-cotizar o marcarla como cerrada."
                    : $"La cotización #{c.FolioCotizacion} vence el {vencDate.ToString("dd-MMM-yyyy", Cultura)}. Da seguimiento con el cliente antes de que expire.";

                // The lookup leaves this null when the quote has no creator or when the creator
                // has no employee in the quote's tenant. The task is still created and keeps
                // CreadoPorUserId.
                Guid? empleadoId = null;
                if (!string.IsNullOrEmpty(c.CreadoPorId)
                    && empleadoIdPorUserYTenant.TryGetValue((c.CreadoPorId, c.InquilinoId), out var emp))
                    empleadoId = emp;

                // Add only tracks the entity; every new task is inserted by the single
                // SaveChangesAsync below. FechaVencimiento copies the order's full timestamp, not
                // just its day.
                context.Pendientes.Add(new Pendiente
                {
                    PendienteId = Guid.NewGuid(),
                    InquilinoId = c.InquilinoId,
                    Titulo = titulo,
                    Descripcion = descripcion,
                    Estado = EstadoPendiente.Pendiente,
                    Recurrencia = RecurrenciaPendiente.Ninguna,
                    FechaCreacion = DateTime.Now,
                    FechaVencimiento = c.FechaVencimiento,
                    OrdenId = c.OrdenId,
                    CreadoPorUserId = c.CreadoPorId,
                    EmpleadoId = empleadoId,
                });
            }
            // If this save fails, none of the pass's new tasks are stored. Because none then
            // exist, the next pass selects the same quotes again, provided they are still in the
            // window.
            await context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "SeguimientoCotizacionesJob: {Count} pendientes de seguimiento creados",
                pendientesACrear.Count);
        }
        catch (Exception ex)
        {
            // Catching every exception keeps one failed pass from stopping the hosted service; the
            // loop simply waits for the next interval.
            _logger.LogError(ex, "SeguimientoCotizacionesJob: fallo generando pendientes de seguimiento");
        }
    }

    /// <summary>
    /// CandidataDto is the flat projection shape used so the query reads only the needed columns,
    /// plus the client name through a join, instead of loading full order entities.
    /// </summary>
    private class CandidataDto
    {
        public Guid OrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public int FolioCotizacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public string? CreadoPorId { get; set; }
        public string? ClienteNombre { get; set; }
    }
}
