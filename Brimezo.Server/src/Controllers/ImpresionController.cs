/*
 * Exposes bearer-authenticated endpoints that manage print agents and their jobs, always scoped to
 * the caller's company. Every action first resolves the company from the signed-in user and
 * returns 403 when there is none. Every later query filters by that company id, so an id belonging
 * to another company behaves like a missing one. Linking turns a pending one-time code request
 * into a new agent, and queued documents and test pages share one enqueue helper. Deactivation and
 * deletion are saved before the agent is told it was revoked.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Impresion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impresion;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Controllers;

/// <summary>
/// Any bearer-authenticated user may list agents, send jobs, print test pages and read history,
/// while linking, updating and deleting also require the admin role.
/// </summary>
[ApiController]
[Route("api/impresion")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class ImpresionController : ControllerBase
{
    private readonly ApplicationDbContext _db;
    private readonly ColaImpresion _cola;
    /// <summary>
    /// Consulted only to compute the online flag when listing agents.
    /// </summary>
    private readonly ConexionesAgentes _conexiones;
    /// <summary>
    /// Used to tell a connected agent it was revoked, after deactivation or deletion has been
    /// saved.
    /// </summary>
    private readonly INotificadorAgentes _notificador;

    public ImpresionController(
        ApplicationDbContext db,
        ColaImpresion cola,
        ConexionesAgentes conexiones,
        INotificadorAgentes notificador)
    {
        _db = db;
        _cola = cola;
        _conexiones = conexiones;
        _notificador = notificador;
    }

    private string? UsuarioId =>
        User.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    /// <summary>
    /// Yields a company id only when the user exists, is active and belongs to a company. The cast
    /// to Guid? makes FirstOrDefaultAsync return null rather than Guid.Empty when no row matches,
    /// and callers turn that null into 403.
    /// </summary>
    private Task<Guid?> EmpresaAsync() =>
        _db.Users
            .Where(x => x.Id == UsuarioId && x.EsActivo && x.Inquilino != null)
            .Select(x => (Guid?)x.Inquilino!.InquilinoId)
            .FirstOrDefaultAsync();

    // todos los agentes de la empresa, con quién está en línea y qué impresoras tiene
    [HttpGet("agentes")]
    public async Task<ActionResult<List<AgenteImpresionDTO>>> Agentes()
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        // Sorting descending on the bool puts active agents first, then orders by name within each
        // group.
        List<AgenteImpresion> agentes = await _db.AgentesImpresion.AsNoTracking()
            .Where(x => x.InquilinoId == empresa)
            .OrderByDescending(x => x.Activo)
            .ThenBy(x => x.Nombre)
            .ToListAsync();

        // Mapped in memory after the query because the online check and the JSON parsing run in
        // process. An inactive agent is reported offline even if it is still connected.
        return agentes.Select(x => new AgenteImpresionDTO
        {
            Id = x.Id,
            Nombre = x.Nombre,
            Equipo = x.Equipo,
            Version = x.Version,
            Activo = x.Activo,
            EnLinea = x.Activo && _conexiones.EnLinea(x.Id),
            UltimaConexionUtc = x.UltimaConexionUtc,
            Impresoras = LeerImpresoras(x.ImpresorasJson)
        }).ToList();
    }

    [HttpPost("agentes/vincular")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<ActionResult<Guid>> Vincular(VincularAgenteInput input)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        // A code that fails normalization is treated like an unknown one.
        string? codigo = SecretosAgente.NormalizarCodigo(input.Codigo);
        SolicitudVinculacionAgente? solicitud = codigo is null ? null :
            await _db.SolicitudesVinculacionAgente
                .FirstOrDefaultAsync(x => x.Codigo == codigo);

        // Unknown and expired codes give the same 404.
        if (solicitud is null || solicitud.ExpiraUtc < DateTime.UtcNow)
            return NotFound("El código no existe o ya venció. Pide al equipo un código nuevo.");

        // A request already bound to an agent gives 409, so each code produces at most one agent
        // through this check.
        if (solicitud.AgenteId is not null)
            return Conflict("Ese código ya se usó.");

        // The agent keeps only the hash; the raw token is left on the request in TokenPorEntregar.
        string token = SecretosAgente.NuevoToken();
        AgenteImpresion agente = new()
        {
            Id = Guid.NewGuid(),
            InquilinoId = empresa.Value,
            Nombre = input.Nombre.Trim(),
            Equipo = solicitud.Equipo,
            Version = solicitud.Version,
            TokenHash = SecretosAgente.Hash(token),
            Activo = true,
            CreadoPor = UsuarioId,
            CreadoUtc = DateTime.UtcNow
        };
        _db.AgentesImpresion.Add(agente);

        // Binding the request to the new agent is what makes a second attempt hit the conflict
        // check. The agent and the request change are committed by the same SaveChangesAsync.
        solicitud.AgenteId = agente.Id;
        solicitud.TokenPorEntregar = token;

        await _db.SaveChangesAsync();

        return agente.Id;
    }

    [HttpPut("agentes/{id:guid}")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<IActionResult> Actualizar(Guid id, ActualizarAgenteInput input)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        AgenteImpresion? agente = await _db.AgentesImpresion
            .FirstOrDefaultAsync(x => x.Id == id && x.InquilinoId == empresa);
        if (agente is null) return NotFound();

        // True only for an active to inactive change, so reactivating or re-saving an inactive
        // agent sends no revocation.
        bool desactivado = agente.Activo && !input.Activo;

        agente.Nombre = input.Nombre.Trim();
        agente.Activo = input.Activo;

        // Saved before notifying; if the save throws, no revocation is sent.
        await _db.SaveChangesAsync();

        // Un agente desactivado no debe quedarse conectado.
        if (desactivado)
            await _notificador.RevocadoAsync(agente.Id);

        return NoContent();
    }

    [HttpDelete("agentes/{id:guid}")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public async Task<IActionResult> Eliminar(Guid id)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        AgenteImpresion? agente = await _db.AgentesImpresion
            .FirstOrDefaultAsync(x => x.Id == id && x.InquilinoId == empresa);
        if (agente is null) return NotFound();

        // The agent's jobs are removed in the same save as the agent itself.
        _db.TrabajosImpresion.RemoveRange(
            _db.TrabajosImpresion.Where(x => x.AgenteId == id && x.InquilinoId == empresa));

        _db.AgentesImpresion.Remove(agente);
        await _db.SaveChangesAsync();

        // Sent only after the deletion is committed.
        await _notificador.RevocadoAsync(id);

        return NoContent();
    }

    /// <summary>
    /// The body limit covers the base64 text, which is about a third larger than the decoded bytes.
    /// </summary>
    [HttpPost("trabajos")]
    [RequestSizeLimit(22_020_096)]
    public async Task<ActionResult<Guid>> Enviar(EnviarTrabajoImpresionInput input)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        byte[] contenido;
        // Malformed base64 returns 400 before anything is queued.
        try { contenido = Convert.FromBase64String(input.ContenidoBase64); }
        catch (FormatException) { return BadRequest("El contenido no es base64 válido."); }

        return await EncolarAsync(
            empresa.Value, input.AgenteId, input.Impresora,
            input.Formato, input.Documento, contenido, input.Copias);
    }

    [HttpPost("prueba")]
    public async Task<ActionResult<Guid>> Prueba(PruebaImpresionInput input)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        // Confirms here that the agent belongs to the caller's company before a PDF is generated
        // for it.
        AgenteImpresion? agente = await _db.AgentesImpresion.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == input.AgenteId && x.InquilinoId == empresa);
        if (agente is null) return NotFound("Agente de impresión no encontrado.");

        // Null when the company row has no title or is not found, and passed on as null.
        string? empresaNombre = await _db.Inquilinos.AsNoTracking()
            .Where(x => x.InquilinoId == empresa)
            .Select(x => x.TituloEmpresa)
            .FirstOrDefaultAsync();

        string? operador = User.Identity?.Name;

        // The page is built on the server with the current UTC time and is queued as a single PDF
        // copy.
        byte[] pdf = PaginaPruebaImpresion.Generar(
            empresaNombre, agente.Nombre, agente.Equipo,
            input.Impresora, operador, DateTime.UtcNow);

        return await EncolarAsync(
            empresa.Value, agente.Id, input.Impresora, FormatoImpresion.Pdf,
            "Página de prueba", pdf, 1);
    }

    [HttpGet("trabajos")]
    public async Task<ActionResult<List<TrabajoImpresionDTO>>> Trabajos(
        [FromQuery] Guid? agenteId, [FromQuery] int cantidad = 50)
    {
        Guid? empresa = await EmpresaAsync();
        if (empresa is null) return Forbid();

        // For example, 0 becomes 1 and 500 becomes 200.
        cantidad = Math.Clamp(cantidad, 1, 200);

        IQueryable<TrabajoImpresion> consulta = _db.TrabajosImpresion.AsNoTracking()
            .Where(x => x.InquilinoId == empresa);

        // The company filter still applies, so an agent id from another company yields an empty
        // list.
        if (agenteId is not null)
            consulta = consulta.Where(x => x.AgenteId == agenteId);

        // Take runs before the inner join, so jobs whose agent row is gone are dropped afterward
        // and fewer than cantidad items can come back.
        return await consulta.OrderByDescending(x => x.CreadoUtc).Take(cantidad)
            .Join(_db.AgentesImpresion, t => t.AgenteId, a => a.Id, (t, a) => new TrabajoImpresionDTO
            {
                Id = t.Id,
                AgenteId = t.AgenteId,
                Agente = a.Nombre,
                Impresora = t.Impresora,
                Documento = t.Documento,
                Formato = t.Formato,
                Copias = t.Copias,
                Estado = t.Estado,
                Error = t.Error,
                CreadoPor = t.CreadoPor,
                CreadoUtc = t.CreadoUtc,
                CompletadoUtc = t.CompletadoUtc
            })
            .ToListAsync();
    }

    /// <summary>
    /// Records the current user as creator. Only ErrorColaImpresion is turned into a 400 carrying
    /// its message, and any other exception propagates.
    /// </summary>
    private async Task<ActionResult<Guid>> EncolarAsync(
        Guid empresa, Guid agenteId, string impresora,
        FormatoImpresion formato, string documento, byte[] contenido, int copias)
    {
        try
        {
            TrabajoImpresion trabajo = await _cola.EncolarAsync(
                empresa, agenteId, impresora, formato, documento, contenido, copias,
                UsuarioId);

            return trabajo.Id;
        }
        catch (ErrorColaImpresion ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Null, blank, malformed JSON or a JSON null all yield an empty list, so one bad stored value
    /// does not fail the whole agent listing.
    /// </summary>
    internal static List<ImpresoraLocalDTO> LeerImpresoras(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            return System.Text.Json.JsonSerializer
                .Deserialize<List<ImpresoraLocalDTO>>(json) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }
}
