/*
 * Renders the tenant's home dashboard: a setup banner, the monthly chart of order amounts against
 * payments, quote and order counts, recent orders and unpaid totals. On start it reads the tenant
 * claim to build a localStorage key, then loads four sources in parallel: recent orders, the
 * summary, the chart and onboarding status. Chart data comes from localStorage when it was saved
 * less than CacheTTL ago; otherwise it comes from the server, which writes a fresh copy back. Each
 * loader fills its own property and error flag, and BuildRenderTree turns null, error or data into
 * placeholder text, alerts or content. A timer started after the first load and the Actualizar
 * button both call RefrescarGrafica, which reloads all four sources. Dispose stops that timer.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using ChartJs.Blazor.Common;
using ChartJs.Blazor.LineChart;
using ChartJs.Blazor.Common.Axes;
using Microsoft.JSInterop;

namespace Brimezo.Client.Shared.templatesistema;

/// <summary>
/// IDisposable is implemented only to stop the auto-refresh timer when Blazor removes the
/// component.
/// </summary>
[Authorize]
[Route("/")]
[Route("/inicio")]
public class VistaIndex : ComponentBase, IDisposable
{
    /// <summary>
    /// Every call returns a wrapper with Error and Response, and each loader treats an Error flag
    /// or a null Response as a failure.
    /// </summary>
    [Inject]
    private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Read once, in OnInitializedAsync, to get the tenant claim that scopes the cache key.
    /// </summary>
    [Inject]
    private AuthenticationStateProvider authenticationStateProvider { get; set; } = null!;

    /// <summary>
    /// Used only for the localStorage read in CargarGrafica and the write in
    /// ObtenerGraficaDesdeServidor.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Each flag is reset to false when its loader starts and set to true on a failed response or a
    /// caught exception. BuildRenderTree uses them to show the red alerts and the "No disponible"
    /// text instead of "Cargando…".
    /// </summary>
    private bool _errorResumen;
    private bool _errorOrdenes;
    private bool _errorGrafica;
    /// <summary>
    /// Stays null until ConstruirChartBlazor runs. DatosGrafica is always assigned right before
    /// that synchronous call, so no render sees non-empty data with a null config.
    /// </summary>
    private LineConfig? _lineConfig;

    // Cache per-tenant en localStorage: ventana de 1h. "Actualizar" omite
    // este cache y trae del servidor con ?refresh=true.
    private const string CacheKeyPrefix = "inicio.graficaMensual.v2";
    /// <summary>
    /// The same span serves as the freshness limit for cached chart data and as the repeat period
    /// of the auto-refresh timer.
    /// </summary>
    private static readonly TimeSpan CacheTTL = TimeSpan.FromHours(1);
    /// <summary>
    /// Null when the claim is missing or is not a Guid. Both the cache read and the cache write
    /// check it, so local storage is then never touched.
    /// </summary>
    private string? _cacheKey;
    /// <summary>
    /// True only after the chart was served from localStorage, where it shows the "Última consulta"
    /// badge. Every successful server fetch sets it back to false.
    /// </summary>
    private bool _servidoDesdeCache;
    /// <summary>
    /// Set for the whole of RefrescarGrafica. It blocks re-entry there and disables the button
    /// while a refresh runs.
    /// </summary>
    private bool _refrescando;
    // Recreamos el componente Chart al cambiar de key.
    private Guid _chartKey = Guid.NewGuid();

    // Refresco automático: cada CacheTTL (1 h) el dashboard se recarga desde el
    // servidor. Sin esto, la pestaña queda con la gráfica servida al abrir y
    // los totales de "Cotizaciones / Órdenes" no se actualizan aunque el
    // operador los modifique en otra sección del sistema. El timer arranca con
    // el TTL escalado según la edad del cache servido (mínimo 5s) para no
    // duplicar la próxima refrescada inmediata.
    private System.Threading.Timer? _autoRefreshTimer;
    private bool _disposed;
    /// <summary>
    /// Starts at the component's construction time, so after a server load, or a failed one, the
    /// age is close to zero and the first timer tick is about one hour away. A cache hit replaces
    /// it with the cache's SavedAt.
    /// </summary>
    private DateTime _ultimoFetchUtc = DateTime.UtcNow;

    /// <summary>
    /// The integer first argument of each builder call is the sequence number Blazor's diffing uses
    /// to match frames between renders. Each call site must keep its own constant number, including
    /// inside the loop and the if branches.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The banner stays hidden while status is still loading, after a failed load, or when
        // nothing is pending.
        if (OnboardingResumen is not null && OnboardingResumen.PendingItems > 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card mb-3 border-warning");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-body py-3");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "row align-items-center");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "col-auto");
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "bg-soft-warning text-warning");
            __builder.AddAttribute(10, "style", "width:48px; height:48px; display:inline-flex; align-items:center; justify-content:center; border-radius:50%");
            __builder.OpenComponent<Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(11);
            __builder.AddComponentParameter(12, "Icon", "fas fa-cog");
            __builder.CloseComponent();
            __builder.CloseElement(); // span bg-soft-warning
            __builder.CloseElement(); // div col-auto
            __builder.AddMarkupContent(13, "\n                ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "col");
            __builder.AddMarkupContent(16, "<h6 class=\"mb-0\">Configuración pendiente</h6>\n                    ");
            __builder.OpenElement(17, "small");
            __builder.AddAttribute(18, "class", "text-500");
            // With 3 pending items out of 7 the text reads "3 de 7 pasos por completar…".
            __builder.AddContent(19, OnboardingResumen.PendingItems);
            __builder.AddContent(20, " de ");
            __builder.AddContent(21, OnboardingResumen.TotalItems);
            __builder.AddMarkupContent(22, " pasos por completar para usar todas las funciones (inventario, facturación, pagos).");
            __builder.CloseElement(); // small
            __builder.CloseElement(); // div col
            __builder.AddMarkupContent(23, "\n                ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "col-auto");
            __builder.OpenComponent<Brimezo.Client.BrimezoBlazor.Componentes.Enlace.Enlace>(26);
            __builder.AddComponentParameter(27, "Class", "btn btn-warning btn-sm");
            __builder.AddComponentParameter(28, "Href", "onboarding");
            __builder.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(30, "\n                        Ver lista ");
                __builder2.OpenComponent<Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(31);
                __builder2.AddComponentParameter(32, "Icon", "fas fa-chevron-right");
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement(); // div col-auto
            __builder.CloseElement(); // div row
            __builder.CloseElement(); // div card-body
            __builder.CloseElement(); // div card
        }
        // Rendered with no parameters on every render, above the chart card.
        __builder.OpenComponent<SmartDocumentIntake>(33);
        __builder.CloseComponent();
        __builder.AddMarkupContent(34, "\n\n");
        __builder.OpenElement(35, "div");
        __builder.AddAttribute(36, "class", "card mb-3");
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "card-header d-flex align-items-center justify-content-between");
        __builder.OpenElement(39, "h5");
        __builder.AddAttribute(40, "class", "mb-0");
        __builder.AddMarkupContent(41, "\n            Importe de órdenes y cobros\n");
        // The badge tells the user the chart came from the local cache and not from a fresh server
        // query.
        if (_servidoDesdeCache)
        {
            __builder.AddMarkupContent(42, "<span class=\"badge badge-soft-secondary ml-2\" title=\"Actualiza para consultar los datos más recientes\">Última consulta</span>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\n        ");
        __builder.OpenElement(44, "div");
        __builder.OpenElement(45, "button");
        __builder.AddAttribute(46, "class", "btn btn-falcon-default btn-sm");
        __builder.AddAttribute(47, "type", "button");
        // The handler reloads all four sections, not only the chart, despite being attached to the
        // chart card.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(48, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefrescarGrafica));
        // Disabled while _refrescando is set, which pairs with the re-entry check inside
        // RefrescarGrafica.
        __builder.AddAttribute(49, "disabled", _refrescando);
        __builder.OpenElement(50, "span");
        __builder.AddAttribute(51, "class", "fas " + (_refrescando ? "fa-spinner fa-spin" : "fa-sync-alt"));
        __builder.AddAttribute(52, "data-fa-transform", "shrink-3");
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\n                ");
        __builder.AddMarkupContent(54, "<span class=\"d-none d-sm-inline-block ml-1\">Actualizar</span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\n    ");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "card-body");
        __builder.AddMarkupContent(58, "<p class=\"text-muted fs--1\">Últimos 12 meses · importes y pagos agrupados por el mes de la orden.</p>");
        // When a refresh fails after an earlier success, DatosGrafica keeps the old list. This
        // alert then shows above the previous chart rather than replacing it.
        if (_errorGrafica)
        {
            __builder.AddMarkupContent(59, "<p class=\"text-danger\" role=\"alert\">No se pudo actualizar la gráfica. Intenta actualizar de nuevo.</p>");
        }
        // Three outcomes: null data without an error shows a loading line, and non-empty data
        // shows the chart. An empty list shows nothing below the caption.
        if (DatosGrafica is null && !_errorGrafica)
        {
            __builder.AddMarkupContent(60, "<p class=\"text-muted text-center py-4\">Cargando gráfica...</p>");
        }
        else if (DatosGrafica is not null && DatosGrafica.Count > 0)
        {
            __builder.OpenComponent<ChartJs.Blazor.Chart>(61);
            // _lineConfig is dereferenced only in this branch, where DatosGrafica is non-empty and
            // ConstruirChartBlazor has therefore already built the config.
            __builder.AddComponentParameter(62, "Config", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ConfigBase>(_lineConfig!));
            // A new _chartKey from ConstruirChartBlazor makes Blazor dispose the old Chart and
            // mount a new one with the new config, instead of passing the config to the existing
            // instance.
            __builder.SetKey(_chartKey);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (_errorResumen)
        {
            __builder.AddMarkupContent(63, "<p class=\"text-danger\" role=\"alert\">No se pudieron actualizar los totales. Intenta actualizar de nuevo.</p>");
        }
        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "card-deck");
        __builder.OpenElement(66, "div");
        __builder.AddAttribute(67, "class", "card mb-3 overflow-hidden");
        __builder.AddAttribute(68, "style", "min-width: 12rem");
        __builder.AddMarkupContent(69, "<div class=\"bg-holder bg-card\" style=\"background-image:url(assets/img/illustrations/corner-1.png);\"></div>\n        \n\n        ");
        __builder.OpenElement(70, "div");
        __builder.AddAttribute(71, "class", "card-body position-relative");
        __builder.AddMarkupContent(72, "<h6>Cotizaciones</h6>\n            ");
        __builder.OpenElement(73, "div");
        __builder.AddAttribute(74, "class", "display-4 fs-4 mb-2 font-weight-normal text-sans-serif text-warning");
        // Shows EstadoResumen while Resumen is null. "N0" formats the count with culture group
        // separators and no decimals, so 1234 becomes "1,234" under an en-US culture.
        __builder.AddContent(75, Resumen == null ? EstadoResumen : Resumen.CantidadCotizaciones.ToString("N0"));
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\n            ");
        __builder.AddMarkupContent(77, "<p class=\"text-muted fs--1\">Sin aceptar · no canceladas</p>\n            ");
        __builder.AddMarkupContent(78, "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"/indice-ordenes/false\">Ver cotizaciones<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(79, "\n    ");
        __builder.OpenElement(80, "div");
        __builder.AddAttribute(81, "class", "card mb-3 overflow-hidden");
        __builder.AddAttribute(82, "style", "min-width: 12rem");
        __builder.AddMarkupContent(83, "<div class=\"bg-holder bg-card\" style=\"background-image:url(assets/img/illustrations/corner-2.png);\"></div>\n        \n\n        ");
        __builder.OpenElement(84, "div");
        __builder.AddAttribute(85, "class", "card-body position-relative");
        __builder.AddMarkupContent(86, "<h6>Órdenes</h6>\n            ");
        __builder.OpenElement(87, "div");
        __builder.AddAttribute(88, "class", "display-4 fs-4 mb-2 font-weight-normal text-sans-serif text-info");
        __builder.AddContent(89, Resumen == null ? EstadoResumen : Resumen.CantidadOrdenes.ToString("N0"));
        __builder.CloseElement();
        __builder.AddMarkupContent(90, "\n            ");
        __builder.AddMarkupContent(91, "<p class=\"text-muted fs--1\">Aceptadas · no canceladas</p>\n            ");
        __builder.AddMarkupContent(92, "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"/indice-ordenes/true\">Ver órdenes<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\n    ");
        __builder.OpenElement(94, "div");
        __builder.AddAttribute(95, "class", "card mb-3 overflow-hidden");
        __builder.AddAttribute(96, "style", "min-width: 12rem");
        __builder.AddMarkupContent(97, "<div class=\"bg-holder bg-card\" style=\"background-image:url(assets/img/illustrations/corner-3.png);\"></div>\n        \n\n        ");
        __builder.OpenElement(98, "div");
        __builder.AddAttribute(99, "class", "card-body position-relative");
        __builder.AddMarkupContent(100, "<h6>Importe de órdenes</h6>\n            ");
        __builder.OpenElement(101, "div");
        __builder.AddAttribute(102, "class", "display-4 fs-4 mb-2 font-weight-normal text-sans-serif");
        // Derived from the chart data, not from Resumen, so it follows the chart's cache state.
        // For monthly TotalFacturado values of 1200.50 and 800, it shows 2000.50 formatted as
        // currency for the current culture.
        __builder.AddContent(103, DatosGrafica is null ?
                                              (_errorGrafica ? "No disponible" : "Cargando…")
                                              : DatosGrafica.Sum(d => d.TotalFacturado).ToString("C2"));
        __builder.CloseElement();
        __builder.AddMarkupContent(104, "\n            ");
        __builder.AddMarkupContent(105, "<p class=\"text-muted fs--1\">Últimos 12 meses · no canceladas</p>\n            ");
        __builder.AddMarkupContent(106, "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"/indice-ordenes/true\">Ver órdenes<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(107, "\n\n");
        __builder.OpenElement(108, "div");
        __builder.AddAttribute(109, "class", "card mb-3");
        __builder.AddMarkupContent(110, "<div class=\"card-header\"><div class=\"row align-items-center justify-content-between\"><div class=\"col-6 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Órdenes recientes</h5></div>\n            <div class=\"col-6 col-sm-auto ml-auto text-right pl-0\"><a class=\"btn btn-falcon-default btn-sm\" href=\"/formulario-orden\">Nueva cotización</a>\n                <a class=\"btn btn-falcon-default btn-sm ml-2\" href=\"/indice-ordenes/true\">Ver órdenes</a></div></div></div>\n    ");
        __builder.OpenElement(111, "div");
        __builder.AddAttribute(112, "class", "card-body px-0 pt-0");
        __builder.OpenElement(113, "div");
        __builder.AddAttribute(114, "class", "dashboard-data-table");
        __builder.OpenElement(115, "table");
        __builder.AddAttribute(116, "class", "table table-sm table-dashboard fs--1 data-table border-bottom");
        __builder.AddMarkupContent(117, "<thead class=\"bg-200 text-900\"><tr><th class=\"sort pr-1 align-middle\">Cliente</th>\n                        <th class=\"sort pr-1 align-middle\">Email</th>\n                        <th class=\"sort pr-1 align-middle\">Folio</th>\n                        <th class=\"sort pr-1 align-middle text-center\">Estado</th>\n                        <th class=\"sort pr-1 align-middle text-right\">Total</th>\n                        <th class=\"no-sort pr-1 align-middle data-table-row-action\"></th></tr></thead>\n                ");
        __builder.OpenElement(118, "tbody");
        __builder.AddAttribute(119, "id", "purchases");
        // The error check comes first. A failed refresh therefore replaces rows that were already
        // loaded with the error row, even though OrdenesRecientes still holds them.
        if (_errorOrdenes)
        {
            __builder.AddMarkupContent(120, "<tr><td colspan=\"6\" class=\"text-center py-3 text-danger\" role=\"alert\">No se pudieron cargar las órdenes. Intenta actualizar de nuevo.</td></tr>");
        }
        else if (OrdenesRecientes is null)
        {
            __builder.AddMarkupContent(121, "<tr><td colspan=\"6\" class=\"text-center py-3 text-muted\">Cargando...</td></tr>");
        }
        else if (!OrdenesRecientes.Any())
        {
            __builder.AddMarkupContent(122, "<tr><td colspan=\"6\" class=\"text-center py-3 text-muted\">Sin órdenes registradas</td></tr>");
        }
        else
        {
            // The index is used only to pair each dropdown button's id with its menu's
            // aria-labelledby, such as "dropdown-0".
            foreach (var (orden, idx) in OrdenesRecientes.Select((o, idx) => (o, idx)))
            {
                __builder.OpenElement(123, "tr");
                __builder.AddAttribute(124, "class", "btn-reveal-trigger");
                __builder.OpenElement(125, "th");
                __builder.AddAttribute(126, "class", "align-middle");
                __builder.OpenElement(127, "a");
                __builder.AddAttribute(128, "href", $"/orden-detalles/{orden.OrdenId}");
                __builder.AddContent(129, orden.Cliente?.Nombre);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\n                                ");
                __builder.OpenElement(131, "td");
                __builder.AddAttribute(132, "class", "align-middle");
                __builder.AddContent(133, orden.Cliente?.Email);
                __builder.CloseElement();
                __builder.AddMarkupContent(134, "\n                                ");
                __builder.OpenElement(135, "td");
                __builder.AddAttribute(136, "class", "align-middle");
                // Accepted orders show their order folio, and the rest show the quote folio.
                if (orden.Aceptada)
                {
                    __builder.OpenElement(137, "span");
                    __builder.AddContent(138, "Orden #");
                    __builder.AddContent(139, orden.FolioOrden);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(140, "span");
                    __builder.AddMarkupContent(141, "Cotización #");
                    __builder.AddContent(142, orden.FolioCotizacion);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(143, "\n                                ");
                __builder.OpenElement(144, "td");
                __builder.AddAttribute(145, "class", "align-middle text-center fs-0");
                // Cancelada wins over every other state. An accepted and paid order that is also
                // cancelled still shows Cancelada, and OrdenPagada counts only when Aceptada is
                // true.
                if (orden.Cancelada)
                {
                    __builder.AddMarkupContent(146, "<span class=\"badge badge rounded-capsule badge-soft-secondary\">Cancelada<span class=\"ml-1 fas fa-ban\" data-fa-transform=\"shrink-2\"></span></span>");
                }
                else if (orden.Aceptada && orden.OrdenPagada)
                {
                    __builder.AddMarkupContent(147, "<span class=\"badge badge rounded-capsule badge-soft-success\">Pagada<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span>");
                }
                else if (orden.Aceptada)
                {
                    __builder.AddMarkupContent(148, "<span class=\"badge badge rounded-capsule badge-soft-warning\">Pendiente<span class=\"ml-1 fas fa-stream\" data-fa-transform=\"shrink-2\"></span></span>");
                }
                else
                {
                    __builder.AddMarkupContent(149, "<span class=\"badge badge rounded-capsule badge-soft-info\">Cotización<span class=\"ml-1 fas fa-file\" data-fa-transform=\"shrink-2\"></span></span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(150, "\n                                ");
                __builder.OpenElement(151, "td");
                __builder.AddAttribute(152, "class", "align-middle text-right");
                // A fixed "$" plus "N2" is used here, unlike the summary cards, which use the
                // culture's currency format "C2".
                __builder.AddContent(153, "$");
                __builder.AddContent(154, orden.Total.ToString("N2"));
                __builder.CloseElement();
                __builder.AddMarkupContent(155, "\n                                ");
                __builder.OpenElement(156, "td");
                __builder.AddAttribute(157, "class", "align-middle white-space-nowrap");
                __builder.OpenElement(158, "div");
                __builder.AddAttribute(159, "class", "dropdown text-sans-serif");
                __builder.OpenElement(160, "button");
                __builder.AddAttribute(161, "class", "btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3");
                __builder.AddAttribute(162, "type", "button");
                __builder.AddAttribute(163, "id", "dropdown-" + idx);
                __builder.AddAttribute(164, "data-toggle", "dropdown");
                __builder.AddAttribute(165, "data-boundary", "html");
                __builder.AddAttribute(166, "aria-haspopup", "true");
                __builder.AddAttribute(167, "aria-expanded", "false");
                __builder.AddMarkupContent(168, "<span class=\"fas fa-ellipsis-h fs--1\"></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(169, "\n                                        ");
                __builder.OpenElement(170, "div");
                __builder.AddAttribute(171, "class", "dropdown-menu dropdown-menu-right border py-0");
                __builder.AddAttribute(172, "aria-labelledby", "dropdown-" + idx);
                __builder.OpenElement(173, "div");
                __builder.AddAttribute(174, "class", "bg-white py-2");
                __builder.OpenElement(175, "a");
                __builder.AddAttribute(176, "class", "dropdown-item");
                __builder.AddAttribute(177, "href", $"/orden-detalles/{orden.OrdenId}");
                __builder.AddContent(178, "Ver");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(179, "\n\n");
        __builder.OpenElement(180, "div");
        __builder.AddAttribute(181, "class", "card-deck mt-3");
        __builder.OpenElement(182, "div");
        __builder.AddAttribute(183, "class", "card mb-3 overflow-hidden");
        __builder.AddAttribute(184, "style", "min-width: 12rem");
        __builder.AddMarkupContent(185, "<div class=\"bg-holder bg-card\" style=\"background-image:url(assets/img/illustrations/corner-1.png);\"></div>\n        \n        ");
        __builder.OpenElement(186, "div");
        __builder.AddAttribute(187, "class", "card-body position-relative");
        __builder.AddMarkupContent(188, "<h6>Órdenes sin pagar<span class=\"badge badge-soft-danger rounded-capsule ml-2\">Pendiente</span></h6>\n            ");
        __builder.OpenElement(189, "div");
        __builder.AddAttribute(190, "class", "display-4 fs-4 mb-2 font-weight-normal text-sans-serif text-danger");
        // Formatted with plain ToString(), so unlike the "N0" counts above it gets no group
        // separators.
        __builder.AddContent(191, Resumen == null ? EstadoResumen : Resumen.CantidadSinPagar.ToString());
        __builder.CloseElement();
        __builder.AddMarkupContent(192, "\n            ");
        __builder.AddMarkupContent(193, "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"/indice-ordenes/true\">Ver órdenes<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(194, "\n    ");
        __builder.OpenElement(195, "div");
        __builder.AddAttribute(196, "class", "card mb-3 overflow-hidden");
        __builder.AddAttribute(197, "style", "min-width: 12rem");
        __builder.AddMarkupContent(198, "<div class=\"bg-holder bg-card\" style=\"background-image:url(assets/img/illustrations/corner-2.png);\"></div>\n        \n        ");
        __builder.OpenElement(199, "div");
        __builder.AddAttribute(200, "class", "card-body position-relative");
        __builder.AddMarkupContent(201, "<h6>Total por cobrar<span class=\"badge badge-soft-warning rounded-capsule ml-2\">Deuda</span></h6>\n            ");
        __builder.OpenElement(202, "div");
        __builder.AddAttribute(203, "class", "display-4 fs-4 mb-2 font-weight-normal text-sans-serif text-warning");
        // "C2" uses the current culture's currency symbol and two decimals.
        __builder.AddContent(204, Resumen == null ? EstadoResumen : Resumen.TotalDeuda.ToString("C2"));
        __builder.CloseElement();
        __builder.AddMarkupContent(205, "\n            ");
        __builder.AddMarkupContent(206, "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"/indice-ordenes/true\">Ver órdenes<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Null means not yet loaded. It keeps its last value when a later load fails, because each
    /// loader assigns it only on success.
    /// </summary>
    List<Orden>? OrdenesRecientes { get; set; }
    ResumenOrdenesDTO? Resumen { get; set; }

    /// <summary>
    /// Placeholder for the three Resumen-based cards, switching from "Cargando…" to "No disponible"
    /// once CargarResumen fails.
    /// </summary>
    string EstadoResumen => _errorResumen ? "No disponible" : "Cargando…";
    /// <summary>
    /// Stays null when the status call fails, which keeps the setup banner hidden.
    /// </summary>
    OnboardingStatusDTO? OnboardingResumen { get; set; }
    /// <summary>
    /// Null until the first successful cache read or server fetch. An empty list is valid and
    /// renders no chart.
    /// </summary>
    List<GraficaMensualDTO>? DatosGrafica { get; set; }

    /// <summary>
    /// Blazor renders once this method reaches its first unfinished await, which is why every
    /// section has a loading placeholder. It renders again when the method completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Cache key per-tenant: lo extraemos del claim InquilinoId del
        // ClaimsPrincipal. Si el claim no está disponible no usamos
        // localStorage (sin scoping sería un leak cross-tenant).
        var authState = await authenticationStateProvider.GetAuthenticationStateAsync();
        // Only a claim named "InquilinoId" that parses as a Guid enables the cache. Any other
        // value leaves _cacheKey null.
        var inquilinoIdRaw = authState.User.FindFirst("InquilinoId")?.Value;
        if (Guid.TryParse(inquilinoIdRaw, out var inquilinoId))
        {
            // The "N" format writes 32 hex digits without hyphens, giving a key of the form
            // prefix:digits.
            _cacheKey = $"{CacheKeyPrefix}:{inquilinoId:N}";
        }

        // The four loaders run interleaved on the component's single dispatcher. Each one writes
        // only its own data and error fields, so their order of completion does not matter.
        await Task.WhenAll(
            CargarOrdenesRecientes(),
            CargarResumen(),
            CargarGrafica(),
            CargarOnboardingResumen());

        // Programa el refresco horario. El timer arranca con un offset = TTL
        // menos la edad del cache servido (mínimo 5s para evitar disparar
        // justo después de montar). Después cada CacheTTL.
        var edad = DateTime.UtcNow - _ultimoFetchUtc;
        // Example: a cache entry saved 50 minutes ago gives a first tick in 10 minutes. After a
        // server load the age is near zero, giving about an hour.
        var proximo = CacheTTL - edad;
        // An entry saved 59 min 58 s ago would give 2 s. It is raised to 5 s so the refresh does
        // not fire right after mounting.
        if (proximo < TimeSpan.FromSeconds(5)) proximo = TimeSpan.FromSeconds(5);
        if (_disposed) return;

        // The callback runs outside the renderer's context, so InvokeAsync moves RefrescarGrafica
        // onto the component's dispatcher. After the first tick the timer repeats every CacheTTL.
        _autoRefreshTimer = new System.Threading.Timer(
            async _ =>
            {
                await InvokeAsync(async () => await RefrescarGrafica());
            },
            null,
            proximo,
            CacheTTL);
    }

    public void Dispose()
    {
        // Stops further ticks after the component is removed. It is null-safe in case
        // initialization never reached the timer.
        _disposed = true;
        _autoRefreshTimer?.Dispose();
    }

    private async Task CargarOnboardingResumen()
    {
        try
        {
            // A failure here sets no error flag and shows no alert.
            var res = await repositorio.Get<OnboardingStatusDTO>("api/Onboarding/status");
            if (!res.Error && res.Response is not null)
            {
                // Assigned only on success, so a failed refresh keeps the previously shown banner.
                OnboardingResumen = res.Response;
            }
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) { }
    }

    private async Task CargarOrdenesRecientes()
    {
        _errorOrdenes = false;
        try
        {
            // The first page of 10 rows fills the recent-orders table, in whatever order the
            // server returns them.
            var result = await repositorio.Get<List<Orden>>("api/Orden?pagina=1&cantidadRegistros=10");
            // A null Response counts as an error even when the Error flag is false.
            _errorOrdenes = result.Error || result.Response == null;
            if (!_errorOrdenes)
                OrdenesRecientes = result.Response;
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            _errorOrdenes = true;
        }
    }

    private async Task CargarResumen()
    {
        // Resumen de cotizaciones, órdenes y deuda pendiente.
        _errorResumen = false;
        try
        {
            // The same endpoint supplies the quote count, order count, unpaid count and total
            // debt.
            var result = await repositorio.Get<ResumenOrdenesDTO>("api/Orden/ResumenSinPago");
            // As with the orders call, a null Response is treated the same as an Error response.
            _errorResumen = result.Error || result.Response == null;
            if (!_errorResumen)
                Resumen = result.Response;
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            _errorResumen = true;
        }
    }

    /// Carga inicial: intenta localStorage primero (fresh<TTL) y si no,
    /// pega al servidor.
    private async Task CargarGrafica()
    {
        // Without a tenant key the method goes straight to the server.
        if (!string.IsNullOrWhiteSpace(_cacheKey))
        {
            try
            {
                // An absent or empty entry falls through to the server fetch below.
                var raw = await JS.GetFromLocalStorage(_cacheKey);
                if (!string.IsNullOrEmpty(raw))
                {
                    var cache = JsonSerializer.Deserialize<GraficaCache>(raw);
                    // The entry is used only when Datos is present and the entry is younger than
                    // CacheTTL. Saved 30 minutes ago it is served; saved 61 minutes ago it is
                    // refetched.
                    if (cache?.Datos != null &&
                        (DateTime.UtcNow - cache.SavedAt) < CacheTTL)
                    {
                        DatosGrafica = cache.Datos;
                        _servidoDesdeCache = true;
                        // Taking SavedAt rather than now lets the timer offset in
                        // OnInitializedAsync reflect the cache's real age.
                        _ultimoFetchUtc = cache.SavedAt;
                        // The chart config must be built here because this path returns before the
                        // server fetch, which would otherwise build it.
                        ConstruirChartBlazor();
                        return;
                    }
                }
            }
            catch
            {
                // localStorage corrupto o no disponible:
                // fallback transparente a fetch.
            }
        }

        // Reached on a cache miss, an expired or unreadable entry, or when there is no tenant key.
        // refresh is false, so the server may answer from its own cache.
        await FetchGraficaDesdeServidor(refresh: false);
    }

    /// Fetch del endpoint con manejo de error localizado y persistencia
    /// del cache si la respuesta es válida.
    private async Task FetchGraficaDesdeServidor(bool refresh)
    {
        // The flag can also be set inside ObtenerGraficaDesdeServidor when the response has an
        // error or no data. Resetting it here clears a stale alert before each attempt.
        _errorGrafica = false;
        try
        {
            await ObtenerGraficaDesdeServidor(refresh);
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            _errorGrafica = true;
        }
    }

    private async Task ObtenerGraficaDesdeServidor(bool refresh)
    {
        // Con refresh el query param `refresh=true` pide al backend datos
        // recién calculados.
        var url = refresh
            ? "api/Orden/GraficaMensual?refresh=true"
            : "api/Orden/GraficaMensual";
        // Only the caught exception types become _errorGrafica here. Any other exception
        // propagates to the caller's Task.WhenAll.
        var result = await repositorio.Get<List<GraficaMensualDTO>>(url);
        // On failure the previous DatosGrafica, chart and cache entry are left unchanged.
        if (result.Error || result.Response == null)
        {
            _errorGrafica = true;
            return;
        }

        DatosGrafica = result.Response;
        // Clears the "Última consulta" badge, because the data now comes from the server.
        _servidoDesdeCache = false;
        // Becomes the cache's SavedAt below, so the TTL counts from this fetch.
        _ultimoFetchUtc = DateTime.UtcNow;

        // Persistir en localStorage para evitar el roundtrip en próximas
        // visitas durante la TTL del cache frontend.
        if (!string.IsNullOrWhiteSpace(_cacheKey))
        {
            try
            {
                // SavedAt comes from DateTime.UtcNow, which matches the UTC comparison made when
                // the entry is read back.
                var payload = JsonSerializer.Serialize(new GraficaCache
                {
                    SavedAt = _ultimoFetchUtc,
                    Datos = DatosGrafica
                });
                // Overwrites any older entry for this tenant, including one written by a different
                // browser tab.
                await JS.SetInLocalStorage(_cacheKey, payload);
            }
            catch
            {
                // localStorage puede rechazar (modo privado sin permisos,
                // cuota excedida). El UI sigue funcionando con la respuesta
                // del servidor — el cache es una mejora, no un requisito.
            }
        }

        // Runs whether or not the cache write succeeded, so the chart always reflects the fresh
        // response.
        ConstruirChartBlazor();
    }

    /// <summary>
    /// Called by the button and by the timer through InvokeAsync. It reloads the chart with
    /// refresh=true and the other three sections normally.
    /// </summary>
    private async Task RefrescarGrafica()
    {
        // Reentrancia: spam del botón podría pegarle al backend dos veces
        // en paralelo. El flag deshabilita el botón durante el fetch.
        if (_refrescando) return;
        _refrescando = true;
        try
        {
            // refresh=true omite el cache y pide datos frescos al backend.
            await Task.WhenAll(
                FetchGraficaDesdeServidor(refresh: true),
                CargarResumen(),
                CargarOrdenesRecientes(),
                CargarOnboardingResumen());
        }
        finally
        {
            _refrescando = false;
            // Needed for the timer path, because Blazor re-renders automatically only after UI
            // event handlers, not after work started through InvokeAsync.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Construye una config LineConfig fresca y recrea el componente Chart
    /// cambiando su key, de modo que monta con los datos ya presentes.
    /// </summary>
    private void ConstruirChartBlazor()
    {
        // Changing the key before replacing the config makes the next render remount the Chart
        // with the new data, as used by SetKey in BuildRenderTree.
        _chartKey = Guid.NewGuid();
        _lineConfig = new LineConfig
        {
            Options = new LineOptions
            {
                Responsive = true,
                Legend = new Legend { Display = true, Position = ChartJs.Blazor.Common.Enums.Position.Top },
                Tooltips = new Tooltips
                {
                    Mode = ChartJs.Blazor.Common.Enums.InteractionMode.Index,
                    Intersect = false
                },
                Scales = new Scales
                {
                    YAxes = new List<CartesianAxis>
                    {
                        new LinearCartesianAxis { Ticks = new ChartJs.Blazor.Common.Axes.Ticks.LinearCartesianTicks { BeginAtZero = true } }
                    }
                }
            }
        };

        // Requires DatosGrafica to be non-null, which both callers guarantee. Labels are added in
        // list order, one per month, and line up by index with both datasets.
        foreach (var d in DatosGrafica!)
        {
            _lineConfig.Data.Labels.Add(d.MesEtiqueta);
        }

        // Values are converted to double because the dataset is LineDataset<double>. Fill to
        // Origin shades the area between the line and zero.
        _lineConfig.Data.Datasets.Add(new LineDataset<double>(DatosGrafica!.Select(d => (double)d.TotalFacturado))
        {
            Label = "Importe de órdenes",
            BorderColor = "rgba(44, 123, 229, 1)",
            BackgroundColor = "rgba(44, 123, 229, 0.15)",
            BorderWidth = 2,
            PointRadius = 4,
            Fill = ChartJs.Blazor.Common.Enums.FillingMode.Origin
        });

        // The second dataset uses the same index alignment, so the paid amount for a month sits
        // under the same label as its order amount.
        _lineConfig.Data.Datasets.Add(new LineDataset<double>(DatosGrafica!.Select(d => (double)d.TotalCobrado))
        {
            Label = "Cobrado",
            BorderColor = "rgba(0, 210, 122, 1)",
            BackgroundColor = "rgba(0, 210, 122, 0.15)",
            BorderWidth = 2,
            PointRadius = 4,
            Fill = ChartJs.Blazor.Common.Enums.FillingMode.Origin
        });
    }

    // Wrapper del cache en localStorage. SavedAt guarda el momento del
    // fetch original, no del re-parse, para que el TTL se cuente desde ahí.
    private class GraficaCache
    {
        /// <summary>
        /// Written as the UTC fetch time and compared with DateTime.UtcNow when read.
        /// </summary>
        public DateTime SavedAt { get; set; }
        /// <summary>
        /// When this is null after deserializing, CargarGrafica ignores the entry and fetches from
        /// the server.
        /// </summary>
        public List<GraficaMensualDTO>? Datos { get; set; }
    }
}
