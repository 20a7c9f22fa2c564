/*
 * Renders a page for signed-in users that polls the document-intake endpoint every four seconds
 * and shows status counters plus a filterable table of the returned documents. OnInitializedAsync
 * runs a first Refresh, then starts a timer whose ticks hand Refresh to the renderer through
 * InvokeAsync. Refresh stores the latest dashboard and asks for a re-render. BuildRenderTree reads
 * the shared state (Dashboard, SelectedType, Loading, BusyRequest, DownloadError) and wires each
 * row's buttons to Download, Retry and Delete. Those handlers mark the row busy, call the API and
 * then refresh. Dispose sets a flag and stops the timer, so late callbacks do no further work.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared.templatesistema;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Client.Pages.herramientas;

[Authorize]
[Route("/documentos-inteligentes")]
public class DocumentIntakeInbox : ComponentBase, IDisposable
{
    [Inject] private ILogger<DocumentIntakeInbox> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    /// <summary>
    /// Stays null until the first fetch without an error. A later failed fetch leaves the previous
    /// dashboard in place rather than clearing it.
    /// </summary>
    private DocumentIntakeDashboardDTO? Dashboard { get; set; }
    /// <summary>
    /// Null means no type filter, so every request is shown. It is set only by FilterChanged.
    /// </summary>
    private DocumentIntakeType? SelectedType { get; set; }
    /// <summary>
    /// True only while a fetch runs and no dashboard has been loaded yet. Background refreshes
    /// therefore never disable the refresh button or show the spinner.
    /// </summary>
    private bool Loading { get; set; }
    /// <summary>
    /// Holds a single request id. The matching row's buttons are disabled and its retry icon spins.
    /// Starting an action on another row replaces the id.
    /// </summary>
    private Guid? BusyRequest { get; set; }
    /// <summary>
    /// Message shown in the red alert above the table. Download clears it when it starts and sets
    /// it on failure, so it stays visible until the next download attempt.
    /// </summary>
    private string? DownloadError { get; set; }
    /// <summary>
    /// Guards against overlapping fetches: a timer tick that fires while a slow fetch is still
    /// running returns at once.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by Dispose and checked by Refresh, so no fetch or StateHasChanged happens after the
    /// component is gone.
    /// </summary>
    private bool _disposed;
    private System.Threading.Timer? _timer;

    /// <summary>
    /// This is a deferred LINQ query, so every read re-evaluates it against the current Dashboard
    /// and SelectedType. BuildRenderTree reads it twice, once for Any and once for the foreach.
    /// With no dashboard it yields an empty sequence instead of throwing.
    /// </summary>
    private IEnumerable<DocumentIntakeItemDTO> FilteredRequests =>
        (Dashboard?.Requests ?? new List<DocumentIntakeItemDTO>())
        .Where(x => !SelectedType.HasValue || x.DocumentType == SelectedType.Value);

    /// <summary>
    /// The header, refresh button and upload component are always emitted. After that there are
    /// three outcomes: a spinner card during the initial load, nothing more when no dashboard
    /// exists, or the counters and table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap justify-content-between align-items-center mb-3");
        builder.AddMarkupContent(2, "<div><h4 class=\"mb-1\"><i class=\"fas fa-brain text-primary mr-2\"></i>Bandeja inteligente</h4>\n        <p class=\"fs--1 text-500 mb-0\">\n            Imágenes almacenadas, clasificadas y enrutadas por Qwen 3.6.\n        </p></div>\n    ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "btn btn-falcon-default btn-sm mt-2 mt-sm-0");
        builder.AddAttribute(5, "disabled", Loading);
        // Refresh may be skipped silently if a timer-driven refresh is already running. The click
        // then has no visible effect until that fetch finishes.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.OpenElement(7, "i");
        builder.AddAttribute(8, "class", "fas fa-sync-alt mr-1 " + (Loading ? "fa-spin" : ""));
        builder.CloseElement();
        builder.AddMarkupContent(9, "Actualizar\n    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n");

        // Emitted before the early returns below, so it stays on screen while the first load runs
        // and when no dashboard could be loaded.
        builder.OpenComponent<SmartDocumentIntake>(11);
        builder.AddComponentParameter(12, "ShowRecent", false);
        builder.CloseComponent();

        if (!string.IsNullOrWhiteSpace(DownloadError))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger");
            builder.AddAttribute(15, "role", "alert");
            builder.AddContent(16, DownloadError);
            builder.CloseElement();
        }

        // Only the first load reaches this branch, because Refresh sets Loading only while
        // Dashboard is null.
        if (Dashboard is null && Loading)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card-body text-center py-6");
            builder.OpenComponent<BarraProgresivaCircular>(21);
            builder.AddComponentParameter(22, "IsLoading", true);
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\n            ");
            builder.AddMarkupContent(24, "<p class=\"text-500 fs--1 mt-3 mb-0\">Cargando documentos…</p>");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Reached when a load finished without producing a dashboard, such as an error response on
        // the first fetch. Only the header, upload component and any download error are shown.
        if (Dashboard is null)
        {
            return;
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "row mb-3");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "col-6 col-xl-3 mb-3 mb-xl-0");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "card h-100 border-left-primary");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "card-body py-3");
        builder.AddMarkupContent(33, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Activas</div>\n                    ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "h3 text-primary mb-0");
        // The "active" counter adds queued and processing items. For example, 2 queued and 1
        // processing shows 3.
        builder.AddContent(36, Dashboard.Queued + Dashboard.Processing);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-6 col-xl-3 mb-3 mb-xl-0");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card h-100 border-left-success");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "card-body py-3");
        builder.AddMarkupContent(44, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Clasificadas</div>\n                    ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "h3 text-success mb-0");
        builder.AddContent(47, Dashboard.Completed);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n        ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "col-6 col-xl-3");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "card h-100 border-left-danger");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "card-body py-3");
        builder.AddMarkupContent(55, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Con error</div>\n                    ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "h3 text-danger mb-0");
        builder.AddContent(58, Dashboard.Failed);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n        ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col-6 col-xl-3");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "card h-100 border-left-info");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "card-body py-3");
        builder.AddMarkupContent(66, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Almacenadas</div>\n                    ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "h3 text-info mb-0");
        builder.AddContent(69, Dashboard.Total);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "card");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "card-header");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "row align-items-center");
        builder.AddMarkupContent(76, "<div class=\"col\"><h6 class=\"mb-0\">Documentos recientes</h6></div>\n                ");
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "col-md-4 mt-2 mt-md-0");
        builder.OpenElement(79, "select");
        builder.AddAttribute(80, "class", "custom-select custom-select-sm");
        // The select has no bound value, so the browser keeps the chosen option between renders.
        // FilterChanged only updates SelectedType, and the event callback's automatic re-render
        // applies the filter.
        builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterChanged));
        builder.OpenElement(82, "option");
        // This option's value is empty, which int.TryParse rejects in FilterChanged, so choosing
        // it clears the filter.
        builder.AddAttribute(83, "value");
        builder.AddContent(84, "Todos los tipos");
        builder.CloseElement();
        // One option per enum member, with the integer value as the option value. That number is
        // what FilterChanged parses back into the enum.
        foreach (var type in Enum.GetValues<DocumentIntakeType>())
        {
            builder.OpenElement(85, "option");
            builder.AddAttribute(86, "value", (int)type);
            builder.AddContent(87, TypeText(type));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n        ");

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "card-body p-0 border-top");
        // Covers both an empty dashboard and a filter that matches nothing; the message is the
        // same either way.
        if (!FilteredRequests.Any())
        {
            builder.AddMarkupContent(91, "<div class=\"text-center py-6\"><i class=\"fas fa-inbox fa-3x text-300 mb-3\"></i>\n                    <p class=\"text-500 mb-0\">No hay documentos para este filtro.</p></div>");
        }
        else
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "table-responsive");
            builder.OpenElement(94, "table");
            builder.AddAttribute(95, "class", "table table-sm table-dashboard mb-0 fs--1");
            builder.AddMarkupContent(96, "<thead class=\"bg-200 text-900\"><tr><th>Documento</th>\n                                <th>Clasificación</th>\n                                <th>Datos detectados</th>\n                                <th>Ruta recomendada</th>\n                                <th>Estado</th>\n                                <th class=\"text-right\">Acciones</th></tr></thead>\n                        ");
            builder.OpenElement(97, "tbody");
            // Each loop iteration gets its own request variable, so the lambdas wired to the
            // buttons below act on that row's document.
            foreach (var request in FilteredRequests)
            {
                // Computed once per row and reused for the disabled state of all three buttons and
                // the retry spinner.
                var busy = BusyRequest == request.RequestId;

                builder.OpenElement(98, "tr");

                builder.OpenElement(99, "td");
                builder.AddAttribute(100, "style", "min-width:180px;");
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "font-weight-semi-bold text-truncate");
                builder.AddAttribute(103, "style", "max-width:240px;");
                builder.AddContent(104, request.FileName);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n                                        ");
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "text-500 fs--2");
                builder.AddContent(108, FormatDate(request.CreatedAtUtc));
                builder.AddMarkupContent(109, " · ");
                builder.AddContent(110, FormatSize(request.SizeBytes));
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n                                        ");
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "text-500 fs--2");
                // Format "N" gives 32 hex digits without hyphens. The first 8, upper-cased, form a
                // short reference, for example "3F2A9C1B".
                builder.AddContent(114, request.RequestId.ToString("N").Substring(0, 8).ToUpperInvariant());
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                                    ");

                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "style", "min-width:180px;");
                // Classification details exist only for completed requests; queued, processing and
                // failed rows show "Pendiente".
                if (request.Status == DocumentIntakeStatus.Completed)
                {
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "class", "badge " + TypeClass(request.DocumentType));
                    builder.AddContent(120, TypeText(request.DocumentType));
                    builder.CloseElement();
                    if (request.Confidence.HasValue)
                    {
                        builder.OpenElement(121, "div");
                        builder.AddAttribute(122, "class", "text-500 fs--2 mt-1");
                        builder.AddMarkupContent(123, "\n                                                    Confianza ");
                        // Format "P0" multiplies by 100 and drops decimals, so a confidence of
                        // 0.87 shows as 87 percent in the current culture's style.
                        builder.AddContent(124, request.Confidence.Value.ToString("P0"));
                        builder.CloseElement();
                    }
                    // RequiresInvoice is nullable. True shows the warning badge. False shows the
                    // "already fiscal" badge only for the two invoice types. Null shows no badge.
                    if (request.RequiresInvoice == true)
                    {
                        builder.AddMarkupContent(125, "<span class=\"badge badge-soft-warning mt-1\">Requiere factura</span>");
                    }
                    else if (request.RequiresInvoice == false &&
                             (request.DocumentType == DocumentIntakeType.InvoiceCfdi || request.DocumentType == DocumentIntakeType.FuelCfdi))
                    {
                        builder.AddMarkupContent(126, "<span class=\"badge badge-soft-success mt-1\">Ya es fiscal</span>");
                    }
                }
                else
                {
                    builder.AddMarkupContent(127, "<span class=\"text-500\">Pendiente</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                                    ");

                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "style", "min-width:220px;");
                if (!string.IsNullOrWhiteSpace(request.MerchantName))
                {
                    builder.OpenElement(131, "div");
                    builder.OpenElement(132, "strong");
                    builder.AddContent(133, request.MerchantName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (request.Total.HasValue)
                {
                    builder.OpenElement(134, "div");
                    // The "C2" format uses the current culture's currency symbol. The Currency
                    // text is appended after it, or nothing when Currency is null.
                    builder.AddContent(135, request.Total.Value.ToString("C2"));
                    builder.AddContent(136, " ");
                    builder.AddContent(137, request.Currency ?? "");
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(request.FiscalUuid))
                {
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "fs--2 text-500 text-truncate");
                    builder.AddAttribute(140, "style", "max-width:260px;");
                    builder.AddMarkupContent(141, "\n                                                UUID ");
                    builder.AddContent(142, request.FiscalUuid);
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(request.DocumentNumber))
                {
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "fs--2 text-500");
                    builder.AddContent(145, "Folio ");
                    builder.AddContent(146, request.DocumentNumber);
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(request.Summary))
                {
                    builder.OpenElement(147, "div");
                    builder.AddAttribute(148, "class", "fs--2 text-500 mt-1");
                    builder.AddAttribute(149, "style", "max-width:300px;");
                    builder.AddContent(150, request.Summary);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(151, "\n                                    ");

                builder.OpenElement(152, "td");
                builder.AddAttribute(153, "style", "min-width:180px;");
                if (request.Status == DocumentIntakeStatus.Completed)
                {
                    builder.OpenElement(154, "a");
                    builder.AddAttribute(155, "class", "font-weight-semi-bold");
                    // The suggested route is used directly as the link target, and its label is
                    // the link text.
                    builder.AddAttribute(156, "href", request.SuggestedRoute);
                    builder.AddContent(157, request.SuggestedRouteLabel);
                    builder.AddMarkupContent(158, "\n                                                <i class=\"fas fa-arrow-right ml-1\"></i>");
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(request.RoutingReason))
                    {
                        builder.OpenElement(159, "div");
                        builder.AddAttribute(160, "class", "fs--2 text-500 mt-1");
                        builder.AddAttribute(161, "style", "max-width:260px;");
                        builder.AddContent(162, request.RoutingReason);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(request.Warnings))
                    {
                        builder.OpenElement(163, "div");
                        builder.AddAttribute(164, "class", "fs--2 text-warning mt-1");
                        builder.AddMarkupContent(165, "<i class=\"fas fa-exclamation-triangle mr-1\"></i>");
                        builder.AddContent(166, request.Warnings);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(167, "<span class=\"text-500\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(168, "\n                                    ");

                builder.OpenElement(169, "td");
                builder.AddAttribute(170, "style", "min-width:160px;");
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "badge " + StatusClass(request.Status));
                builder.AddContent(173, StatusText(request.Status));
                builder.CloseElement();
                // Queued and processing rows show a progress bar and stage text, failed rows show
                // the error message, and completed rows show only the badge.
                if (IsActive(request))
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "class", "progress mt-2");
                    builder.AddAttribute(176, "style", "height:5px;");
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "class", "progress-bar progress-bar-striped progress-bar-animated");
                    // Progress is written as a CSS width percentage, for example 40 gives
                    // width:40%. It is also shown as text below the bar.
                    builder.AddAttribute(179, "style", $"width:{request.Progress}%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\n                                            ");
                    builder.OpenElement(181, "div");
                    builder.AddAttribute(182, "class", "fs--2 text-500 mt-1");
                    builder.AddContent(183, request.Stage);
                    builder.AddMarkupContent(184, " · ");
                    builder.AddContent(185, request.Progress);
                    builder.AddContent(186, "%");
                    builder.CloseElement();
                }
                else if (request.Status == DocumentIntakeStatus.Failed)
                {
                    builder.OpenElement(187, "div");
                    builder.AddAttribute(188, "class", "fs--2 text-danger mt-1");
                    builder.AddAttribute(189, "style", "max-width:240px;");
                    builder.AddContent(190, request.ErrorMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(191, "\n                                    ");

                builder.OpenElement(192, "td");
                builder.AddAttribute(193, "class", "text-right white-space-nowrap");
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "type", "button");
                builder.AddAttribute(196, "class", "btn btn-falcon-default btn-sm mr-1");
                builder.AddAttribute(197, "title", "Descargar imagen");
                builder.AddAttribute(198, "disabled", busy);
                // Download is offered in every status, including queued and processing.
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Download(request)));
                builder.AddMarkupContent(200, "<i class=\"fas fa-download\"></i>");
                builder.CloseElement();
                // Reclassification is offered only once processing has ended, whether it completed
                // or failed.
                if (request.Status == DocumentIntakeStatus.Failed || request.Status == DocumentIntakeStatus.Completed)
                {
                    builder.OpenElement(201, "button");
                    builder.AddAttribute(202, "class", "btn btn-falcon-default btn-sm mr-1");
                    builder.AddAttribute(203, "title", "Volver a clasificar");
                    builder.AddAttribute(204, "disabled", busy);
                    builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Retry(request.RequestId)));
                    builder.OpenElement(206, "i");
                    builder.AddAttribute(207, "class", "fas fa-redo " + (busy ? "fa-spin" : ""));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Deletion is hidden while a request is queued or processing. Completed and failed
                // rows can be deleted.
                if (!IsActive(request))
                {
                    builder.OpenElement(208, "button");
                    builder.AddAttribute(209, "class", "btn btn-falcon-danger btn-sm");
                    builder.AddAttribute(210, "title", "Eliminar imagen y clasificación");
                    builder.AddAttribute(211, "disabled", busy);
                    builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(request)));
                    builder.AddMarkupContent(213, "<i class=\"fas fa-trash\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await Refresh();
        // The timer's first tick comes four seconds after the initial Refresh has finished, then
        // every four seconds. InvokeAsync runs each Refresh on the renderer's context so state
        // changes and StateHasChanged happen there.
        _timer = new System.Threading.Timer(async _ =>
        {
            try
            {
                await InvokeAsync(Refresh);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "No se pudo actualizar la bandeja de documentos");
            }
        }, null,
            TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4));
    }

    private async Task Refresh()
    {
        // A call that arrives while another fetch is running does no work. Callers such as Retry
        // and Delete rely on the next tick to show their change in that case.
        if (_disposed || _refreshing) return;
        _refreshing = true;
        // Only the first load turns on the spinner. Later refreshes keep the existing table
        // visible while the new data is fetched.
        Loading = Dashboard is null;
        try
        {
            // Asks for up to 100 items with the top query parameter.
            var response = await repositorio.Get<DocumentIntakeDashboardDTO>("api/document-intake?top=100");
            // On an error response the previous Dashboard is kept, so the page keeps showing the
            // last good data.
            if (!response.Error)
            {
                Dashboard = response.Response;
            }
        }
        finally
        {
            // Reset in finally, so an exception from the fetch cannot leave the spinner on or
            // block every later refresh.
            Loading = false;
            _refreshing = false;
            // Skips the re-render once Dispose has run, because a fetch started before disposal
            // can finish afterwards.
            if (!_disposed)
            {
                StateHasChanged();
            }
        }
    }

    private void FilterChanged(ChangeEventArgs args)
    {
        // Any value that fails to parse, including the empty "all types" option, clears the
        // filter. For example, "3" becomes (DocumentIntakeType)3.
        SelectedType = int.TryParse(args.Value?.ToString(), out var value)
            ? (DocumentIntakeType)value
            : null;
    }

    private async Task Download(DocumentIntakeItemDTO request)
    {
        // Marks the row busy so its buttons are disabled for the whole download. The event
        // callback re-renders after the handler finishes, which shows the cleared state.
        BusyRequest = request.RequestId;
        DownloadError = null;
        try
        {
            var response = await repositorio.GetBytes($"api/document-intake/{request.RequestId}/file");
            // An empty byte array counts as a failure in the same way as an error response or null
            // content.
            if (response.Error || response.Response == null || response.Response.Length == 0)
            {
                DownloadError = "No se pudo obtener la imagen. Inténtalo de nuevo.";
                return;
            }
            // The bytes are Base64-encoded and passed with the file name and content type to the
            // browser function mudWindow.downloadFile, which is expected to start the save.
            await JS.InvokeVoidAsync("mudWindow.downloadFile", request.FileName, request.ContentType,
                Convert.ToBase64String(response.Response));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "No se pudo descargar la imagen de {RequestId}", request.RequestId);
            // A JSException means the browser function call failed, so the message suggests
            // reloading the app. Any other exception gets the connection message.
            DownloadError = ex is JSException
                ? "No se pudo iniciar la descarga. Actualiza la aplicación o recarga la página e inténtalo de nuevo."
                : "No se pudo descargar la imagen. Comprueba tu conexión e inténtalo de nuevo.";
        }
        finally
        {
            // Cleared in finally, so the row is re-enabled on success, on the early return for
            // empty content, and after a caught exception.
            BusyRequest = null;
        }
    }

    private async Task Retry(Guid id)
    {
        BusyRequest = id;
        try
        {
            // Sends an empty object as the body. The returned DocumentIntakeCreatedDTO is not
            // used; only the Error flag matters.
            var response = await repositorio.Post<object, DocumentIntakeCreatedDTO>(
                $"api/document-intake/{id}/retry", new { });
            if (response.Error)
            {
                // The response body is shown to the user as the error text, and the list is not
                // refreshed.
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            // Refresh runs while BusyRequest is still set, so the re-render it triggers keeps the
            // row disabled until finally clears it.
            await Refresh();
        }
        finally
        {
            BusyRequest = null;
        }
    }

    private async Task Delete(DocumentIntakeItemDTO request)
    {
        // Uses the browser's confirm dialog. Cancelling returns before any state changes, so the
        // row never shows as busy.
        if (!await JS.InvokeAsync<bool>("confirm",
            $"¿Eliminar {request.FileName}? Se borrará también la imagen almacenada."))
        {
            return;
        }
        BusyRequest = request.RequestId;
        try
        {
            // The request is deleted through the API. The row disappears only after the refresh
            // that follows succeeds.
            var response = await repositorio.Delete($"api/document-intake/{request.RequestId}");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            await Refresh();
        }
        finally
        {
            BusyRequest = null;
        }
    }

    /// <summary>
    /// A request counts as active while it is queued or processing. This decides the progress
    /// display and whether the delete button appears.
    /// </summary>
    private static bool IsActive(DocumentIntakeItemDTO request) =>
        request.Status is DocumentIntakeStatus.Queued or DocumentIntakeStatus.Processing;

    /// <summary>
    /// Values not listed fall back to the enum member's own name.
    /// </summary>
    private static string StatusText(DocumentIntakeStatus status) => status switch
    {
        DocumentIntakeStatus.Queued => "En cola",
        DocumentIntakeStatus.Processing => "Analizando",
        DocumentIntakeStatus.Completed => "Clasificado",
        DocumentIntakeStatus.Failed => "Error",
        _ => status.ToString()
    };

    /// <summary>
    /// Values not listed get the neutral secondary badge style.
    /// </summary>
    private static string StatusClass(DocumentIntakeStatus status) => status switch
    {
        DocumentIntakeStatus.Queued => "badge-soft-warning",
        DocumentIntakeStatus.Processing => "badge-soft-primary",
        DocumentIntakeStatus.Completed => "badge-soft-success",
        DocumentIntakeStatus.Failed => "badge-soft-danger",
        _ => "badge-soft-secondary"
    };

    /// <summary>
    /// Unknown and any other unlisted value show as "Sin clasificar".
    /// </summary>
    private static string TypeText(DocumentIntakeType type) => type switch
    {
        DocumentIntakeType.InvoiceCfdi => "Factura / CFDI",
        DocumentIntakeType.FuelTicketPendingInvoice => "Gasolina por facturar",
        DocumentIntakeType.FuelCfdi => "CFDI de gasolina",
        DocumentIntakeType.PurchaseTicketPendingInvoice => "Ticket por facturar",
        DocumentIntakeType.ExpenseReceipt => "Comprobante de gasto",
        DocumentIntakeType.PaymentProof => "Comprobante de pago",
        DocumentIntakeType.ShippingLabel => "Etiqueta de envío",
        DocumentIntakeType.DeliveryOrPackingSlip => "Remisión / entrega",
        DocumentIntakeType.OtherDocument => "Otro documento",
        _ => "Sin clasificar"
    };

    /// <summary>
    /// Types with no explicit case, such as ShippingLabel, DeliveryNote and Other, fall through to
    /// the primary badge style.
    /// </summary>
    private static string TypeClass(DocumentIntakeType type) => type switch
    {
        DocumentIntakeType.FuelTicketPendingInvoice or DocumentIntakeType.PurchaseTicketPendingInvoice => "badge-soft-warning",
        DocumentIntakeType.FuelCfdi or DocumentIntakeType.InvoiceCfdi => "badge-soft-success",
        DocumentIntakeType.ExpenseReceipt or DocumentIntakeType.PaymentProof => "badge-soft-info",
        DocumentIntakeType.Unknown => "badge-soft-secondary",
        _ => "badge-soft-primary"
    };

    /// <summary>
    /// ToLocalTime converts to the browser's time zone. A DateTime whose Kind is Unspecified is
    /// treated as UTC; one already marked Local is returned unchanged.
    /// </summary>
    private static string FormatDate(DateTime utc) => utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    private static string FormatSize(long bytes)
    {
        // Sizes under 1 MiB are shown in KB rounded to a whole number, with a floor of 1. So 0 or
        // 500 bytes shows "1 KB", and 2,500 bytes gives 2.44, shown as "2 KB".
        if (bytes < 1024 * 1024) return $"{Math.Max(1, bytes / 1024.0):0} KB";
        // From 1,048,576 bytes upward, one decimal in MB is shown. For example, 3,500,000 bytes
        // gives 3.34, shown as "3.3 MB" with the culture's decimal separator.
        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed, so a tick already queued, or a fetch still
        // awaiting, finds it and does no work and no render.
        _disposed = true;
        _timer?.Dispose();
    }
}
