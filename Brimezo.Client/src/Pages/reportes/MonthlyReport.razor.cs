/*
 * Builds a Blazor page that loads a monthly report for a chosen month and year, renders it as
 * summary boxes plus tables of issued income invoices, payments and received invoices, and offers
 * PDF and CSV downloads. The UI is written directly with RenderTreeBuilder calls rather than
 * markup. Small static helpers wrap each piece in its own region so their sequence numbers never
 * clash with the caller's. The month and year selects and the initial render feed LoadReport,
 * which replaces the shared `report` field. The visibility checkboxes only change flags read at
 * render time, and `showRecibidas` is also sent with each export request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.reportes
{
    [Route("/monthly-report")]
    public class MonthlyReport : ComponentBase
    {
        /// <summary>
        /// Used only to call the browser-side `saveAsFile` function that turns the exported bytes
        /// into a download.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Exports use this client with relative paths, so they resolve against its base address.
        /// The report itself is fetched through `repositorio`.
        /// </summary>
        [Inject] private System.Net.Http.HttpClient http { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Null while a load is in flight and after a failed load; RenderBody shows a "no
        /// information" text in that state and the export buttons are disabled.
        /// </summary>
        private MonthlyReportDTO? report;
        /// <summary>
        /// Starts true so the very first render, before OnInitializedAsync finishes, shows the
        /// spinner instead of an empty report.
        /// </summary>
        private bool isLoading = true;
        private int loadVersion;
        /// <summary>
        /// Busy flag for the CSV export only. The PDF has its own flag, so one button's spinner
        /// never blocks the other.
        /// </summary>
        private bool isExporting;
        private bool isExportingPdf;
        /// <summary>
        /// Month and year both come from the same shifted date, so in January the defaults are
        /// December of the previous year rather than December of the current one.
        /// </summary>
        private int selectedMonth = DateTime.Now.AddMonths(-1).Month;
        private int selectedYear = DateTime.Now.AddMonths(-1).Year;
        private bool showEmitidas = true;
        private bool showRecibidas = true;
        /// <summary>
        /// Fixed culture so currency always formats with es-MX symbols and separators, while month
        /// names still follow CultureInfo.CurrentCulture.
        /// </summary>
        private readonly CultureInfo currencyCulture = new CultureInfo("es-MX");

        /// <summary>
        /// Yields the current year and the three before it, newest first; for current year Y the
        /// list is Y, Y-1, Y-2, Y-3. The default selectedYear always falls in this range, including
        /// the January case.
        /// </summary>
        private IEnumerable<int> YearsToShow => Enumerable.Range(DateTime.Now.Year - 3, 4).OrderByDescending(x => x);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle sets the browser tab title through its ChildContent fragment.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Reporte Mensual")));
            builder.CloseComponent();

            // The outer card gets sequence 3 because 0–2 are already used by the title above;
            // inside the lambda numbering restarts since AddContainer opens a region.
            AddContainer<Card>(builder, 3, "card mb-3", card =>
            {
                AddContainer<CardCabecera>(card, 0, "card-header bg-light", RenderHeader);
                AddContainer<CardContenido>(card, 1, "card-body", RenderBody);
            });
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
            AddTexto(builder, 2, Typo.h5, "mb-0", "Reporte Mensual");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-flex align-items-center gap-2");
            AddExportButton(builder, 5, "Exportar PDF", "fas fa-file-pdf", isExportingPdf, ExportarPDF);
            AddExportButton(builder, 6, "Exportar CSV", "fas fa-file-csv", isExporting, ExportarCSV);
            // The setter only flips the flag and triggers no reload, so toggling a section
            // rerenders the data already loaded.
            AddCheckbox(builder, 7, "chkEmitidas", "Emitidas", showEmitidas, value => showEmitidas = value);
            AddCheckbox(builder, 8, "chkRecibidas", "Recibidas", showRecibidas, value => showRecibidas = value);

            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", "form-control form-control-sm mr-2");
            builder.AddAttribute(11, "style", "max-width: 140px;");
            // The int is formatted through BindConverter so the option whose value matches is
            // selected after each render.
            builder.AddAttribute(12, "value", BindConverter.FormatValue(selectedMonth));
            // CreateBinder parses the posted string back to int, stores it, then reloads. Because
            // the callback's receiver is this component, Blazor rerenders when the awaited load
            // yields and again when it completes.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
            {
                selectedMonth = value;
                await OnFiltersUpdated();
            }, selectedMonth));
            // Marks that the onchange handler updates "value", so the renderer keeps the DOM value
            // and its own copy in sync instead of fighting the user's selection.
            builder.SetUpdatesAttributeName("value");
            // Each option reuses sequence numbers 14–16 on every iteration, which is the expected
            // pattern for loops in a hand-written render tree.
            foreach (int month in Enumerable.Range(1, 12))
            {
                builder.OpenElement(14, "option");
                builder.AddAttribute(15, "value", month);
                // Option labels use the current culture's month names, while the values posted
                // back are the numbers 1–12.
                builder.AddContent(16, CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(17, "select");
            builder.AddAttribute(18, "class", "form-control form-control-sm");
            builder.AddAttribute(19, "style", "max-width: 110px;");
            builder.AddAttribute(20, "value", BindConverter.FormatValue(selectedYear));
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
            {
                selectedYear = value;
                await OnFiltersUpdated();
            }, selectedYear));
            builder.SetUpdatesAttributeName("value");
            foreach (int year in YearsToShow)
            {
                builder.OpenElement(22, "option");
                builder.AddAttribute(23, "value", year);
                builder.AddContent(24, year);
                builder.CloseElement();
            }
            builder.CloseElement();

            // These two closes end the controls wrapper and then the outer flex row, so the
            // caption below sits beneath the whole header row.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "<small class=\"text-muted\">Listado de facturas y pagos recibidos durante el mes seleccionado.</small>");
        }

        private void RenderBody(RenderTreeBuilder builder)
        {
            // The spinner replaces the whole body during any load, including reloads caused by
            // changing month or year.
            if (isLoading)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", isLoading);
                builder.CloseComponent();
                return;
            }

            // Reached only when loading failed, because a successful load with an empty body still
            // produces a zero-filled report.
            if (report == null)
            {
                AddTexto(builder, 2, Typo.subtitle2, "text-muted", "No hay informacion disponible para este periodo.");
                return;
            }

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row mb-3");
            // The two money boxes show the totals supplied by the server, not sums of the rows
            // listed below.
            AddSummaryBox(builder, 5, "col-sm-4 mb-3 mb-sm-0", "Mes", $"{report.MonthName} {report.Year}");
            AddSummaryBox(builder, 6, "col-sm-4 mb-3 mb-sm-0", "Total facturado", FormatCurrency(report.TotalInvoiced));
            AddSummaryBox(builder, 7, "col-sm-4", "Pagos recibidos", FormatCurrency(report.TotalPayments));
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row");
            if (showEmitidas)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "col-lg-6 mb-4");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "d-flex flex-column gap-3 h-100");
                AddSectionCard(builder, 14, "card", "Facturas de Ingreso", RenderIngresos);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(15, "div");
            // When issued invoices are hidden, the payments card widens from half to the full row
            // so the layout has no empty column.
            builder.AddAttribute(16, "class", (showEmitidas ? "col-lg-6" : "col-12") + " mb-4");
            AddSectionCard(builder, 17, "card h-100", "Pagos recibidos", RenderPagos);
            builder.CloseElement();
            builder.CloseElement();

            // Anything not recognised as issued counts as received, including invoices with a null
            // Tipo. Null Invoices becomes an empty list.
            var recibidas = report.Invoices?.Where(i => !IsEmitida(i)).ToList() ?? new List<MonthlyInvoiceDTO>();
            // Unlike the other sections, an empty received list renders nothing at all rather than
            // a "none found" message.
            if (showRecibidas && recibidas.Count > 0)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "row");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "col-12 mb-4");
                // The lambda captures the already filtered list so RenderRecibidas does not filter
                // again.
                AddSectionCard(builder, 22, "card", "Facturas Recibidas", body => RenderRecibidas(body, recibidas));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void RenderIngresos(RenderTreeBuilder builder)
        {
            // Keeps only invoices whose voucher type is exactly "I" and whose Tipo marks them as
            // issued. Issued invoices of other voucher types appear in neither table.
            var ingresos = report.Invoices?.Where(i => i.TipoDeComprobante == "I" && IsEmitida(i)).ToList() ?? new List<MonthlyInvoiceDTO>();
            if (ingresos.Count == 0)
            {
                AddTexto(builder, 0, Typo.subtitle2, "text-muted d-block p-3", "No se encontraron facturas de ingreso para este mes.");
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "table-responsive");
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "table table-sm mb-0 table-striped");
            builder.AddMarkupContent(5, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th>Tipo</th><th>Cliente</th><th class=\"text-right\">Total</th></tr></thead>");
            builder.OpenElement(6, "tbody");
            foreach (var invoice in ingresos)
            {
                builder.OpenElement(7, "tr");
                AddCell(builder, 8, invoice.Fecha.ToString("dd-MMM-yyyy"));
                AddCell(builder, 9, invoice.Tipo);
                // Shows the counterparty name, or its RFC when the name is blank, with the
                // invoice's Uuid underneath.
                AddPartyCell(builder, 10, GetInvoiceCounterparty(invoice), invoice.Uuid);
                AddCell(builder, 11, FormatCurrency(invoice.Total), "text-right");
                builder.CloseElement();
            }
            builder.CloseElement();
            // Colspan 3 spans Fecha, Tipo and Cliente so the sum lands under Total. The sum covers
            // only the listed rows and can differ from report.TotalInvoiced.
            AddTotalFooter(builder, 12, 3, FormatCurrency(ingresos.Sum(i => i.Total)));
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderPagos(RenderTreeBuilder builder)
        {
            // Null and empty payment lists are treated the same and show the placeholder text.
            if (report.Payments == null || report.Payments.Count == 0)
            {
                AddTexto(builder, 0, Typo.subtitle2, "text-muted d-block p-3", "No se registraron pagos en este mes.");
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "table-responsive");
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "table table-sm mb-0 table-striped");
            builder.AddMarkupContent(5, "<thead class=\"bg-200 text-900\"><tr><th>Fecha Pago</th><th>Folio</th><th>Cliente</th><th>Total</th></tr></thead>");
            builder.OpenElement(6, "tbody");
            foreach (var pago in report.Payments)
            {
                builder.OpenElement(7, "tr");
                AddCell(builder, 8, pago.FechaPago.ToString("dd-MMM-yyyy"));
                AddCell(builder, 9, pago.FolioPago);
                // Falls back to the RFC only when the name is null or whitespace. The small line
                // underneath carries method and currency from GetPaymentMeta.
                AddPartyCell(builder, 10, !string.IsNullOrWhiteSpace(pago.ClienteNombre) ? pago.ClienteNombre : pago.ClienteRfc, GetPaymentMeta(pago));
                AddCell(builder, 11, FormatCurrency(pago.ImportePagado), "text-right");
                builder.CloseElement();
            }
            builder.CloseElement();
            // The payments table has no total footer, so these closes end tbody, table and wrapper
            // directly.
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderRecibidas(RenderTreeBuilder builder, List<MonthlyInvoiceDTO> recibidas)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table table-sm mb-0 table-striped");
            builder.AddMarkupContent(4, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th>Tipo</th><th>Serie</th><th>Folio</th><th>Proveedor</th><th class=\"text-right\">Total</th></tr></thead>");
            builder.OpenElement(5, "tbody");
            foreach (var invoice in recibidas)
            {
                builder.OpenElement(6, "tr");
                AddCell(builder, 7, invoice.Fecha.ToString("dd-MMM-yyyy"));
                AddCell(builder, 8, invoice.Tipo);
                AddCell(builder, 9, invoice.Serie);
                AddCell(builder, 10, invoice.Folio);
                AddPartyCell(builder, 11, GetInvoiceCounterparty(invoice), invoice.Uuid);
                AddCell(builder, 12, FormatCurrency(invoice.Total), "text-right");
                builder.CloseElement();
            }
            builder.CloseElement();
            // Colspan 5 covers the first five of six columns so the sum aligns with Proveedor's
            // right neighbour, Total.
            AddTotalFooter(builder, 13, 5, FormatCurrency(recibidas.Sum(i => i.Total)));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Opens a region so content built inside can number from 0 without colliding with the
        /// caller's sequence numbers. The component receives the CSS via its Class parameter and
        /// the fragment as ChildContent.
        /// </summary>
        private static void AddContainer<TComponent>(RenderTreeBuilder builder, int sequence, string cssClass, RenderFragment content)
            where TComponent : IComponent
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TComponent>(0);
            builder.AddComponentParameter(1, "Class", cssClass);
            builder.AddAttribute(2, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The body fragment is rendered inside a card body with no padding, so the tables reach
        /// the card edges.
        /// </summary>
        private static void AddSectionCard(RenderTreeBuilder builder, int sequence, string cardClass, string title, RenderFragment body)
        {
            AddContainer<Card>(builder, sequence, cardClass, card =>
            {
                AddContainer<CardCabecera>(card, 0, "card-header", header => AddTexto(header, 0, Typo.h6, "mb-0", title));
                AddContainer<CardContenido>(card, 1, "card-body p-0", body);
            });
        }

        /// <summary>
        /// Wraps plain text in the Texto component with the given Typo and class. The text is
        /// captured by the inner fragment and added as content, not as markup.
        /// </summary>
        private static void AddTexto(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", cssClass);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, content)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Both the spinner and the icon are always emitted and toggled with inline display styles,
        /// so the element structure stays the same between renders and only attributes change.
        /// </summary>
        private void AddExportButton(RenderTreeBuilder builder, int sequence, string title, string iconClass, bool busy, Func<Task> onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            // A button stays disabled while a report is loading, while its own export runs, or
            // when no report is present, which matches the guard inside each export method.
            builder.AddAttribute(3, "disabled", isLoading || busy || report == null);
            builder.AddAttribute(4, "title", title);
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "fas fa-spinner fa-spin");
            builder.AddAttribute(7, "style", busy ? "" : "display:none;");
            builder.CloseElement();
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", iconClass);
            builder.AddAttribute(10, "style", busy ? "display:none;" : "");
            builder.CloseElement();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "d-none d-sm-inline-block ml-1");
            builder.AddContent(13, title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void AddCheckbox(RenderTreeBuilder builder, int sequence, string id, string label, bool value, Action<bool> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-check form-check-inline mr-2 mb-0");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", "form-check-input");
            builder.AddAttribute(4, "type", "checkbox");
            builder.AddAttribute(5, "id", id);
            builder.AddAttribute(6, "checked", BindConverter.FormatValue(value));
            // The binder receives the new checked state as a bool and passes it to the caller's
            // setter. SetUpdatesAttributeName below ties the event to "checked".
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "class", "form-check-label");
            builder.AddAttribute(10, "for", id);
            builder.AddContent(11, label);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void AddSummaryBox(RenderTreeBuilder builder, int sequence, string columnClass, string label, string value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columnClass);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "border rounded p-3 h-100 bg-light");
            AddTexto(builder, 4, Typo.overline, "text-uppercase text-muted", label);
            AddTexto(builder, 5, Typo.h5, "mb-0", value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The class attribute is written only when cssClass is supplied. Content is an object, so
        /// values such as strings are rendered as text.
        /// </summary>
        private static void AddCell(RenderTreeBuilder builder, int sequence, object? content, string? cssClass = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            if (cssClass != null)
            {
                builder.AddAttribute(1, "class", cssClass);
            }
            builder.AddContent(2, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders two stacked lines in one cell: the name and a muted detail. Either may be null,
        /// which simply renders empty.
        /// </summary>
        private static void AddPartyCell(RenderTreeBuilder builder, int sequence, string name, string detail)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex flex-column");
            builder.OpenElement(3, "span");
            builder.AddContent(4, name);
            builder.CloseElement();
            builder.OpenElement(5, "small");
            builder.AddAttribute(6, "class", "text-muted");
            builder.AddContent(7, detail);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void AddTotalFooter(RenderTreeBuilder builder, int sequence, int labelColumns, string total)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "tfoot");
            builder.AddAttribute(1, "class", "bg-light");
            builder.OpenElement(2, "tr");
            builder.OpenElement(3, "td");
            // labelColumns must equal the table's column count minus one so the total sits in the
            // last column.
            builder.AddAttribute(4, "colspan", labelColumns);
            builder.AddAttribute(5, "class", "text-right font-weight-bold");
            builder.AddContent(6, "Total");
            builder.CloseElement();
            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "text-right font-weight-bold");
            builder.AddContent(9, total);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override async Task OnInitializedAsync()
        {
            // The initial load; later loads come only from month or year changes.
            await LoadReport();
        }

        private async Task OnFiltersUpdated()
        {
            await LoadReport();
        }

        /// <summary>
        /// Clearing report before the request means a failure leaves the page in the "no
        /// information" state rather than showing the previous month's data.
        /// </summary>
        private async Task LoadReport()
        {
            int version = ++loadVersion;
            isLoading = true;
            report = null;

            HttpResponseWrapper<MonthlyReportDTO> response;
            try
            {
                // The month and year are sent as plain query values; the server decides what the
                // period contains.
                response = await repositorio.Get<MonthlyReportDTO>($"api/MonthlyReport?month={selectedMonth}&year={selectedYear}");
            }
            catch (Exception ex)
            {
                if (version != loadVersion)
                {
                    return;
                }
                isLoading = false;
                await mostrarMensajes.MostrarMensajeError($"No fue posible obtener el reporte mensual. Detalle: {ex.Message}");
                return;
            }

            if (version != loadVersion)
            {
                return;
            }

            if (response.Error)
            {
                isLoading = false;
                // On an error response the server's body text is shown as the message.
                var responseContent = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(responseContent);
                return;
            }

            // Used only for the fallback report below, so a null body still shows the selected
            // period's name in the summary.
            string monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(selectedMonth);

            // A null body becomes an empty report with zero totals and empty arrays, so the
            // sections render their "none found" texts instead of the unavailable message.
            report = response.Response ?? new MonthlyReportDTO
            {
                Year = selectedYear,
                Month = selectedMonth,
                MonthName = monthName,
                Invoices = Array.Empty<MonthlyInvoiceDTO>(),
                Payments = Array.Empty<MonthlyPaymentDTO>(),
                TotalInvoiced = 0m,
                TotalPayments = 0m
            };
            isLoading = false;
        }

        private string FormatCurrency(decimal value)
        {
            // "C" with es-MX formatting, e.g. 1234.5m becomes "$1,234.50".
            return value.ToString("C", currencyCulture);
        }

        private static bool IsEmitida(MonthlyInvoiceDTO? invoice)
        {
            // Case-insensitive substring test, so "Factura Emitida" and "emitida" both match. A
            // null invoice or null Tipo returns false.
            return invoice?.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) == true;
        }

        private string GetInvoiceCounterparty(MonthlyInvoiceDTO? invoice)
        {
            if(invoice==null)
            {
                return string.Empty;
            }

            // For issued invoices the counterparty is the receiver; otherwise it is the issuer.
            // Each falls back to its RFC when the name is blank.
            if(IsEmitida(invoice))
            {
                return string.IsNullOrWhiteSpace(invoice.ReceptorNombre)
                    ? invoice.ReceptorRfc
                    : invoice.ReceptorNombre;
            }

            return string.IsNullOrWhiteSpace(invoice.EmisorNombre)
                ? invoice.EmisorRfc
                : invoice.EmisorNombre;
        }

        private async Task ExportarPDF()
        {
            // Ignores clicks while a PDF export is running or when no report is loaded.
            if(isExportingPdf || report == null)
                return;

            isExportingPdf=true;
            // Forces a render before the await so the spinner and disabled state appear while the
            // request is pending.
            StateHasChanged();

            try
            {
                // Boolean interpolation writes "True" or "False" for includeRecibidas.
                // showEmitidas is not sent, so hiding issued invoices does not change the export.
                string url = $"api/MonthlyReport/export/pdf?month={selectedMonth}&year={selectedYear}&includeRecibidas={showRecibidas}";
                var response = await http.GetAsync(url);
                if(response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var base64 = Convert.ToBase64String(bytes);
                    // The month is padded to two digits, so month 3 gives
                    // "reporte-mensual-<year>-03.pdf" and files sort by period.
                    string fileName = $"reporte-mensual-{selectedYear}-{selectedMonth:D2}.pdf";
                    // The bytes travel to JavaScript as base64 together with the file name and
                    // MIME type for the browser download.
                    await JS.InvokeVoidAsync("saveAsFile", fileName, base64, "application/pdf");
                }
                else
                {
                    // Falls back to a generic message when the error body is empty or whitespace.
                    var error = await response.Content.ReadAsStringAsync();
                    await mostrarMensajes.MostrarMensajeError(string.IsNullOrWhiteSpace(error)
                        ? "No fue posible generar el PDF del reporte."
                        : error);
                }
            }
            catch(Exception ex)
            {
                await mostrarMensajes.MostrarMensajeError($"Error al exportar PDF: {ex.Message}");
            }
            finally
            {
                // Runs on success, error and exception alike, so the button always leaves the busy
                // state. The explicit render is needed because this method is not the event
                // handler's last rerender trigger after the catch.
                isExportingPdf=false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Same flow as the PDF export but with its own busy flag, endpoint, file extension and
        /// text/csv MIME type.
        /// </summary>
        private async Task ExportarCSV()
        {
            if(isExporting || report==null)
                return;

            isExporting=true;
            StateHasChanged();

            try
            {
                // Uses the export path without a format segment, with the same month, year and
                // received-invoices flag as the PDF request.
                string url = $"api/MonthlyReport/export?month={selectedMonth}&year={selectedYear}&includeRecibidas={showRecibidas}";
                var response = await http.GetAsync(url);
                if(response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var base64 = Convert.ToBase64String(bytes);
                    string fileName = $"reporte-mensual-{selectedYear}-{selectedMonth:D2}.csv";
                    await JS.InvokeVoidAsync("saveAsFile", fileName, base64, "text/csv");
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    await mostrarMensajes.MostrarMensajeError(string.IsNullOrWhiteSpace(error)
                        ? "No fue posible exportar el reporte."
                        : error);
                }
            }
            catch(Exception ex)
            {
                await mostrarMensajes.MostrarMensajeError($"Error al exportar: {ex.Message}");
            }
            finally
            {
                isExporting=false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Builds the muted line under the payer: method or "N/D", plus the currency in parentheses
        /// when present. For example "Transferencia" with "MXN" gives "Transferencia (MXN)", and
        /// blank values for both give "N/D".
        /// </summary>
        private string GetPaymentMeta(MonthlyPaymentDTO pago)
        {
            if(pago==null)
            {
                return string.Empty;
            }

            string metodo = string.IsNullOrWhiteSpace(pago.MetodoPago) ? "N/D" : pago.MetodoPago;
            string moneda = string.IsNullOrWhiteSpace(pago.Moneda) ? string.Empty : $" ({pago.Moneda})";
            return $"{metodo}{moneda}";
        }
    }
}
