/*
 * Serves shipments built from customer messages: selecting and analyzing messages, then creating,
 * editing, fetching and searching shipments. Every action runs through Ejecutar, which first works
 * out the caller's company ids and hands them to the service call or query, so each read and write
 * is limited to those companies. An EmbarqueException thrown while resolving companies or inside
 * the service becomes an HTTP response with its status and message. Search is the only action that
 * queries the context directly instead of going through EmbarqueService.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Server.Services.Embarques;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Tools;

[ApiController, Route("api/embarques"), Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class EmbarqueMensajesController : ControllerBase
{
    private readonly ApplicationDbContext db;
    private readonly EmbarqueService service;
    public EmbarqueMensajesController(ApplicationDbContext db, EmbarqueService service)
    {
        this.db = db;
        this.service = service;
    }

    /// <summary>
    /// Builds the caller's company list from the active UsuarioEmpresas links plus the user's own
    /// Inquilino. Distinct drops the repeat when the own company also has an active link. It throws
    /// 403 when the user row is missing or has no Inquilino.
    /// </summary>
    async Task<List<Guid>> Empresas()
    {
        var uid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!;
        var user = await db.Users.Include(x => x.Inquilino).SingleOrDefaultAsync(x => x.Id == uid);
        if (user?.Inquilino == null) throw new EmbarqueException(403, "Sesión sin empresa.");
        var ids = await db.UsuarioEmpresas.Where(x => x.UserId == uid && x.Activo).Select(x => x.InquilinoId).ToListAsync();
        ids.Add(user.Inquilino.InquilinoId);
        return ids.Distinct().ToList();
    }

    async Task<ActionResult<T>> Ejecutar<T>(Func<List<Guid>, Task<T>> action)
    {
        // Company resolution runs inside the try, so Empresas' 403 also reaches the client as a
        // status code; any other exception type propagates.
        try { return await action(await Empresas()); }
        catch (EmbarqueException ex) { return StatusCode(ex.Status, ex.Message); }
    }

    [HttpPost("desde-mensajes/seleccion")]
    public Task<ActionResult<List<EmbarqueEvidenciaDTO>>> Seleccion(AnalizarEmbarqueMensajesDTO dto) => Ejecutar(async empresas =>
    {
        var lista = await service.Seleccionar(dto.InteraccionIds, empresas, HttpContext.RequestAborted);
        return service.Evidencias(lista, false);
    });

    [HttpPost("desde-mensajes/analizar")]
    public Task<ActionResult<EmbarqueAnalisisDTO>> Analizar(AnalizarEmbarqueMensajesDTO dto) => Ejecutar(empresas =>
        service.Analizar(dto, User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!, empresas, HttpContext.RequestAborted));

    /// <summary>
    /// A null id makes Guardar create a shipment; Editar passes the route id instead.
    /// </summary>
    [HttpPost]
    public Task<ActionResult<EmbarqueFichaDTO>> Crear(EmbarqueRevisionDTO dto) => Ejecutar(empresas =>
        service.Guardar(null, dto, User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!, empresas, HttpContext.RequestAborted));

    [HttpPut("{id:guid}")]
    public Task<ActionResult<EmbarqueFichaDTO>> Editar(Guid id, EmbarqueRevisionDTO dto) => Ejecutar(empresas =>
        service.Guardar(id, dto, User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!, empresas, HttpContext.RequestAborted));

    [HttpGet("{id:guid}")]
    public Task<ActionResult<EmbarqueFichaDTO>> Obtener(Guid id) => Ejecutar(empresas => service.Obtener(id, empresas, HttpContext.RequestAborted));

    /// <summary>
    /// A null q skips the text filter; otherwise q must appear in the provider, carrier or tracking
    /// code. Results are newest modification first and capped at 100.
    /// </summary>
    [HttpGet]
    public Task<ActionResult<List<EmbarqueEtiquetaDTO>>> Buscar([FromQuery] string? q) => Ejecutar(async empresas =>
        await db.Embarques.AsNoTracking()
            .Where(x => empresas.Contains(x.InquilinoId) && (q == null || x.Proveedor.Contains(q) || x.Paqueteria.Contains(q) || x.CodigoRastreo.Contains(q)))
            .OrderByDescending(x => x.ModificadoUtc).Take(100)
            .Select(x => new EmbarqueEtiquetaDTO { Id = x.Id, Version = x.Version, Tipo = x.Tipo, Paqueteria = x.Paqueteria, Proveedor = x.Proveedor, CodigoRastreo = x.CodigoRastreo })
            .ToListAsync(HttpContext.RequestAborted));
}
