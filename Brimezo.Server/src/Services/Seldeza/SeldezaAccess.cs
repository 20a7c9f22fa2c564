/*
 * Turns an authenticated principal and its roles into the quote permissions used by the catalog
 * code. An admin can manage and sell, a ventas member can sell, and anyone else gets an empty
 * access with no identity. Allows then decides whether a quote request stays within what a
 * non-seller may ask for.
 */
using System.Security.Claims;

namespace Brimezo.Server.Services.Seldeza;
public class SeldezaAccess
{
    public string? UserId { get; init; }
    public string? Name { get; init; }
    public bool CanSell { get; init; }
    public bool CanManage { get; init; }
    public static SeldezaAccess FromMembership(ClaimsPrincipal user, IEnumerable<string> roles, string? name)
    {
        var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
        // Any missing piece, or a tenant claim other than SeldezaCatalog.TenantId, yields the
        // default instance with both permissions false and no identity.
        if (user.Identity?.IsAuthenticated != true || string.IsNullOrWhiteSpace(id) || !Guid.TryParse(user.FindFirstValue("InquilinoId"), out var tenant) || tenant != SeldezaCatalog.TenantId) return new();
        // Role names match regardless of case, so Admin or VENTAS count as well.
        var set = roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var manage = set.Contains("admin");
        var sell = manage || set.Contains("ventas");
        return new()
        {
            UserId = sell ? id : null,
            Name = sell ? name : null,
            CanSell = sell,
            CanManage = manage
        };
    }
    /// <summary>
    /// A seller may send anything. Others are limited to non-descuento lists and to catalogue lines
    /// with no free text and no price. A null line list passes here and is rejected later by
    /// Calculate.
    /// </summary>
    public bool Allows(SeldezaQuoteRequest request)
        => CanSell || (request.PriceList != Catalogo.Descuento &&
                       request.Lines?.Any(x => x == null || x.Id == 0 || x.Description != null ||
                                               x.UnitPrice != null) != true);
    static class Catalogo
    {
        public const string Descuento = "descuento";
    }
}
