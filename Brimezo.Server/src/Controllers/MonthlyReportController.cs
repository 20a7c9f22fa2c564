/*
 * Serves three admin-only endpoints that build one calendar month's summary of a tenant company's
 * tax invoices and payments, returned as JSON, a sectioned CSV file or a PDF. Each endpoint
 * validates the month, resolves the caller's tenant id and RFC through
 * ObtenerContextoEmpresaAsync, then reads invoices from MongoDB by that RFC as issuer or receiver,
 * and payments from SQL through Entity Framework by tenant id. Invoices are merged by fiscal UUID
 * and tagged "Emitida" or "Recibida" in AgregarFacturas. Totals and CSV sections depend on that
 * tag through EsEmitida. Mongo failures become 503 responses, and identity or configuration
 * problems become 401 or 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Server.Reportes;
using System.Globalization;
using System.Text;

namespace Brimezo.Server.Controllers;

/// <summary>
/// Only bearer-token callers in the admin role reach any action; tenant scoping is enforced
/// separately by the RFC and tenant id each action resolves.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class MonthlyReportController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Built in the constructor rather than injected, so each controller instance, and therefore
    /// each request, gets its own MongoDbContext.
    /// </summary>
    private readonly MongoDbContext _mongoContext;

    public MonthlyReportController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        _context = context;
        _userManager = userManager;
        _mongoContext = new MongoDbContext();
    }

    [HttpGet]
    public async Task<ActionResult<MonthlyReportDTO>> Get([FromQuery] int month = 9, [FromQuery] int? year = null)
    {
        // Rejecting the month before any lookup keeps the DateTime constructor below from
        // receiving an invalid month.
        if (month is < 1 or > 12)
        {
            return BadRequest("El mes debe estar en el rango de 1 a 12.");
        }

        var context = await ObtenerContextoEmpresaAsync();
        if (!string.IsNullOrWhiteSpace(context.ErrorMessage))
        {
            // The tuple's Unauthorized flag separates a missing or unknown session (401) from a
            // user whose company is not set up (400).
            return context.Unauthorized ? Unauthorized(context.ErrorMessage) : BadRequest(context.ErrorMessage);
        }

        // When no year is given, the server's local current year is used.
        var selectedYear = year ?? DateTime.Now.Year;
        var monthStart = new DateTime(selectedYear, month, 1);
        // The range is half-open, [monthStart, monthEnd), and AddMonths rolls over the year, so
        // month 12 ends at the following January 1.
        var monthEnd = monthStart.AddMonths(1);
        var companyRfc = context.CompanyRfc;
        List<MonthlyInvoiceDTO> invoiceDtos;

        try
        {
            // The null-forgiving operator holds because ObtenerContextoEmpresaAsync returns an
            // empty ErrorMessage only on its final path, where the RFC is non-blank.
            invoiceDtos = ObtenerFacturasDelMes(companyRfc!, monthStart, monthEnd);
        }
        catch (MongoConnectionException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "No fue posible conectarse a la base de datos de facturas para generar el reporte.");
        }
        catch (InvalidOperationException ex)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, ex.Message);
        }

        // Pagos se mantienen en SQL Server
        var paymentDtos = await ObtenerPagosDelMes(context.InquilinoId, monthStart, monthEnd);

        // TotalInvoiced adds up Total only for entries tagged Emitida, of every TipoDeComprobante.
        // Received invoices appear in Invoices but are never counted in it.
        var report = new MonthlyReportDTO
        {
            Year = selectedYear,
            Month = month,
            MonthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month),
            Invoices = invoiceDtos,
            Payments = paymentDtos,
            TotalInvoiced = invoiceDtos.Where(x => x.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) == true).Sum(x => x.Total),
            TotalPayments = paymentDtos.Sum(x => x.ImportePagado)
        };

        return report;
    }

    /// <summary>
    /// Resolves the signed-in user's tenant and the company RFC and name used for invoice matching.
    /// Any failure is reported through ErrorMessage instead of an exception.
    /// </summary>
    private async Task<(Guid InquilinoId, string? CompanyRfc, string? CompanyName, bool Unauthorized, string? ErrorMessage)> ObtenerContextoEmpresaAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            return (Guid.Empty, null, null, true, "Sesion invalida, favor de iniciar sesion de nuevo");
        }

        // The user is reloaded with Cliente and Inquilino included because UserManager's result is
        // not used for navigation properties here.
        var dbUser = await _context.Users
            .Include(x => x.Cliente)
            .Include(x => x.Inquilino)
            .FirstOrDefaultAsync(x => x.Id == user.Id);

        if (dbUser == null)
        {
            return (Guid.Empty, null, null, true, "Sesion invalida, favor de iniciar sesion de nuevo");
        }

        if (dbUser.Inquilino == null)
        {
            return (Guid.Empty, null, null, false, "Este usuario no pertenece a ninguna empresa");
        }

        var inquilinoId = dbUser.Inquilino.InquilinoId;
        // Only the RFC_EMISOR and NOMBRE_EMISOR configuration rows for this tenant are fetched. When
        // several exist, FirstOrDefault below takes the first one returned.
        var configuracionEmpresa = await _context.Conceptos
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId &&
                        ((TipoDeConcepto)x.Tipo == TipoDeConcepto.RFC_EMISOR ||
                         (TipoDeConcepto)x.Tipo == TipoDeConcepto.NOMBRE_EMISOR))
            .Select(x => new { x.Tipo, x.Valor })
            .ToListAsync();

        var companyRfc = configuracionEmpresa.FirstOrDefault(x => x.Tipo == TipoDeConcepto.RFC_EMISOR)?.Valor;
        var companyName = configuracionEmpresa.FirstOrDefault(x => x.Tipo == TipoDeConcepto.NOMBRE_EMISOR)?.Valor;

        // The user's own Cliente supplies the RFC only when that Cliente belongs to the same
        // tenant, so another tenant's RFC can never be used for matching.
        if (string.IsNullOrWhiteSpace(companyRfc) && dbUser.Cliente?.InquilinoId == inquilinoId)
        {
            companyRfc = dbUser.Cliente.Rfc;
        }

        if (string.IsNullOrWhiteSpace(companyName) && dbUser.Cliente?.InquilinoId == inquilinoId)
        {
            companyName = dbUser.Cliente.Nombre;
        }

        if (string.IsNullOrWhiteSpace(companyRfc))
        {
            return (inquilinoId, null, null, false, "No esta configurado el RFC de la empresa actual.");
        }

        // The RFC is trimmed and upper-cased because the Mongo filters compare it with exact
        // string equality against Emisor.Rfc and Receptor.Rfc.
        companyRfc = companyRfc.Trim().ToUpperInvariant();
        // The name falls back from configuration, to the same-tenant Cliente name, to the tenant's
        // TituloEmpresa, and finally to the RFC itself, so it is never null on success.
        companyName = !string.IsNullOrWhiteSpace(companyName)
            ? companyName.Trim()
            : dbUser.Inquilino.TituloEmpresa ?? companyRfc;

        return (inquilinoId, companyRfc, companyName, false, null);
    }

    /// <summary>
    /// Runs two Mongo queries, one where the company issued and one where it received, over the
    /// same half-open month. It merges them by UUID and returns the list sorted by date, then by
    /// Folio as a string.
    /// </summary>
    private List<MonthlyInvoiceDTO> ObtenerFacturasDelMes(string companyRfc, DateTime monthStart, DateTime monthEnd)
    {
        // UUID keys are compared case-insensitively, so the same UUID in different letter case
        // counts as one invoice.
        var invoiceMap = new Dictionary<string, MonthlyInvoiceDTO>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var emitidas = _mongoContext.XML4
                .Find(x => x.Emisor.Rfc == companyRfc && x.Fecha >= monthStart && x.Fecha < monthEnd)
                .ToList();

            var recibidas = _mongoContext.XML4
                .Find(x => x.Receptor.Rfc == companyRfc && x.Fecha >= monthStart && x.Fecha < monthEnd)
                .ToList();

            // Emitidas must be added before Recibidas, because AgregarFacturas decides what to do
            // with a UUID based on the tag it already holds.
            AgregarFacturas(invoiceMap, emitidas, "Emitida");
            AgregarFacturas(invoiceMap, recibidas, "Recibida");
        }
        catch (MongoConnectionException)
        {
            // Connection failures are rethrown unchanged so the actions can return their specific
            // "cannot connect" message. Any other Mongo error is wrapped in
            // InvalidOperationException, whose message the actions return with a 503.
            throw;
        }
        catch (MongoException ex)
        {
            throw new InvalidOperationException("No fue posible consultar las facturas del mes. Detalle: " + ex.Message, ex);
        }

        // Folio is a string, so the tiebreak is lexical: "10" sorts before "9".
        return invoiceMap.Values
            .OrderBy(x => x.Fecha)
            .ThenBy(x => x.Folio)
            .ToList();
    }

    /// <summary>
    /// Adds each Comprobante to the map under its UUID with the given tag, skipping test-series and
    /// UUID-less documents.
    /// </summary>
    private void AgregarFacturas(IDictionary<string, MonthlyInvoiceDTO> acumulado, IEnumerable<Comprobante> origen, string tipo)
    {
        foreach (var item in origen)
        {
            // Excluir facturas con serie PRUEBA
            if (string.Equals(item.Serie?.Trim(), "PRUEBA", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var uuid = ObtenerUuid(item);

            // Documents without a stamp UUID cannot be keyed, so they never appear in any report
            // or total.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                continue;
            }

            if (acumulado.TryGetValue(uuid, out var existente))
            {
                // A repeat with the same tag keeps the first entry. A UUID already tagged Emitida
                // that now arrives as Recibida means the company is both issuer and receiver, and
                // the entry is removed, so such an invoice is left out of the report and
                // TotalInvoiced.
                if (!existente.Tipo.Contains(tipo, StringComparison.OrdinalIgnoreCase))
                {
                    acumulado.Remove(uuid);
                }

                continue;
            }

            // Null text fields become empty strings so the CSV and PDF output never sees null
            // values.
            acumulado[uuid] = new MonthlyInvoiceDTO
            {
                Uuid = uuid,
                Serie = item.Serie ?? string.Empty,
                Folio = item.Folio ?? string.Empty,
                Fecha = item.Fecha,
                Tipo = tipo,
                TipoDeComprobante = item.TipoDeComprobante ?? string.Empty,
                EmisorNombre = item.Emisor?.Nombre ?? string.Empty,
                EmisorRfc = item.Emisor?.Rfc ?? string.Empty,
                ReceptorNombre = item.Receptor?.Nombre ?? string.Empty,
                ReceptorRfc = item.Receptor?.Rfc ?? string.Empty,
                Moneda = item.Moneda ?? string.Empty,
                SubTotal = item.SubTotal,
                Total = item.Total
            };
        }
    }

    private static string ObtenerUuid(Comprobante comprobante)
    {
        // Only the first Complemento is inspected. A missing Complemento, stamp or UUID yields an
        // empty string, which AgregarFacturas skips.
        return comprobante?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID ?? string.Empty;
    }

    /// <summary>
    /// Repeats the same lookup as Get, then writes CSV sections: issued income invoices (type "I"),
    /// other issued types except "P", received invoices when includeRecibidas is true, and
    /// payments.
    /// </summary>
    [HttpGet("export")]
    public async Task<IActionResult> Export([FromQuery] int month = 9, [FromQuery] int? year = null, [FromQuery] bool includeRecibidas = true)
    {
        if (month is < 1 or > 12)
        {
            return BadRequest("El mes debe estar en el rango de 1 a 12.");
        }

        var context = await ObtenerContextoEmpresaAsync();
        if (!string.IsNullOrWhiteSpace(context.ErrorMessage))
        {
            return context.Unauthorized ? Unauthorized(context.ErrorMessage) : BadRequest(context.ErrorMessage);
        }

        var selectedYear = year ?? DateTime.Now.Year;
        var monthStart = new DateTime(selectedYear, month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var companyRfc = context.CompanyRfc!;

        List<MonthlyInvoiceDTO> invoiceDtos;
        try
        {
            invoiceDtos = ObtenerFacturasDelMes(companyRfc, monthStart, monthEnd);
        }
        catch (MongoConnectionException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "No fue posible conectarse a la base de datos de facturas.");
        }
        catch (InvalidOperationException ex)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, ex.Message);
        }
        var paymentDtos = await ObtenerPagosDelMes(context.InquilinoId, monthStart, monthEnd);

        // Generar archivo CSV con secciones
        var csv = new StringBuilder();
        var invoiceHeader = "Fecha,Tipo,Serie,Folio,UUID,Emisor RFC,Emisor Nombre,Receptor RFC,Receptor Nombre,Moneda,SubTotal,Total";

        // Separar emitidas y recibidas
        var emitidas = invoiceDtos.Where(EsEmitida).ToList();
        // Every entry not tagged Emitida is treated as received, whatever its TipoDeComprobante.
        var recibidas = invoiceDtos.Where(x => !EsEmitida(x)).ToList();
        var ingresos = emitidas.Where(x => x.TipoDeComprobante == "I").ToList();
        // Issued invoices of type "P" fall into neither list, so they never appear in the CSV.
        var otros = emitidas.Where(x => x.TipoDeComprobante != "I" && x.TipoDeComprobante != "P").ToList();

        void AgregarFilaFactura(MonthlyInvoiceDTO inv)
        {
            // Amounts use the invariant culture so the decimal separator is always a period and
            // never a comma that would split a column.
            csv.AppendLine(string.Join(",",
                inv.Fecha.ToString("yyyy-MM-dd"),
                EscapeCsv(inv.Tipo),
                EscapeCsv(inv.Serie),
                EscapeCsv(inv.Folio),
                EscapeCsv(inv.Uuid),
                EscapeCsv(inv.EmisorRfc),
                EscapeCsv(inv.EmisorNombre),
                EscapeCsv(inv.ReceptorRfc),
                EscapeCsv(inv.ReceptorNombre),
                EscapeCsv(inv.Moneda),
                inv.SubTotal.ToString("F2", CultureInfo.InvariantCulture),
                inv.Total.ToString("F2", CultureInfo.InvariantCulture)));
        }

        // The income section and its header are always written, even when empty. The other
        // sections are written only when they have rows, each preceded by a blank line.
        csv.AppendLine("FACTURAS DE INGRESO");
        csv.AppendLine(invoiceHeader);
        foreach (var inv in ingresos)
        {
            AgregarFilaFactura(inv);
        }

        if (otros.Any())
        {
            csv.AppendLine();
            csv.AppendLine("OTROS COMPROBANTES");
            csv.AppendLine(invoiceHeader);
            foreach (var inv in otros)
            {
                AgregarFilaFactura(inv);
            }
        }

        if (includeRecibidas && recibidas.Any())
        {
            csv.AppendLine();
            csv.AppendLine("FACTURAS RECIBIDAS");
            csv.AppendLine(invoiceHeader);
            foreach (var inv in recibidas)
            {
                AgregarFilaFactura(inv);
            }
        }

        // Seccion de pagos
        csv.AppendLine();
        // The payments section and header are always written, even with no payments.
        csv.AppendLine("PAGOS");
        csv.AppendLine("Fecha Pago,Folio,Cliente RFC,Cliente Nombre,Metodo de Pago,Moneda,Importe,Comentarios");
        foreach (var payment in paymentDtos)
        {
            csv.AppendLine(string.Join(",",
                payment.FechaPago.ToString("yyyy-MM-dd"),
                payment.FolioPago.ToString(),
                EscapeCsv(payment.ClienteRfc),
                EscapeCsv(payment.ClienteNombre),
                EscapeCsv(payment.MetodoPago),
                EscapeCsv(payment.Moneda),
                payment.ImportePagado.ToString("F2", CultureInfo.InvariantCulture),
                EscapeCsv(payment.Comentarios)));
        }

        // Nombre de archivo
        var monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month);
        // D2 pads the month, so month 3 gives "reporte-mensual-<year>-03.csv".
        var fileName = $"reporte-mensual-{selectedYear}-{month:D2}.csv";

        // The UTF-8 byte order mark is prepended so spreadsheet programs detect UTF-8 and display
        // accented names correctly.
        var csvBytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();

        return File(csvBytes, "text/csv", fileName);
    }

    [HttpGet("export/pdf")]
    public async Task<IActionResult> ExportPdf([FromQuery] int month = 9, [FromQuery] int? year = null,
        [FromQuery] bool includeRecibidas = true)
    {
        if (month is < 1 or > 12)
        {
            return BadRequest("El mes debe estar en el rango de 1 a 12.");
        }

        var contextoEmpresa = await ObtenerContextoEmpresaAsync();
        if (!string.IsNullOrWhiteSpace(contextoEmpresa.ErrorMessage))
        {
            return contextoEmpresa.Unauthorized ? Unauthorized(contextoEmpresa.ErrorMessage) : BadRequest(contextoEmpresa.ErrorMessage);
        }

        var selectedYear = year ?? DateTime.Now.Year;
        var monthStart = new DateTime(selectedYear, month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var companyRfc = contextoEmpresa.CompanyRfc!;

        List<MonthlyInvoiceDTO> invoiceDtos;
        try
        {
            invoiceDtos = ObtenerFacturasDelMes(companyRfc, monthStart, monthEnd);
        }
        catch (MongoConnectionException)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "No fue posible conectarse a la base de datos de facturas.");
        }
        catch (InvalidOperationException ex)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, ex.Message);
        }
        var paymentDtos = await ObtenerPagosDelMes(contextoEmpresa.InquilinoId, monthStart, monthEnd);

        // includeRecibidas only filters the rows passed to the PDF. TotalInvoiced is still
        // computed from the full list and covers only issued invoices, as in Get.
        var report = includeRecibidas ? invoiceDtos : invoiceDtos.Where(x => x.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) == true).ToList();
        var reportDto = new MonthlyReportDTO
        {
            Year = selectedYear,
            Month = month,
            MonthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month),
            Invoices = report,
            Payments = paymentDtos,
            TotalInvoiced = invoiceDtos.Where(x => x.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) == true).Sum(x => x.Total),
            TotalPayments = paymentDtos.Sum(x => x.ImportePagado)
        };

        var reportPdf = new PDF_ReporteMensual();
        // The company name and normalized RFC resolved earlier are passed along with the DTO to
        // build the document bytes.
        var pdfBytes = reportPdf.Report(reportDto, contextoEmpresa.CompanyName, companyRfc);
        var fileName = $"reporte-mensual-{selectedYear}-{month:D2}.pdf";

        return File(pdfBytes, "application/pdf", fileName);
    }

    /// <summary>
    /// Wraps a value in double quotes when it contains a comma, quote or line feed, and doubles
    /// each inner quote. For example, Acme, "SA" becomes "Acme, ""SA""". Null or empty values give
    /// an empty field.
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// Loads payments dated within the half-open month whose Cliente belongs to the tenant, then
    /// maps them to DTOs in the query's date-then-folio order.
    /// </summary>
    private async Task<List<MonthlyPaymentDTO>> ObtenerPagosDelMes(Guid inquilinoId, DateTime monthStart, DateTime monthEnd)
    {
        var payments = await _context.Pagos
        .AsNoTracking()
        .Where(p => p.FechaPago.HasValue)
        .Where(p => p.FechaPago!.Value >= monthStart && p.FechaPago.Value < monthEnd)
        .Where(p => p.Cliente.InquilinoId == inquilinoId)
        .Include(p => p.DetalledePagos)
        .Include(p => p.Cliente)
        .Include(p => p.FormadePago)
        .Include(p => p.Moneda)
        .OrderBy(p => p.FechaPago)
        .ThenBy(p => p.FolioPago)
        .ToListAsync();

        return payments
        .Select(p => new MonthlyPaymentDTO
        {
            PagoId = p.PagoId,
            FolioPago = p.FolioPago,
            FechaPago = p.FechaPago!.Value,
            ClienteNombre = p.Cliente?.Nombre ?? string.Empty,
            ClienteRfc = p.Cliente?.Rfc ?? string.Empty,
            MetodoPago = p.FormadePago?.Descripcion ?? string.Empty,
            Moneda = p.Moneda?.NombreMoneda ?? string.Empty,
            ImportePagado = p.DetalledePagos?.Sum(d => d.ImportePagado) ?? 0m,
            Comentarios = p.Comentarios ?? string.Empty
        })
        .ToList();
    }

    /// <summary>
    /// Relies on the "Emitida" or "Recibida" tag set in AgregarFacturas. A null Tipo counts as
    /// received.
    /// </summary>
    internal static bool EsEmitida(MonthlyInvoiceDTO inv)
    {
        return inv.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) ?? false;
    }
}
