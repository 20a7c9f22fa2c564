/*
 * Queues restaurant kitchen, bar and checkout tickets as print jobs for a tenant's local print
 * agent, and reports their status. Comanda and Caja choose a label and pass Send a deferred ticket
 * snapshot. Send validates the request, returns an existing job for a repeated operation id,
 * checks the agent and printer, renders the ticket and enqueues it. Estado finds restaurant jobs
 * by the label prefix Send writes, so the two must stay in step.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Impresion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impresion;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Services.Restaurante;

public class RestauranteImpresionService(ApplicationDbContext db, RestauranteTicketService tickets, ColaImpresion queue, ConexionesAgentes connections)
{
    public async Task<List<AgenteImpresionDTO>> Agentes(Guid tenant, CancellationToken ct)
    {
        var agentes = await db.AgentesImpresion.AsNoTracking().Where(x => x.InquilinoId == tenant && x.Activo).OrderBy(x => x.Nombre).ToListAsync(ct);
        // EnLinea comes from the live connection registry, not the database. A malformed printer
        // list gives an empty list rather than an error.
        return agentes.Select(x => new AgenteImpresionDTO { Id = x.Id, Nombre = x.Nombre, Equipo = x.Equipo, Activo = x.Activo, EnLinea = connections.EnLinea(x.Id), UltimaConexionUtc = x.UltimaConexionUtc, Impresoras = Printers(x.ImpresorasJson) }).ToList();
    }

    public Task<EstadoImpresionRestauranteDTO> Comanda(Guid tenant, string user, Guid id, EstacionRestaurante station, ImprimirTicketRestauranteRequest request, CancellationToken ct)
    {
        if (!Enum.IsDefined(station)) throw new RestauranteException("La estación no es válida.");
        // Every defined station other than Cocina is labelled Barra. The snapshot is a lambda, so
        // the ticket is loaded only after Send has validated the request and checked for a retry.
        return Send(tenant, user, id, station == EstacionRestaurante.Cocina ? "Cocina" : "Barra", request, () => tickets.Comanda(tenant, id, station, ct), ct);
    }

    public Task<EstadoImpresionRestauranteDTO> Caja(Guid tenant, string user, Guid id, ImprimirTicketRestauranteRequest request, CancellationToken ct)
        => Send(tenant, user, id, "Caja", request, () => tickets.Caja(tenant, id, ct), ct);

    private async Task<EstadoImpresionRestauranteDTO> Send(Guid tenant, string user, Guid ticketId, string kind, ImprimirTicketRestauranteRequest request, Func<Task<TicketRestauranteDTO>> snapshot, CancellationToken ct)
    {
        // Only widths of exactly 58 or 80 pass. The 260-character printer limit matches the limit
        // Printers applies to stored names.
        if (request == null || request.OperacionId == Guid.Empty || request.AgenteId == Guid.Empty || request.AnchoMilimetros is not 58 and not 80 || string.IsNullOrWhiteSpace(request.Impresora) || request.Impresora.Length > 260)
            throw new RestauranteException("Selecciona un equipo, una impresora y papel de 58 u 80 mm.");
        // For example, a checkout copy on 80 mm gets "Restaurante Caja ", then the id as 32 hex
        // digits without hyphens, then ";80mm;copia". Estado depends on the "Restaurante <kind> "
        // prefix.
        var document = $"Restaurante {kind} {ticketId:N};{request.AnchoMilimetros}mm;{(request.Copia ? "copia" : "original")}";
        try
        {
            // A job already stored under this operation id is treated as a retry. The request's
            // values go to ConfirmarReintento instead of queueing a second job.
            var existing = await db.TrabajosImpresion.AsNoTracking().SingleOrDefaultAsync(x => x.Id == request.OperacionId, ct);
            if (existing != null) return State(ColaImpresion.ConfirmarReintento(existing, tenant, request.AgenteId, request.Impresora, FormatoImpresion.Pdf, document, 1, user));
            // The agent must be active and belong to this tenant; otherwise the caller gets 404.
            var agent = await db.AgentesImpresion.AsNoTracking().SingleOrDefaultAsync(x => x.Id == request.AgenteId && x.InquilinoId == tenant && x.Activo, ct) ?? throw new RestauranteException("El equipo de impresión no está disponible para esta empresa.", 404);
            // The trimmed requested name must exactly match a stored printer name, compared
            // case-sensitively.
            if (!Printers(agent.ImpresorasJson).Any(x => x.Nombre == request.Impresora.Trim())) throw new RestauranteException("La impresora no está registrada en el equipo seleccionado. Actualiza la lista.");
            var ticket = await snapshot();
            var content = RestauranteTicketPdf.Generar(ticket, request.AnchoMilimetros, request.Copia);
            // Checked after rendering, so a request cancelled during the snapshot or render is
            // never enqueued.
            ct.ThrowIfCancellationRequested();
            // The operation id is passed along so a later retry finds this job through the lookup
            // above.
            return State(await queue.EncolarAsync(tenant, request.AgenteId, request.Impresora, FormatoImpresion.Pdf, document, content, 1, user, request.OperacionId));
        }
        catch (ErrorColaImpresion error) { throw new RestauranteException(error.Message, error.Status); }
    }

    public async Task<EstadoImpresionRestauranteDTO> Estado(Guid tenant, string user, Guid id, bool kitchenPermission, bool cashPermission, CancellationToken ct)
    {
        // Filtering by tenant and creator makes other users' jobs look not found.
        var job = await db.TrabajosImpresion.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && x.InquilinoId == tenant && x.CreadoPor == user, ct);
        // Because && binds tighter than ||, this is 404 when there is no job or the label has none
        // of the three restaurant prefixes.
        if (job == null || !job.Documento.StartsWith("Restaurante Caja ", StringComparison.Ordinal) && !job.Documento.StartsWith("Restaurante Cocina ", StringComparison.Ordinal) && !job.Documento.StartsWith("Restaurante Barra ", StringComparison.Ordinal)) throw new RestauranteException("Trabajo de impresión no encontrado.", 404);
        // Caja jobs need cash permission; Cocina and Barra jobs need kitchen permission.
        if (job.Documento.StartsWith("Restaurante Caja ", StringComparison.Ordinal) ? !cashPermission : !kitchenPermission) throw new RestauranteException("Tu función actual no permite consultar este ticket.", 403);
        return State(job);
    }

    private static List<ImpresoraLocalDTO> Printers(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<ImpresoraLocalDTO>();
        // Null, blank or over-long entries are dropped and at most 100 are kept. Invalid JSON
        // yields an empty list.
        try { return (JsonSerializer.Deserialize<List<ImpresoraLocalDTO>>(json) ?? new List<ImpresoraLocalDTO>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Nombre) && x.Nombre.Length <= 260).Take(100).ToList(); }
        catch (JsonException) { return new List<ImpresoraLocalDTO>(); }
    }

    /// <summary>
    /// SpecifyKind marks stored times as UTC so clients read them as UTC. The Error message
    /// embeds the job's error text.
    /// </summary>
    private static EstadoImpresionRestauranteDTO State(TrabajoImpresion job) => new()
    {
        Id = job.Id,
        Estado = job.Estado,
        CreadoUtc = DateTime.SpecifyKind(job.CreadoUtc, DateTimeKind.Utc),
        CompletadoUtc = job.CompletadoUtc.HasValue ? DateTime.SpecifyKind(job.CompletadoUtc.Value, DateTimeKind.Utc) : null,
        Mensaje = job.Estado switch
        {
            EstadoTrabajoImpresion.Pendiente => "Ticket en cola. Se entregará cuando el agente se conecte al servidor local.",
            EstadoTrabajoImpresion.Enviado => "Ticket entregado al agente. Esperando confirmación; no se reenviará automáticamente.",
            EstadoTrabajoImpresion.Impreso => "El agente confirmó el envío a la impresora. Comprueba la salida del ticket antes de solicitar otra copia.",
            EstadoTrabajoImpresion.Error => "La impresión requiere revisión. " + job.Error + " No se reimprimirá automáticamente.",
            _ => "El trabajo se canceló o venció. Revisa la impresora antes de solicitar una copia.",
        },
    };
}
