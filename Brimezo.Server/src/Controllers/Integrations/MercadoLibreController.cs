/*
 * Exposes marketplace account and order endpoints under api/mercadolibre, each a thin wrapper that
 * hands a delegate to RunAsync. RunAsync identifies the caller, decides which company (tenant) the
 * call acts for, checks admin rights in that company, and only then runs the delegate against
 * MercadoLibreService. Every successful result is returned as 200 with the delegate's value, and
 * service errors become their own status codes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.MercadoLibre;
using Brimezo.Shared.DTOs;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.Integrations;

[ApiController]
[Route("api/mercadolibre")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class MercadoLibreController(ApplicationDbContext db, MercadoLibreService service) : ControllerBase
{
    [HttpGet("status")]
    public Task<IActionResult> Status(CancellationToken ct) => RunAsync(async (tenant, _) => await service.StatusAsync(tenant, ct), ct);
    [HttpPost("authorize")]
    public Task<IActionResult> AuthorizeAccount(CancellationToken ct) => RunAsync(async (tenant, user) => await service.AuthorizeAsync(tenant, user, ct), ct);
    [HttpPost("callback")]
    public Task<IActionResult> Callback(MercadoLibreCallbackDTO request, CancellationToken ct) => RunAsync(async (tenant, user) => { await service.CompleteAsync(tenant, user, request, ct); return new { Connected = true }; }, ct);
    [HttpDelete("connection")]
    public Task<IActionResult> Disconnect(CancellationToken ct) => RunAsync(async (tenant, _) => { await service.DisconnectAsync(tenant, ct); return new { Connected = false }; }, ct);
    [HttpGet("orders")]
    public Task<IActionResult> Orders([FromQuery] int offset = 0, [FromQuery] int limit = 20, CancellationToken ct = default) => RunAsync(async (tenant, _) => await service.OrdersAsync(tenant, offset, limit, ct), ct);
    [HttpGet("imports")]
    public Task<IActionResult> Imports([FromQuery] int offset = 0, [FromQuery] int limit = 20, CancellationToken ct = default) => RunAsync(async (tenant, _) => await service.ImportedAsync(tenant, offset, limit, ct), ct);
    [HttpPost("orders/{orderId:long}/import")]
    public Task<IActionResult> Import(long orderId, CancellationToken ct) => RunAsync(async (tenant, _) => await service.ImportAsync(tenant, orderId, ct), ct);

    private async Task<IActionResult> RunAsync<T>(Func<Guid, string, Task<T>> action, CancellationToken ct)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(userId) || !User.IsInRole("admin")) return Forbid();
        var user = await db.Users.AsNoTracking().Include(x => x.Inquilino).SingleOrDefaultAsync(x => x.Id == userId, ct);
        if (user is null) return Unauthorized();
        // A tenant claim takes precedence over the user's stored company; a malformed or empty
        // Guid in the claim is refused rather than falling back.
        var claimTenant = User.FindFirstValue("InquilinoId");
        Guid tenant;
        if (claimTenant is not null)
        {
            if (!Guid.TryParse(claimTenant, out tenant) || tenant == Guid.Empty) return Forbid();
        }
        else tenant = user.Inquilino?.InquilinoId ?? Guid.Empty;
        if (tenant == Guid.Empty) return Forbid();
        // Users with any company assignment must hold an active admin role in this tenant; users
        // with none may act only for their own stored company.
        var assigned = await db.UsuarioEmpresas.AnyAsync(x => x.UserId == userId, ct);
        if (assigned)
        {
            var roles = await db.UsuarioEmpresas.Where(x => x.UserId == userId && x.InquilinoId == tenant && x.Activo).Select(x => x.RoleId).ToListAsync(ct);
            // Matches either a role id of "admin" or a role id whose role Name is "admin"; an
            // empty list always forbids.
            if (!roles.Contains("admin") && !await db.Roles.AnyAsync(x => roles.Contains(x.Id) && x.Name == "admin", ct)) return Forbid();
        }
        else if (user.Inquilino?.InquilinoId != tenant) return Forbid();
        // Only MercadoLibreException is mapped to a status and message; any other exception
        // propagates.
        try { return Ok(await action(tenant, userId)); }
        catch (MercadoLibreException exception) { return StatusCode(exception.StatusCode, new { message = exception.Message }); }
    }
}
