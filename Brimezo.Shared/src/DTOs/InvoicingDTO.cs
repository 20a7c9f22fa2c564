/*
 * Groups the transfer shapes for a marketplace connection, monthly reporting and onboarding. The
 * marketplace types cover connection status, the authorization URL, a callback code and state
 * whose lengths are checked by data annotations, and a page of orders with their items. The
 * monthly types pair invoice and payment rows with totals carried as plain values. The onboarding
 * types pair a checklist with its counts.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs;

public class MercadoLibreStatusDTO
{
    /// <summary>
    /// Configured and Connected are separate flags, so a connection can be configured yet not
    /// connected; the seller fields are nullable and can stay null.
    /// </summary>
    public bool Configured { get; set; }
    public bool Connected { get; set; }
    public long? SellerId { get; set; }
    public string? Nickname { get; set; }
    public DateTime? ConnectedAtUtc { get; set; }
}

public class MercadoLibreAuthorizationDTO
{
    public string? Url { get; set; }
}

public class MercadoLibreCallbackDTO
{
    /// <summary>
    /// Required rejects null and empty strings, and StringLength caps the code at 2048 characters;
    /// both apply only when a DataAnnotations validator runs on the object.
    /// </summary>
    [Required, StringLength(2048)]
    public string Code { get; set; }

    /// <summary>
    /// State is capped at 128 characters under the same validation rules as Code.
    /// </summary>
    [Required, StringLength(128)]
    public string State { get; set; }
}

public class MercadoLibreOrdersDTO
{
    /// <summary>
    /// Total, Offset and Limit are paging figures set by the producer; nothing here checks them
    /// against the number of Orders.
    /// </summary>
    public int Total { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
    /// <summary>
    /// Collections start empty so callers can iterate or add without a null check.
    /// </summary>
    public List<MercadoLibreOrderDTO> Orders { get; set; } = [];
}

public class MercadoLibreOrderDTO
{
    public string? Id { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    public string? Currency { get; set; }
    public decimal Total { get; set; }
    public decimal PaidAmount { get; set; }
    public string? PackId { get; set; }
    public string? ShippingId { get; set; }
    public DateTime? ImportedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public List<MercadoLibreOrderItemDTO> Items { get; set; } = [];
}

public class MercadoLibreOrderItemDTO
{
    public string? ItemId { get; set; }
    public string? Title { get; set; }
    public string? SellerSku { get; set; }
    public string? VariationId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public class MonthlyInvoiceDTO
{
    public DateTime Fecha { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string TipoDeComprobante { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public decimal Total { get; set; }
    public string EmisorNombre { get; set; } = string.Empty;
    public string EmisorRfc { get; set; } = string.Empty;
    public string ReceptorNombre { get; set; } = string.Empty;
    public string ReceptorRfc { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
}

public class MonthlyPaymentDTO
{
    public Guid PagoId { get; set; }
    public int FolioPago { get; set; }
    public DateTime FechaPago { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public string ClienteRfc { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public decimal ImportePagado { get; set; }
    public string Comentarios { get; set; } = string.Empty;
}

public class MonthlyReportDTO
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    /// <summary>
    /// The report lists default to empty arrays, and TotalInvoiced and TotalPayments are stored
    /// figures, not sums of these lists, so the producer must keep them consistent.
    /// </summary>
    public IReadOnlyList<MonthlyInvoiceDTO> Invoices { get; set; } = Array.Empty<MonthlyInvoiceDTO>();
    public IReadOnlyList<MonthlyPaymentDTO> Payments { get; set; } = Array.Empty<MonthlyPaymentDTO>();
    public decimal TotalInvoiced { get; set; }
    public decimal TotalPayments { get; set; }
}

public class OnboardingStatusDTO
{
    /// <summary>
    /// The three counts are set independently; nothing here makes TotalItems equal DoneItems plus
    /// PendingItems or the length of Items.
    /// </summary>
    public int TotalItems { get; set; }
    public int DoneItems { get; set; }
    public int PendingItems { get; set; }
    public List<OnboardingItemDTO> Items { get; set; } = new();
}

public class OnboardingItemDTO
{
    public string Id { get; set; }
    public string Category { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    public OnboardingState State { get; set; }
    public string Detail { get; set; }
    public string CtaLink { get; set; }
    public string CtaLabel { get; set; }
    public bool Critical { get; set; }
}
