/*
 * Lets staff look up and then claim a pending printer-pairing request by its code. Consultar is a
 * read-only check that the code is still unclaimed and unexpired. Vincular then runs a single
 * transaction: it claims the request with a conditional update and inserts the printing agent.
 * Both methods share the Codigo normalizer, so a code that is missing or malformed is rejected
 * with 400 before any query runs.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Impresion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Services.Restaurante;

/// <summary>
/// Confirma una solicitud de vinculación pendiente por su código y registra el agente de impresión.
/// </summary>
public sealed class RestauranteVinculacionImpresionService
{
    private readonly ApplicationDbContext db;
    public RestauranteVinculacionImpresionService(ApplicationDbContext db) => this.db = db;

    public async Task<SolicitudImpresoraRestauranteDTO> Consultar(
        ConsultarImpresoraRestauranteRequest? request,
        CancellationToken ct)
    {
        var code = Codigo(request?.Codigo); var now = DateTime.UtcNow;
        // A request counts as available only while AgenteId is empty and ExpiraUtc is still in the
        // future. An unknown code, a used code and an expired code all lead to the same 404.
        var item = await db.SolicitudesVinculacionAgente.AsNoTracking().SingleOrDefaultAsync(x =>
            x.Codigo == code && !x.AgenteId.HasValue && x.ExpiraUtc > now, ct)
            ?? throw new RestauranteException(
                "El código no existe, ya venció o fue utilizado. Genera otro código en el agente.", 404);
        return new() { Id = item.Id, Equipo = item.Equipo, Version = item.Version,
            ExpiraUtc = DateTime.SpecifyKind(item.ExpiraUtc, DateTimeKind.Utc) };
    }

    public Task<AgenteImpresionDTO> Vincular(
        Guid tenant,
        string? user,
        VincularImpresoraRestauranteRequest request,
        CancellationToken ct)
    {
        var code = Codigo(request?.Codigo); var name = request?.Nombre?.Trim();
        if (request!.SolicitudId == Guid.Empty || string.IsNullOrEmpty(name) || name.Length > 120
            || name.Any(char.IsControl))
        {
            throw new RestauranteException(
                "Confirma el equipo y escribe un nombre de hasta 120 caracteres.", 400);
        }
        // The execution strategy may rerun the whole delegate. For that reason the transaction,
        // agent id, token and timestamp are all created inside it, and each attempt gets fresh
        // values.
        return db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            var now = DateTime.UtcNow;
            var agentId = Guid.NewGuid();
            var token = SecretosAgente.NuevoToken();
            // The claim is a single conditional UPDATE. If two callers race for the same request,
            // only one sees one affected row, and the other gets a 409.
            var affected = await db.SolicitudesVinculacionAgente
                .Where(x => x.Id == request.SolicitudId && x.Codigo == code &&
                    !x.AgenteId.HasValue && x.ExpiraUtc > now)
                .ExecuteUpdateAsync(update => update
                    .SetProperty(x => x.AgenteId, agentId)
                    .SetProperty(x => x.TokenPorEntregar, token), ct);
            if (affected != 1)
            {
                throw new RestauranteException(
                    "El código ya fue utilizado o venció. Comprueba los equipos vinculados antes de generar otro.", 409);
            }
            // The request is read again to copy its Equipo and Version onto the new agent.
            var solicitud = await db.SolicitudesVinculacionAgente.AsNoTracking()
                .SingleAsync(x => x.Id == request.SolicitudId, ct);
            var agent = new AgenteImpresion
            {
                Id = agentId, InquilinoId = tenant, Nombre = name, Equipo = solicitud.Equipo,
                Version = solicitud.Version, TokenHash = SecretosAgente.Hash(token),
                Activo = true, CreadoPor = user, CreadoUtc = now
            };
            db.AgentesImpresion.Add(agent);
            try { await db.SaveChangesAsync(ct); await transaction.CommitAsync(ct); }
            catch { db.Entry(agent).State = EntityState.Detached; throw; }
            return new AgenteImpresionDTO { Id = agentId, Nombre = name, Equipo = agent.Equipo,
                Version = agent.Version, Activo = true };
        });
    }

    private static string Codigo(string? value) => SecretosAgente.NormalizarCodigo(value)
        ?? throw new RestauranteException("Escribe el código de ocho caracteres que muestra el agente.", 400);
}
