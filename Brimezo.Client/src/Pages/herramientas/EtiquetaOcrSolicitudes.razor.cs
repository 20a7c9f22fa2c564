/*
 * Renders an admin dashboard of shipping-label OCR jobs by building the render tree by hand, fed
 * by one GET that returns counters, node status and recent jobs. OnInitializedAsync reads an
 * optional job id from the query string for row highlighting, loads once, and then starts a
 * three-second timer that re-enters Actualizar on the renderer's dispatcher. Actualizar is the
 * only path that replaces Dashboard. The benchmark and retry handlers post to the API and then
 * call it, sharing the _actualizando guard so that overlapping refreshes are dropped.
 * BuildRenderTree hands node tiles, progress rows and history rows to helper methods, and Dispose
 * stops the timer and blocks later re-renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Client.Pages.herramientas;

/// <summary>
/// Only users in the admin role can reach this page. The route takes no parameters, so the
/// highlighted job comes from the query string instead.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/herramientas/etiqueta-ocr/solicitudes")]
public class EtiquetaOcrSolicitudes : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to read the current URL's query string in ObtenerJobDeQuery.
    /// </summary>
    [Inject] NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Shows the response body as an error message when a benchmark or retry post fails.
    /// </summary>
    [Inject] IMostrarMensaje mostrarMensajes { get; set; } = default!;
    /// <summary>
    /// All server traffic goes through this: one GET for the dashboard and two POSTs, for benchmark
    /// and retry.
    /// </summary>
    [Inject] IRepositorio repositorio { get; set; } = default!;

    /// <summary>
    /// Last successfully fetched snapshot. It stays null until the first good response and is
    /// replaced, not merged, on each later success, so a failed refresh leaves the previous data on
    /// screen.
    /// </summary>
    ShippingLabelOcrDashboardDTO? Dashboard;
    /// <summary>
    /// True only while the very first load is in flight, with Dashboard still null. It drives the
    /// full-page spinner and the spinning refresh icon, and it disables the refresh button.
    /// </summary>
    bool Cargando;
    /// <summary>
    /// Re-entrancy guard for Actualizar. A timer tick or button click that arrives while a fetch is
    /// awaiting returns at once instead of sending a second request.
    /// </summary>
    bool _actualizando;
    /// <summary>
    /// Id of the job whose retry post is in flight; that row's button is disabled and its icon
    /// spins. Only one id is held, so a retry started on another row overwrites it.
    /// </summary>
    Guid? Reintentando;
    /// <summary>
    /// Job id taken from the job query parameter at initialization, and the matching history row
    /// gets a highlight class. Null means no row is highlighted.
    /// </summary>
    Guid? Destacada;
    /// <summary>
    /// Set by Dispose and checked by Actualizar, so timer callbacks that still fire afterwards
    /// neither fetch nor call StateHasChanged.
    /// </summary>
    bool _disposed;
    /// <summary>
    /// Created only after the first load completes and null until then, which is why Dispose
    /// disposes it with a null-conditional call.
    /// </summary>
    System.Threading.Timer? _timer;

    /// <summary>
    /// Recomputed on every access by filtering the current Dashboard.Jobs for Queued or Processing,
    /// and empty when Dashboard is null. It is not cached, so the Any() check and the foreach in
    /// BuildRenderTree each enumerate Jobs separately.
    /// </summary>
    IEnumerable<ShippingLabelOcrJobDTO> Activos =>
        Dashboard?.Jobs.Where(x => x.Status == ShippingLabelOcrJobStatus.Queued ||
                                   x.Status == ShippingLabelOcrJobStatus.Processing)
        ?? Enumerable.Empty<ShippingLabelOcrJobDTO>();

    /// <summary>
    /// Builds the whole page. The header is always emitted; after it comes a loading card, nothing
    /// at all (when the first load failed), or the counters, nodes card, in-progress card and
    /// history card. Sequence numbers are fixed per source position, and each helper method uses
    /// its own range that overlaps no other, which lets Blazor's diff match elements across the
    /// three-second refreshes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap justify-content-between align-items-center mb-3");
        builder.AddMarkupContent(2, "<div><h4 class=\"mb-1\"><i class=\"fas fa-tasks mr-2\"></i>Solicitudes OCR</h4>\n        <p class=\"fs--1 text-500 mb-0\">El progreso se actualiza automáticamente cada 3 segundos.</p></div>\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mt-2 mt-sm-0");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-falcon-default btn-sm mr-2");
        builder.AddAttribute(7, "disabled", Cargando);
        // The manual refresh goes through the same guarded Actualizar as the timer, so a click
        // during a tick's fetch does nothing.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Actualizar));
        builder.OpenElement(9, "i");
        builder.AddAttribute(10, "class", "fas fa-sync-alt mr-1 " + (Cargando ? "fa-spin" : ""));
        builder.CloseElement();
        builder.AddMarkupContent(11, "Actualizar\n        ");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        // Links to the page where a new label is submitted, the same target as the empty-history
        // button.
        builder.AddMarkupContent(13, "<a class=\"btn btn-primary btn-sm\" href=\"/herramientas/etiqueta-ocr\"><i class=\"fas fa-plus mr-1\"></i>Nueva solicitud\n        </a>");
        builder.CloseElement();
        builder.CloseElement();

        // The spinner shows only on the first load. Once Dashboard holds data, later refreshes
        // keep showing it, because Actualizar sets Cargando only while Dashboard is null.
        if (Dashboard is null && Cargando)
        {
            builder.OpenComponent<Card>(14);
            builder.AddComponentParameter(15, "Class", "card");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(17);
                tarjeta.AddComponentParameter(18, "Class", "card-body text-center py-6");
                tarjeta.AddAttribute(19, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<BarraProgresivaCircular>(20);
                    contenido.AddComponentParameter(21, "IsLoading", true);
                    contenido.CloseComponent();
                    contenido.AddMarkupContent(22, "\n            ");
                    contenido.AddMarkupContent(23, "<p class=\"text-500 fs--1 mt-3 mb-0\">Cargando tus solicitudes…</p>");
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Reached when the first load finished without data, for example after an error response,
        // leaving just the header and its refresh button.
        if (Dashboard is null)
            return;

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "row mb-3");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-6 col-xl-3 mb-3 mb-xl-0");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card h-100 border-left-primary");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card-body py-3");
        builder.AddMarkupContent(32, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Activas</div>\n                    ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "h3 mb-0 text-primary");
        // The active figure is the sum of the server's Queued and Processing counters, not a count
        // of the fetched Jobs list.
        builder.AddContent(35, Dashboard.Queued + Dashboard.Processing);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n        ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-6 col-xl-3 mb-3 mb-xl-0");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card h-100 border-left-success");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card-body py-3");
        builder.AddMarkupContent(43, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Completadas</div>\n                    ");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "h3 mb-0 text-success");
        builder.AddContent(46, Dashboard.Succeeded);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "col-6 col-xl-3");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card h-100 border-left-danger");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "card-body py-3");
        builder.AddMarkupContent(54, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Con error</div>\n                    ");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "h3 mb-0 text-danger");
        builder.AddContent(57, Dashboard.Failed);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "col-6 col-xl-3");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "card h-100 border-left-info");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "card-body py-3");
        builder.AddMarkupContent(65, "<div class=\"text-500 text-uppercase fs--2 font-weight-semi-bold\">Total</div>\n                    ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "h3 mb-0 text-info");
        builder.AddContent(68, Dashboard.Total);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The nodes card is left out entirely when the server reports no nodes.
        if (Dashboard.Nodes.Any())
        {
            builder.OpenComponent<Card>(69);
            builder.AddComponentParameter(70, "Class", "card mb-3");
            builder.AddAttribute(71, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(72);
                tarjeta.AddComponentParameter(73, "Class", "card-header d-flex flex-wrap justify-content-between align-items-center");
                tarjeta.AddAttribute(74, "ChildContent", (RenderFragment)(cabecera =>
                {
                    // A running benchmark on any node both disables the button and switches its
                    // label, so no new measurement can be requested until no node reports one
                    // pending.
                    var pendiente = Dashboard.Nodes.Any(n => n.BenchmarkPending);
                    cabecera.AddMarkupContent(75, "<h6 class=\"mb-0\"><i class=\"fas fa-server mr-2\"></i>Nodos Ollama</h6>\n                ");
                    cabecera.OpenElement(76, "button");
                    cabecera.AddAttribute(77, "class", "btn btn-falcon-default btn-sm");
                    // Midiendo covers the time the post itself takes; BenchmarkPending covers the
                    // time the nodes take afterwards, which shows only after a refresh.
                    cabecera.AddAttribute(78, "disabled", Midiendo || pendiente);
                    cabecera.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PedirBenchmark));
                    cabecera.AddMarkupContent(80, "<i class=\"fas fa-stopwatch mr-1\"></i>\n                    ");
                    cabecera.AddContent(81, pendiente ? "Midiendo…" : "Volver a medir");
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(82, "\n            ");
                tarjeta.OpenComponent<CardContenido>(83);
                tarjeta.AddComponentParameter(84, "Class", "card-body border-top");
                tarjeta.AddAttribute(85, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(86, "div");
                    contenido.AddAttribute(87, "class", "row");
                    foreach (var nodo in Dashboard.Nodes)
                        DibujarNodo(contenido, nodo);
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Shown only while at least one fetched job is queued or processing, so the card
        // disappears on the refresh after the last one leaves those states.
        if (Activos.Any())
        {
            builder.OpenComponent<Card>(141);
            builder.AddComponentParameter(142, "Class", "card mb-3");
            builder.AddAttribute(143, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(144);
                tarjeta.AddComponentParameter(145, "Class", "card-header");
                tarjeta.AddAttribute(146, "ChildContent", (RenderFragment)(cabecera =>
                    cabecera.AddMarkupContent(147, "<h6 class=\"mb-0\"><i class=\"fas fa-circle-notch fa-spin text-primary mr-2\"></i>En proceso</h6>")));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(148, "\n            ");
                tarjeta.OpenComponent<CardContenido>(149);
                tarjeta.AddComponentParameter(150, "Class", "card-body border-top");
                tarjeta.AddAttribute(151, "ChildContent", (RenderFragment)(contenido =>
                {
                    foreach (var activo in Activos)
                        DibujarActivo(contenido, activo);
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The history card is always rendered once data exists. Its body is DibujarHistorial
        // passed as a RenderFragment, and that method handles the empty list itself.
        builder.OpenComponent<Card>(187);
        builder.AddComponentParameter(188, "Class", "card");
        builder.AddAttribute(189, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(190);
            tarjeta.AddComponentParameter(191, "Class", "card-header");
            tarjeta.AddAttribute(192, "ChildContent", (RenderFragment)(cabecera =>
                cabecera.AddMarkupContent(193, "<h6 class=\"mb-0\">Historial reciente</h6>")));
            tarjeta.CloseComponent();
            tarjeta.AddMarkupContent(194, "\n        ");
            tarjeta.OpenComponent<CardContenido>(195);
            tarjeta.AddComponentParameter(196, "Class", "card-body p-0 border-top");
            tarjeta.AddAttribute(197, "ChildContent", (RenderFragment)DibujarHistorial);
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one node tile inside the row element opened by the caller. It is called once per node
    /// and reuses sequence numbers 88–140 for every tile, the usual pattern for sibling elements
    /// drawn in a loop.
    /// </summary>
    void DibujarNodo(RenderTreeBuilder builder, OcrNodeDTO nodo)
    {
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "col-12 col-lg-6 mb-3 mb-lg-0");
        builder.OpenElement(90, "div");
        // The preferred node, which the badge below labels as serving the queue, gets a green
        // border; other nodes get no extra class.
        builder.AddAttribute(91, "class", "border rounded p-3 h-100 " + (nodo.IsPreferred ? "border-success" : ""));

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "d-flex justify-content-between align-items-start mb-2");
        builder.OpenElement(94, "div");
        builder.OpenElement(95, "i");
        builder.AddAttribute(96, "class", "fas fa-circle fs--2 mr-1 " + (nodo.Online ? "text-success" : "text-300"));
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                                        ");
        builder.OpenElement(98, "span");
        builder.AddAttribute(99, "class", "font-weight-semi-bold");
        builder.AddContent(100, nodo.MachineName);
        builder.CloseElement();
        // Preferred wins over offline: a preferred node that is offline still shows only the queue
        // badge, and the dot's colour alone shows the lost connection.
        if (nodo.IsPreferred)
            builder.AddMarkupContent(101, "<span class=\"badge badge-soft-success ml-2\">Atiende la cola</span>");
        else if (!nodo.Online)
            builder.AddMarkupContent(102, "<span class=\"badge badge-soft-secondary ml-2\">Desconectado</span>");
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n                                    ");
        builder.OpenElement(104, "span");
        builder.AddAttribute(105, "class", "text-500 fs--2");
        builder.AddContent(106, nodo.Model);
        // Appends the Ollama version only when a non-blank one is reported; otherwise nothing
        // follows the model name.
        builder.AddContent(107, string.IsNullOrWhiteSpace(nodo.OllamaVersion) ? "" : " · Ollama " + nodo.OllamaVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                                ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "fs--1");

        builder.OpenElement(111, "div");
        builder.AddMarkupContent(112, "<span class=\"text-500\">Benchmark:</span>");
        // A pending benchmark takes precedence over any earlier result, so old figures are hidden
        // until the new measurement arrives.
        if (nodo.BenchmarkPending)
        {
            builder.AddMarkupContent(113, "<span class=\"text-primary\">midiendo…</span>");
        }
        else if (nodo.BenchmarkSeconds.HasValue)
        {
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "font-weight-semi-bold");
            // The 0.# format keeps at most one decimal and drops a trailing zero, so 12.34 shows
            // as "12.3 s" and 12.0 as "12 s".
            builder.AddContent(116, $"{nodo.BenchmarkSeconds.Value:0.#} s");
            builder.CloseElement();
            // Throughput appears only alongside a duration; a tokens-per-second value without
            // BenchmarkSeconds is never displayed.
            if (nodo.BenchmarkTokensPerSecond.HasValue)
            {
                builder.OpenElement(117, "span");
                builder.AddAttribute(118, "class", "text-500");
                builder.AddMarkupContent(119, " · ");
                builder.AddContent(120, $"{nodo.BenchmarkTokensPerSecond.Value:0.#} tok/s");
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(121, "<span class=\"text-500\">sin medir</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                                    ");

        builder.OpenElement(123, "div");
        builder.AddMarkupContent(124, "<span class=\"text-500\">Trabajos reales:</span>");
        // The average and the completed count are shown together. With no average yet, the count
        // is hidden as well.
        if (nodo.AvgJobSeconds.HasValue)
        {
            builder.OpenElement(125, "span");
            builder.AddContent(126, $"{nodo.AvgJobSeconds.Value:0.#} s");
            builder.AddMarkupContent(127, " promedio · ");
            builder.AddContent(128, nodo.JobsSucceeded);
            builder.AddContent(129, " completados");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(130, "<span class=\"text-500\">todavía ninguno</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n                                    ");

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "text-500 fs--2 mt-1");
        // Health text and heartbeat are independent: a node can have a recent heartbeat time and
        // still report that Ollama does not respond.
        builder.AddContent(134, nodo.OllamaHealthy ? "Ollama responde" : "Ollama no responde");
        if (nodo.LastHeartbeatUtc.HasValue)
        {
            builder.OpenElement(135, "span");
            builder.AddMarkupContent(136, " · última señal ");
            builder.AddContent(137, Fecha(nodo.LastHeartbeatUtc.Value));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The node's last error is shown in red only when it is not blank.
        if (!string.IsNullOrWhiteSpace(nodo.LastError))
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "text-danger fs--2 mt-1");
            builder.AddContent(140, nodo.LastError);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one in-progress job: its status label and stage, a percentage badge, a striped bar,
    /// and the creation time with a short id. Progress is read as a 0–100 percentage for both the
    /// bar width and the aria attributes.
    /// </summary>
    void DibujarActivo(RenderTreeBuilder builder, ShippingLabelOcrJobDTO activo)
    {
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "mb-4");

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "d-flex justify-content-between align-items-start mb-2");
        builder.OpenElement(156, "div");
        builder.OpenElement(157, "span");
        builder.AddAttribute(158, "class", "font-weight-semi-bold");
        builder.AddContent(159, Estado(activo.Status));
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n                                ");
        builder.OpenElement(161, "span");
        builder.AddAttribute(162, "class", "text-500 fs--1 ml-2");
        builder.AddContent(163, activo.Stage);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n                            ");
        builder.OpenElement(165, "span");
        builder.AddAttribute(166, "class", "badge badge-soft-primary");
        builder.AddContent(167, activo.Progress);
        builder.AddContent(168, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(169, "\n                        ");

        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "progress");
        builder.AddAttribute(172, "style", "height:8px;");
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "progress-bar progress-bar-striped progress-bar-animated");
        builder.AddAttribute(175, "role", "progressbar");
        // The width is the raw Progress value, so 45 becomes "width:45%". A value outside 0–100 is
        // passed through unchanged.
        builder.AddAttribute(176, "style", "width:" + $"{activo.Progress}%");
        builder.AddAttribute(177, "aria-valuenow", activo.Progress);
        builder.AddAttribute(178, "aria-valuemin", "0");
        builder.AddAttribute(179, "aria-valuemax", "100");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(180, "\n                        ");

        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "fs--2 text-500 mt-1");
        builder.AddMarkupContent(183, "\n                            Creada ");
        builder.AddContent(184, Fecha(activo.CreatedAtUtc));
        builder.AddMarkupContent(185, " · Solicitud ");
        builder.AddContent(186, Corto(activo.JobId));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Body of the history card. The null-forgiving operator relies on this fragment being created
    /// only in the branch where Dashboard was non-null. With no jobs it shows an empty-state panel
    /// linking to the new-request page instead of an empty table.
    /// </summary>
    void DibujarHistorial(RenderTreeBuilder builder)
    {
        if (!Dashboard!.Jobs.Any())
        {
            builder.AddMarkupContent(198, "<div class=\"text-center py-6\"><i class=\"fas fa-inbox fa-3x text-300 mb-3\"></i>\n                    <p class=\"text-500 mb-3\">Todavía no tienes solicitudes OCR.</p>\n                    <a class=\"btn btn-primary btn-sm\" href=\"/herramientas/etiqueta-ocr\">Procesar una etiqueta</a></div>");
            return;
        }

        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "table-responsive");
        builder.OpenElement(201, "table");
        builder.AddAttribute(202, "class", "table table-sm table-dashboard data-table no-wrap mb-0 fs--1");
        builder.AddMarkupContent(203, "<thead class=\"bg-200 text-900\"><tr><th>Estado</th>\n                                <th>Creada</th>\n                                <th>Resultado</th>\n                                <th>Duración</th>\n                                <th>Nodo</th>\n                                <th>Intentos</th>\n                                <th class=\"text-right\">Acción</th></tr></thead>\n                        ");
        builder.OpenElement(204, "tbody");
        // One row per job, in the order the server returned them; finished and running jobs both
        // appear here.
        foreach (var job in Dashboard.Jobs)
            DibujarFila(builder, job);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one history row whose seven cells match the header: status, created, result, duration,
    /// node, attempts and action.
    /// </summary>
    void DibujarFila(RenderTreeBuilder builder, ShippingLabelOcrJobDTO job)
    {
        builder.OpenElement(205, "tr");
        // The highlight class applies only to the job named in the query string; other rows get an
        // empty class attribute.
        builder.AddAttribute(206, "class", Resaltar(job.JobId));

        builder.OpenElement(207, "td");
        builder.OpenElement(208, "span");
        builder.AddAttribute(209, "class", "badge " + ClaseEstado(job.Status));
        builder.AddContent(210, Estado(job.Status));
        builder.CloseElement();
        builder.AddMarkupContent(211, "\n                                        ");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "text-500 fs--2 mt-1");
        builder.AddContent(214, job.Stage);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(job.ErrorMessage))
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "text-danger fs--2 mt-1");
            // Caps the width of the error block so a long message does not widen the status
            // column.
            builder.AddAttribute(217, "style", "max-width:320px;");
            builder.AddContent(218, job.ErrorMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(219, "\n                                    ");

        builder.OpenElement(220, "td");
        builder.AddContent(221, Fecha(job.CreatedAtUtc));
        builder.AddMarkupContent(222, "\n                                        ");
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "text-500 fs--2");
        builder.AddContent(225, Corto(job.JobId));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(226, "\n                                    ");

        builder.OpenElement(227, "td");
        // A null Result shows a dash. A Result without a tracking number still renders, with
        // Mostrar's placeholder text in bold.
        if (job.Result is not null)
        {
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "font-weight-semi-bold");
            builder.AddContent(230, Mostrar(job.Result.TrackingNumber));
            builder.CloseElement();
            builder.AddMarkupContent(231, "\n                                            ");
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "text-500 fs--2");
            builder.AddContent(234, job.Result.Carrier);
            if (!string.IsNullOrWhiteSpace(job.Result.Recipient))
            {
                builder.OpenElement(235, "span");
                builder.AddMarkupContent(236, " · ");
                builder.AddContent(237, job.Result.Recipient);
                builder.CloseElement();
            }
            builder.CloseElement();
            // The shelf code sits inside the location line, so it appears only when a warehouse
            // bin is present.
            if (!string.IsNullOrWhiteSpace(job.Result.WarehouseBin))
            {
                builder.OpenElement(238, "div");
                builder.AddAttribute(239, "class", "fs--2");
                builder.AddMarkupContent(240, "\n                                                    Ubicación ");
                builder.AddContent(241, job.Result.WarehouseBin);
                if (!string.IsNullOrWhiteSpace(job.Result.ShelfCode))
                {
                    builder.OpenElement(242, "span");
                    builder.AddMarkupContent(243, " · ");
                    builder.AddContent(244, job.Result.ShelfCode);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(245, "<span class=\"text-500\">—</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(246, "\n                                    ");

        builder.OpenElement(247, "td");
        // Duracion uses the current time for jobs that started but have not completed, so this
        // cell grows with each three-second refresh.
        builder.AddContent(248, Duracion(job));
        builder.CloseElement();
        builder.AddMarkupContent(249, "\n                                    ");

        builder.OpenElement(250, "td");
        // Timing figures appear only when a processing node is named, and tokens per second only
        // when inference seconds exist.
        if (!string.IsNullOrWhiteSpace(job.ProcessedBy))
        {
            builder.OpenElement(251, "div");
            builder.AddContent(252, job.ProcessedBy);
            builder.CloseElement();
            if (job.InferenceSeconds.HasValue)
            {
                builder.OpenElement(253, "div");
                builder.AddAttribute(254, "class", "text-500 fs--2");
                builder.AddContent(255, $"{job.InferenceSeconds.Value:0.#} s");
                if (job.TokensPerSecond.HasValue)
                {
                    builder.OpenElement(256, "span");
                    builder.AddMarkupContent(257, " · ");
                    builder.AddContent(258, $"{job.TokensPerSecond.Value:0.#} tok/s");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(259, "<span class=\"text-500\">—</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(260, "\n                                    ");

        builder.OpenElement(261, "td");
        builder.AddContent(262, job.Attempts);
        builder.CloseElement();
        builder.AddMarkupContent(263, "\n                                    ");

        builder.OpenElement(264, "td");
        builder.AddAttribute(265, "class", "text-right");
        // Retry is offered only for jobs in the Error state. Once the refreshed data no longer
        // shows Error, the button is no longer drawn.
        if (job.Status == ShippingLabelOcrJobStatus.Failed)
        {
            var reintentando = Reintentando == job.JobId;
            builder.OpenElement(266, "button");
            builder.AddAttribute(267, "class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(268, "disabled", reintentando);
            // The lambda captures this row's JobId, so each button retries its own job.
            builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reintentar(job.JobId)));
            builder.OpenElement(270, "i");
            builder.AddAttribute(271, "class", "fas fa-redo mr-1 " + (reintentando ? "fa-spin" : ""));
            builder.CloseElement();
            builder.AddMarkupContent(272, "\n                                                Reintentar\n                                            ");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Order matters here. The query id is read before any row is drawn, and the timer starts only
    /// after the first awaited load, so the initial fetch and the first tick cannot overlap.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Destacada = ObtenerJobDeQuery();
        await Actualizar();

        // The callback marshals onto the renderer's dispatcher with InvokeAsync, so Actualizar and
        // its StateHasChanged run in the component's synchronization context. Both the due time
        // and the period are three seconds.
        _timer = new System.Threading.Timer(
            async _ => await InvokeAsync(Actualizar),
            null,
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// The single refresh path, used by the timer, the refresh button and both action handlers. It
    /// returns at once if the component is disposed or another refresh is awaiting; in that case a
    /// handler's follow-up refresh is skipped and its data arrives with the next tick.
    /// </summary>
    async Task Actualizar()
    {
        if (_disposed || _actualizando)
            return;

        _actualizando = true;
        // Only the first load, with no data yet, counts as loading. Later refreshes keep the old
        // dashboard visible without a spinner.
        Cargando = Dashboard is null;
        try
        {
            // Asks for up to 50 jobs; the counters, nodes and jobs all come from this one
            // response.
            var wrapper = await repositorio.Get<ShippingLabelOcrDashboardDTO>(
                "api/tools/shipping-label/jobs?top=50");

            // On an error response the previous Dashboard is kept and nothing is shown to the
            // user; the next tick tries again.
            if (!wrapper.Error)
                Dashboard = wrapper.Response;
        }
        finally
        {
            // The flags are reset in finally so that an exception from the GET cannot leave the
            // guard set and block every later refresh.
            Cargando = false;
            _actualizando = false;
            // StateHasChanged is needed because timer-driven calls do not come from an event
            // handler, so nothing else would re-render; it is skipped after Dispose.
            if (!_disposed)
                StateHasChanged();
        }
    }

    /// <summary>
    /// True while the benchmark post is in flight. Together with any node's BenchmarkPending, it
    /// disables the re-measure button.
    /// </summary>
    bool Midiendo;

    /// <summary>
    /// Asks the server to run the node benchmark again, posting an empty JSON object. On failure
    /// the response body is shown as an error and no refresh follows; on success a refresh pulls in
    /// the nodes' pending state. The finally block clears Midiendo on both paths, and the re-render
    /// after the event handler enables the button again unless a node is still pending.
    /// </summary>
    async Task PedirBenchmark()
    {
        Midiendo = true;
        try
        {
            var respuesta = await repositorio.Post(
                "api/tools/shipping-label/nodes/benchmark", new { });
            if (respuesta.Error)
            {
                var error = await respuesta.GetBody();
                await mostrarMensajes.MostrarMensajeError(error);
                return;
            }
            await Actualizar();
        }
        finally
        {
            Midiendo = false;
        }
    }

    /// <summary>
    /// Queues one failed job again by posting an empty object to its retry endpoint; the typed
    /// response is only checked for Error. The id is set before the await so that the row's button
    /// is disabled and spinning during the post.
    /// </summary>
    async Task Reintentar(Guid id)
    {
        Reintentando = id;
        try
        {
            var respuesta = await repositorio.Post<object, ShippingLabelOcrJobCreatedDTO>(
                $"api/tools/shipping-label/jobs/{id}/retry", new { });

            if (respuesta.Error)
            {
                var error = await respuesta.GetBody();
                await mostrarMensajes.MostrarMensajeError(error);
                return;
            }

            await Actualizar();
        }
        finally
        {
            // Cleared on both success and failure; the re-render that follows the event handler
            // restores the button.
            Reintentando = null;
        }
    }

    /// <summary>
    /// Reads the job parameter from the current URL. A missing key, a value that is not a GUID, or
    /// a key given twice (its values are joined with a comma when converted to a string) all yield
    /// null, so no row is highlighted.
    /// </summary>
    Guid? ObtenerJobDeQuery()
    {
        var query = QueryHelpers.ParseQuery(Navigation.ToAbsoluteUri(Navigation.Uri).Query);
        return query.TryGetValue("job", out var value) && Guid.TryParse(value, out var id)
            ? id
            : null;
    }

    /// <summary>
    /// Compares the nullable Destacada with the row id; when Destacada is null, no row matches.
    /// </summary>
    string Resaltar(Guid id) => Destacada == id ? "bg-soft-primary" : "";

    /// <summary>
    /// Spanish status labels; any status not listed falls back to the enum member's name.
    /// </summary>
    static string Estado(ShippingLabelOcrJobStatus status) => status switch
    {
        ShippingLabelOcrJobStatus.Queued => "En cola",
        ShippingLabelOcrJobStatus.Processing => "Procesando",
        ShippingLabelOcrJobStatus.Succeeded => "Completada",
        ShippingLabelOcrJobStatus.Failed => "Error",
        _ => status.ToString()
    };

    /// <summary>
    /// Badge colour per status, in step with Estado; unlisted statuses get the neutral secondary
    /// style.
    /// </summary>
    static string ClaseEstado(ShippingLabelOcrJobStatus status) => status switch
    {
        ShippingLabelOcrJobStatus.Queued => "badge-soft-warning",
        ShippingLabelOcrJobStatus.Processing => "badge-soft-primary",
        ShippingLabelOcrJobStatus.Succeeded => "badge-soft-success",
        ShippingLabelOcrJobStatus.Failed => "badge-soft-danger",
        _ => "badge-soft-secondary"
    };

    /// <summary>
    /// Converts a UTC timestamp to the runtime's local time zone and formats it day first, with a
    /// 24-hour clock and no seconds.
    /// </summary>
    static string Fecha(DateTime utc) => utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Elapsed time of a job: a dash if it never started; otherwise from start to completion, or to
    /// now while it is still running. Under an hour it prints minutes and seconds, so 125 s gives
    /// "2:05"; from an hour up it adds hours, so 3,787 s gives "1:03:07".
    /// </summary>
    static string Duracion(ShippingLabelOcrJobDTO job)
    {
        if (job.StartedAtUtc is null)
            return "—";

        var fin = job.CompletedAtUtc ?? DateTime.UtcNow;
        var tiempo = fin - job.StartedAtUtc.Value;
        return tiempo.TotalHours >= 1
            ? tiempo.ToString(@"h\:mm\:ss")
            : tiempo.ToString(@"m\:ss");
    }

    /// <summary>
    /// Short display id: the first eight hex digits of the GUID's dash-free form, upper-cased, so a
    /// GUID starting "ab12cd34-" shows as "AB12CD34".
    /// </summary>
    static string Corto(Guid id) => id.ToString("N")[..8].ToUpperInvariant();
    /// <summary>
    /// Placeholder text for a blank or missing tracking number.
    /// </summary>
    static string Mostrar(string? value) => string.IsNullOrWhiteSpace(value) ? "Sin guía detectada" : value;

    /// <summary>
    /// Sets _disposed before disposing the timer, so a callback that is already queued or running
    /// sees the flag and skips its fetch and re-render.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}
