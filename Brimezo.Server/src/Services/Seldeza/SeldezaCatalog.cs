/*
 * Builds a priced quote from a cart request against the product catalogue, optionally splits its
 * amounts into net and VAT-inclusive figures, and tracks its follow-up history. Calculate
 * validates the request, prices each line from the chosen list and the current product version,
 * and totals it. SeldezaPricing.Apply then rewrites those amounts in place. SeldezaQuoteHistory
 * records the creator and later status changes, guarded by a revision number and idempotent
 * activity ids.
 */
using System.ComponentModel.DataAnnotations;


namespace Brimezo.Server.Services.Seldeza;
public static class SeldezaCatalog
{
    public static readonly Guid TenantId =
        Guid.Parse("7ec4074b-5ae4-48eb-b337-518750994205");
    /// <summary>
    /// Throws ArgumentException with a user-facing message at the first problem found, so a quote
    /// is either fully built or not returned at all.
    /// </summary>
    public static SeldezaQuote Calculate(SeldezaQuoteRequest request,
                                         IEnumerable<SeldezaProduct> catalog, SeldezaPricing? pricing = null)
    {
        // Because && binds tighter than ||, the email test only fails for a non-empty address that
        // does not validate; PriceMode may be null, and Apply then defaults it.
        if (request.Id == Guid.Empty || string.IsNullOrWhiteSpace(request.Customer) || request.Customer.Length > 120 ||
            (request.Email?.Length ?? 0) > 254 || (request.Phone?.Length ?? 0) > 40 ||
            (request.Notes?.Length ?? 0) > 2000 || !string.IsNullOrEmpty(request.Email) &&
            !new EmailAddressAttribute().IsValid(request.Email) || request.PriceList is not ("exhibicion" or "descuento") ||
            request.PriceMode is not null and not ("con-iva" or "sin-iva") || request.Lines == null ||
            request.Lines.Count is < 1 or > 100 || request.Lines.Any(x => x == null))
            throw new ArgumentException("Revisa los datos del cliente y los productos de la cotización.");
        // Inactive products are left out, so a cart line pointing at one fails like an unknown id;
        // duplicate ids in the catalogue would make ToDictionary throw.
        var products = catalog.Where(x => x.Active).ToDictionary(x => x.Id);
        // La página compara esta versión al escribir y el alta conserva el precio
        // que el cliente del catálogo reconoció. Si la lista cambió, no se genera
        // un presupuesto a nombre de un documento comercial formal.
        var quote = new SeldezaQuote
        {
            Id = request.Id,
            Customer = request.Customer.Trim(),
            Email = request.Email,
            Phone = request.Phone,
            Notes = request.Notes,
            PriceList = request.PriceList,
            CreatedAt = DateTime.UtcNow
        };
        // Free-text lines all use id 0 and may repeat; only catalogue ids must be unique. Example:
        // ids 5, 0, 0, 7 give two distinct and two non-zero ids, so they pass.
        if (request.Lines.Where(x => x.Id != 0).Select(x => x.Id).Distinct().Count() !=
            request.Lines.Count(x => x.Id != 0))
            throw new ArgumentException("Hay productos repetidos en el carrito.");
        foreach (var line in request.Lines)
        {
            // A description, when sent, must be non-blank and at most 500 characters on any kind
            // of line.
            if ((line.Description?.Length ?? 0) > 500 ||
                line.Description is not null && string.IsNullOrWhiteSpace(line.Description))
                throw new ArgumentException("Escribe una descripción de hasta 500 caracteres en cada renglón.");
            if (line.Id == 0)
            {
                // A free line needs a description, 1 to 999 units and, if priced, at most two
                // decimals. Its total needs no rounding, since an integer times a two-decimal
                // price stays exact.
                if (string.IsNullOrWhiteSpace(line.Description) || line.Quantity is < 1 or > 999 ||
                    line.UnitPrice is < 0 or > 999999999.99m ||
                    line.UnitPrice is decimal freePrice && decimal.Round(freePrice, 2) != freePrice)
                    throw new ArgumentException("Revisa la descripción, cantidad y precio del renglón libre.");
                // A null price makes a text-only line with zero unit price and zero total.
                quote.Lines.Add(new()
                {
                    Description = line.Description.Trim(),
                    Quantity = line.Quantity,
                    IsTextOnly = line.UnitPrice == null,
                    UnitPrice = line.UnitPrice ?? 0,
                    Total = (line.UnitPrice ?? 0) * line.Quantity
                });
                continue;
            }
            // Catalogue lines never accept a client price; it always comes from the selected list.
            if (line.UnitPrice != null)
                throw new ArgumentException("El precio de los productos se obtiene de la lista seleccionada.");
            if (line.Quantity is < 1 or > 999 || !products.TryGetValue(line.Id, out var item))
                throw new ArgumentException("Un producto ya no está disponible o su cantidad no es válida. Actualiza el catálogo.");
            var price = request.PriceList == "descuento"
                ? item.precio_descuento : item.precio_exhibicion;
            // This is checked before the version, so a product without a price on this list is
            // reported even when the cart is stale.
            if (price == null)
                throw new ArgumentException($"Consulta con Seldeza el precio de {item.codigo} antes de cotizar.");
            // The version must match exactly, so a cart built before any catalogue edit is
            // rejected rather than priced at the new value.
            if (line.Version != item.Version)
                throw new ArgumentException("El catálogo cambió. Actualiza la página y revisa los precios antes de cotizar.");
            // Example: a unit price of 10.005 times 3 is 30.015, rounded away from zero to 30.02.
            // The exhibition price is kept as PublicPrice even when quoting from the descuento
            // list.
            quote.Lines.Add(new()
            {
                Id = item.Id,
                Code = item.codigo,
                Brand = item.marca,
                Description = line.Description?.Trim() ?? item.producto,
                Quantity = line.Quantity,
                UnitPrice = price.Value,
                PublicPrice = item.precio_exhibicion,
                Total = decimal.Round(price.Value * line.Quantity, 2, MidpointRounding.AwayFromZero)
            });
        }
        // Without a pricing object, the quote keeps catalogue amounts and its VAT fields,
        // PriceMode and Subtotal stay null.
        quote.Total = quote.Lines.Sum(x => x.Total);
        pricing?.Apply(quote, request.PriceMode);
        return quote;
    }
}
public class SeldezaProduct
{
    public int Id { get; set; }
    public long Version { get; set; }
    [Required, StringLength(100)] public string codigo { get; set; } = null!;
    [Required, StringLength(100)] public string marca { get; set; } = null!;
    public bool Active { get; set; } = true;
    [Required, StringLength(500)] public string producto { get; set; } = null!;
    [Range(typeof(decimal), "0", "999999999.99")]
    public decimal? precio_exhibicion { get; set; }
    [Range(typeof(decimal), "0", "999999999.99")]
    public decimal? precio_descuento { get; set; }
}
public class SeldezaQuoteRequest
{
    public Guid Id { get; set; }
    public string PriceList { get; set; } = "exhibicion";
    public string? Customer { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Notes { get; set; }
    public string? PriceMode { get; set; }
    public List<SeldezaCartLine>? Lines { get; set; }
}
public class SeldezaCartLine
{
    public int Id { get; set; }
    public long Version { get; set; }
    public int Quantity { get; set; }
    public string? Description { get; set; }
    public decimal? UnitPrice { get; set; }
}
public class SeldezaQuote
{
    public Guid Id { get; set; }
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, uppercased after the CUB- prefix.
    /// </summary>
    public string Number => "CUB-" + Id.ToString("N").ToUpperInvariant();
    public DateTime CreatedAt { get; set; }
    public string? Customer { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Notes { get; set; }
    public string? PriceList { get; set; }
    public string? PriceMode { get; set; }
    public bool? CatalogPricesIncludeVat { get; set; }
    public decimal? VatRate { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? Vat { get; set; }
    public decimal Total { get; set; }
    public string Status { get; set; } = "generada";
    public string? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    // Concurrencia optimista: quien registra una actualización envía la última
    // revisión que vio para que un seguimiento obsoleto no borre el de otra persona.
    public long Revision { get; set; }
    public List<SeldezaQuoteLine> Lines { get; set; } = [];
    public List<SeldezaQuoteActivity> Activities { get; set; } = [];
}
public class SeldezaQuoteLine
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Brand { get; set; }
    public string? Description { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal? PublicPrice { get; set; }
    public decimal? NetUnitPrice { get; set; }
    public decimal? NetPublicPrice { get; set; }
    public decimal? NetTotal { get; set; }
    public decimal Total { get; set; }
    public bool IsTextOnly { get; set; }
}
public class SeldezaPricing
{
    /// <summary>TRUE when Seldeza' published catalog prices are VAT-inclusive.</summary>
    public bool CatalogPricesIncludeVat { get; init; } = true;
    /// <summary>
    /// Apply throws unless this is between 0 and 1 with at most six decimals.
    /// </summary>
    public decimal VatRate { get; init; } = 0.16m;
    static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Overwrites UnitPrice, PublicPrice and Total with gross amounts in place, so it expects the
    /// catalogue values from Calculate; when prices exclude VAT, a second call would add VAT again.
    /// </summary>
    public void Apply(SeldezaQuote quote, string? priceMode)
    {
        // Example at 0.16 with VAT included: 116.00 gives net 100.00 and gross stays 116.00. With
        // VAT excluded, 100.00 stays as net and becomes gross 116.00.
        decimal Net(decimal value) =>
            CatalogPricesIncludeVat ? Money(value / (1 + VatRate)) : value;
        decimal Gross(decimal value) =>
            CatalogPricesIncludeVat ? value : Money(value * (1 + VatRate));

        if (VatRate < 0 || VatRate > 1 || decimal.Round(VatRate, 6) != VatRate)
            throw new ArgumentException("La tasa de IVA configurada no es válida.");
        // The mode is only recorded, defaulting to con-iva; the same net and gross figures are
        // filled in for either mode.
        quote.PriceMode = priceMode ?? "con-iva";
        quote.VatRate = VatRate;
        quote.CatalogPricesIncludeVat = CatalogPricesIncludeVat;
        foreach (var line in quote.Lines)
        {
            // Retain the authorized catalog values for internal comparison,
            // but expose the taxable, rounded amounts for commercial/portal use.
            line.NetUnitPrice = Net(line.UnitPrice);
            // Net totals come from the rounded line total, not from the net unit price, so they
            // can differ by a cent. Example with VAT included: 7 × 1.00 gives NetTotal 6.03, while
            // 7 × NetUnitPrice 0.86 is 6.02.
            line.NetTotal = Net(line.Total);
            line.NetPublicPrice = line.PublicPrice is decimal publicPrice ? Net(publicPrice) : null;
            line.UnitPrice = Gross(line.UnitPrice);
            line.PublicPrice = line.PublicPrice is decimal publicGross ? Gross(publicGross) : null;
            line.Total = Gross(line.Total);
        }
        quote.Total = quote.Lines.Sum(x => x.Total);
        // VAT is whatever remains after the net subtotal, so Subtotal plus Vat always equals Total
        // despite per-line rounding. Example with VAT excluded: a 300.00 line gives Total 348.00,
        // Subtotal 300.00 and Vat 48.00.
        quote.Subtotal = quote.Lines.Sum(x => x.NetTotal ?? x.Total);
        quote.Vat = quote.Total - quote.Subtotal.Value;
    }
}
public static class SeldezaQuoteHistory
{
    /// <summary>
    /// Stamps the creator and starts the revision at 1. The first activity reuses the quote id, and
    /// an anonymous creator is shown as the catalogue customer.
    /// </summary>
    public static void Created(SeldezaQuote quote, SeldezaAccess access)
    {
        quote.CreatedByUserId = access.UserId;
        quote.CreatedByName = access.Name;
        quote.Revision = 1;
        quote.Activities.Add(new()
        {
            Id = quote.Id,
            At = quote.CreatedAt,
            Status = "generada",
            UserId = access.UserId,
            UserName = access.Name ?? "Cliente del catálogo",
            Note = "Cotización generada."
        });
    }
    public static void Append(SeldezaQuote quote, SeldezaActivityRequest request,
                              SeldezaAccess access)
    {
        // Only sellers may add follow-ups, and this is checked before the request itself is
        // examined.
        if (!access.CanSell) throw new UnauthorizedAccessException();
        if (request == null || request.Id == Guid.Empty ||
            request.Status is not ("generada" or "enviada" or "aceptada" or "rechazada" or "vencida") ||
            (request.Note?.Length ?? 0) > 2000)
            throw new ArgumentException("Revisa el estado y la nota de seguimiento (máximo 2000 caracteres).");
        var note = request.Note?.Trim() ?? "";
        // Un doble clic o una reintento con la misma referencia no debe duplicar
        // el mismo renglón de seguimiento en un alta distinta por error.
        var previous = quote.Activities.FirstOrDefault(x => x.Id == request.Id);
        if (previous != null)
        {
            // The same user, note and status means the same attempt repeated; anything else
            // reusing the id is refused.
            if (previous.UserId == access.UserId && previous.Note == note &&
                previous.Status == request.Status)
                return;
            throw new InvalidOperationException("La referencia de seguimiento ya fue utilizada.");
        }
        // Example: a quote at revision 1 accepts a request with revision 1 and status enviada,
        // then moves to revision 2; another user still sending revision 1 is then refused.
        if (quote.Revision != request.Revision)
            throw new InvalidOperationException(
                "Otra persona actualizó la cotización. Recarga su seguimiento antes de guardar.");
        // A follow-up must change something: either a new status or a non-blank note.
        if (request.Status == quote.Status && note.Length == 0)
            throw new ArgumentException("Escribe una nota o cambia el estado para registrar el seguimiento.");
        quote.Status = request.Status;
        quote.Revision++;
        quote.Activities.Add(new()
        {
            // El cliente conserva una referencia estable por intento: si una
            // recarga vuelve a enviar el mismo seguimiento, no se duplica.
            Id = request.Id,
            At = DateTime.UtcNow,
            Status = request.Status,
            Note = note,
            UserId = access.UserId,
            UserName = access.Name
        });
    }
}
public class SeldezaActivityRequest
{
    public Guid Id { get; set; }
    public long Revision { get; set; }
    public string? Status { get; set; }
    public string? Note { get; set; }
}
public class SeldezaQuoteActivity
{
    public Guid Id { get; set; }
    public DateTime At { get; set; }
    public string? Status { get; set; }
    public string? Note { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
}
