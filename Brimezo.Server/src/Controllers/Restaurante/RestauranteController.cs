/*
 * Exposes the live restaurant operations over HTTP and sends every endpoint through Run, which
 * works out the caller's company and permissions before calling a restaurant service. Each
 * endpoint passes Run a lambda that receives an Acceso (company, user id, permissions), plus an
 * optional predicate over the permissions that must hold for that endpoint. The company never
 * comes from the request body or route. The database context and configuration are used only by
 * Run, while services needed by a few endpoints are injected per action with FromServices. Results
 * come back as 200 OK, and a RestauranteException from a service becomes its own status code with
 * a message.
 */
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Restaurante;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.Restaurante;

/// <summary>
/// API propia de la operación viva. El cliente no envía empresa: se toma del usuario autenticado.
/// </summary>
[ApiController]
[Route("api/restaurante")]
[Authorize(AuthenticationSchemes = "Bearer")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class RestauranteController(
    ApplicationDbContext db,
    RestauranteService service,
    IConfiguration config) : ControllerBase
{
    /// <summary>
    /// Only Run's entry check applies here, so every admitted user can read the board.
    /// </summary>
    [HttpGet("tablero")]
    public Task<IActionResult> Tablero(CancellationToken ct) => Run(async acceso =>
    {
        var t = await service.Tablero(acceso.Tenant, ct);
        // Permissions are attached to the result, and when VerHistorial is missing, accounts with
        // CerradaUtc set are removed from the returned list.
        t.Permisos = acceso.Permisos;
        if (!acceso.Permisos.VerHistorial)
        {
            t.Cuentas.RemoveAll(x => x.CerradaUtc != null);
        }
        return t;
    }, ct);

    [HttpGet("identidad")]
    public Task<IActionResult> Identidad(CancellationToken ct) => Run(
        a => service.Identidad(a.Tenant, ct), ct);

    /// <summary>
    /// An omitted buscar query parameter binds as an empty string and is passed to the service
    /// unchanged.
    /// </summary>
    [HttpGet("productos")]
    public Task<IActionResult> Productos(string buscar = "", CancellationToken ct = default) => Run(
        a => service.Productos(a.Tenant, buscar, ct), ct,
        p => p.TomarPedidos);

    /// <summary>
    /// The response echoes the Id from the request rather than a value produced by the service;
    /// Abrir and Enviar do the same.
    /// </summary>
    [HttpPost("mesas")]
    public Task<IActionResult> CrearMesa(CrearMesaRequest r, CancellationToken ct) => Run(async a =>
    {
        await service.CrearMesa(a.Tenant, a.UserId, r, ct);
        return new { Id = r.Id };
    }, ct, p => p.AdministrarMesas);

    [HttpPost("cuentas")]
    public Task<IActionResult> Abrir(AbrirCuentaRequest r, CancellationToken ct) => Run(async a =>
    {
        await service.Abrir(a.Tenant, a.UserId, r, ct);
        return new { Id = r.Id };
    }, ct, p => p.TomarPedidos);

    [HttpPost("comandas")]
    public Task<IActionResult> Enviar(EnviarComandaRequest r, CancellationToken ct) => Run(async a =>
    {
        await service.Enviar(a.Tenant, a.UserId, r, ct);
        return new { Id = r.Id };
    }, ct, p => p.TomarPedidos);

    /// <summary>
    /// The predicate reads r.Estado, so the required right depends on the requested state; model
    /// binding has already filled r before Run calls the predicate.
    /// </summary>
    [HttpPost("lineas/{id:guid}/estado")]
    public Task<IActionResult> Cambiar(Guid id, CambiarLineaRequest r, CancellationToken ct) => Run(async a =>
    {
        await service.Cambiar(a.Tenant, a.UserId, id, r, ct);
        return new { id };
    }, ct, p => RestaurantePermisos.PuedeCambiar(p, r.Estado));

    [HttpPost("cuentas/{id:guid}/cerrar-servicio")]
    public Task<IActionResult> Cerrar(Guid id, CerrarServicioRequest r, CancellationToken ct) => Run(async a =>
    {
        await service.Cerrar(a.Tenant, a.UserId, id, r, ct);
        return new { id };
    }, ct, p => p.CerrarServicio);

    /// <summary>
    /// The estacion value binds from the query string. Either order-taking or preparation rights
    /// are enough for a station ticket, while the cash ticket below needs CerrarServicio.
    /// </summary>
    [HttpGet("comandas/{id:guid}/ticket")]
    public Task<IActionResult> TicketComanda(
        Guid id,
        EstacionRestaurante estacion,
        [FromServices] RestauranteTicketService tickets,
        CancellationToken ct) => Run(
        a => tickets.Comanda(a.Tenant, id, estacion, ct),
        ct,
        p => p.TomarPedidos || p.Preparar);

    [HttpGet("cuentas/{id:guid}/ticket")]
    public Task<IActionResult> TicketCaja(
        Guid id,
        [FromServices] RestauranteTicketService tickets,
        CancellationToken ct) => Run(
        a => tickets.Caja(a.Tenant, id, ct),
        ct,
        p => p.CerrarServicio);

    /// <summary>
    /// The lambda ignores Acceso, so the lookup gets no company, but Run still checks the user and
    /// AdministrarMesas; the request body is capped at 4096 bytes.
    /// </summary>
    [HttpPost("impresion/vinculacion/consultar")]
    [RequestSizeLimit(4096)]
    public Task<IActionResult> ConsultarImpresora(
        ConsultarImpresoraRestauranteRequest request,
        [FromServices] RestauranteVinculacionImpresionService pairing,
        CancellationToken ct) => Run(
        _ => pairing.Consultar(request, ct),
        ct,
        p => p.AdministrarMesas);

    /// <summary>
    /// Approval, unlike the lookup, receives the caller's company and user id.
    /// </summary>
    [HttpPost("impresion/vinculacion/aprobar")]
    [RequestSizeLimit(4096)]
    public Task<IActionResult> VincularImpresora(
        VincularImpresoraRestauranteRequest request,
        [FromServices] RestauranteVinculacionImpresionService pairing,
        CancellationToken ct) => Run(
        a => pairing.Vincular(a.Tenant, a.UserId, request, ct),
        ct,
        p => p.AdministrarMesas);

    [HttpGet("impresion/agentes")]
    public Task<IActionResult> AgentesImpresion(
        [FromServices] RestauranteImpresionService printing,
        CancellationToken ct) => Run(
        a => printing.Agentes(a.Tenant, ct),
        ct,
        p => p.TomarPedidos || p.Preparar || p.CerrarServicio);

    [HttpPost("comandas/{id:guid}/imprimir")]
    public Task<IActionResult> ImprimirComanda(
        Guid id,
        EstacionRestaurante estacion,
        ImprimirTicketRestauranteRequest request,
        [FromServices] RestauranteImpresionService printing,
        CancellationToken ct) => Run(
        a => printing.Comanda(a.Tenant, a.UserId, id, estacion, request, ct),
        ct,
        p => p.TomarPedidos || p.Preparar);

    [HttpPost("cuentas/{id:guid}/imprimir")]
    public Task<IActionResult> ImprimirCaja(
        Guid id,
        ImprimirTicketRestauranteRequest request,
        [FromServices] RestauranteImpresionService printing,
        CancellationToken ct) => Run(
        a => printing.Caja(a.Tenant, a.UserId, id, request, ct),
        ct,
        p => p.CerrarServicio);

    /// <summary>
    /// Any of the three rights lets a caller query a job, and the service also receives them as two
    /// flags: order-or-preparation rights, and CerrarServicio.
    /// </summary>
    [HttpGet("impresion/trabajos/{id:guid}")]
    public Task<IActionResult> EstadoImpresion(
        Guid id,
        [FromServices] RestauranteImpresionService printing,
        CancellationToken ct) => Run(
        a => printing.Estado(
            a.Tenant, a.UserId, id,
            a.Permisos.TomarPedidos || a.Permisos.Preparar,
            a.Permisos.CerrarServicio,
            ct),
        ct,
        p => p.TomarPedidos || p.Preparar || p.CerrarServicio);

    [HttpGet("cobro-opciones")]
    public Task<IActionResult> OpcionesCobro(
        [FromServices] RestauranteCobroService cobros,
        CancellationToken ct) => Run(
        a => cobros.Opciones(a.Tenant, ct),
        ct,
        p => p.CerrarServicio);

    /// <summary>
    /// Charging requires the same CerrarServicio right as closing the service and printing the cash
    /// ticket.
    /// </summary>
    [HttpPost("cuentas/{id:guid}/cobrar")]
    public Task<IActionResult> Cobrar(
        Guid id,
        CobrarRestauranteRequest r,
        [FromServices] RestauranteCobroService cobros,
        CancellationToken ct) => Run(
        a => cobros.Cobrar(a.Tenant, a.UserId, id, r, ct),
        ct,
        p => p.CerrarServicio);

    /// <summary>
    /// Checks run in this order: feature flag (404), user claim and active user row (401), company
    /// claim (403), then role-based permissions (403); the action runs only after all of them pass.
    /// </summary>
    private async Task<IActionResult> Run<T>(
        Func<Acceso, Task<T>> action,
        CancellationToken ct,
        Func<RestaurantePermisosDTO, bool>? permite = null)
    {
        // If Restaurante:Habilitado is false or absent, GetValue<bool> yields false and every
        // endpoint answers 404.
        if (!config.GetValue<bool>("Restaurante:Habilitado")) return NotFound();
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (User.Identity?.IsAuthenticated != true || string.IsNullOrEmpty(userId))
            return Unauthorized();
        // The user row is read on every request, so a deactivated user is refused even while their
        // token remains valid.
        var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(x => x.Id == userId, ct);
        if (user is null || !user.EsActivo) return Unauthorized();
        // The company comes only from the InquilinoId claim; a missing or unparsable value, or
        // Guid.Empty, is refused.
        if (!Guid.TryParse(User.FindFirstValue("InquilinoId"), out var tenant) || tenant == Guid.Empty)
            return Forbid();
        // Only active memberships in this company count; with none, the permissions are built from
        // an empty set of role names.
        var roles = await db.UsuarioEmpresas.AsNoTracking()
            .Where(x => x.UserId == userId && x.InquilinoId == tenant && x.Activo)
            .Select(x => x.RoleId).ToArrayAsync(ct);
        var permisos = RestaurantePermisos.DesdeRoles(
            await RolesUsuario.ObtenerNombresAsync(db, roles));
        // && binds tighter than ||, so the request is refused when the entry check fails, or when
        // a predicate is given and returns false.
        if (!RestaurantePermisos.PuedeEntrar(permisos) || permite is not null && !permite(permisos))
            return Forbid();

        try
        {
            // Only RestauranteException is caught below; any other exception propagates out of
            // Run.
            return Ok(await action(new(tenant, userId, permisos)));
        }
        catch (RestauranteException ex)
        {
            // The status code is taken from the exception, and its text is returned in a message
            // field.
            return StatusCode(ex.Status, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Holds the caller details that Run builds after its checks pass and hands to each endpoint's
    /// action.
    /// </summary>
    private sealed record Acceso(Guid Tenant, string UserId, RestaurantePermisosDTO Permisos);
}
