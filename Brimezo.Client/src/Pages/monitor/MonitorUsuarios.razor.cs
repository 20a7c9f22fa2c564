/*
 * Renders an admin-only monitoring page entirely in code through BuildRenderTree, as four cards:
 * connected users, server performance per route, current edits or a paged change history, and
 * paged error logs. On initialization it opens a SignalR connection to the presence hub, which
 * pushes the connected-user list into a field and triggers a re-render. It then loads performance
 * figures and the first page of audit entries and error logs through the repository over HTTP.
 * Every card is drawn only from component fields, so a reload just replaces a field and
 * re-renders. Clicking a user row stores that user's id: the live-edit table filters in memory,
 * while the audit and error requests add a userId query parameter and both restart at page one.
 */
using Brimezo.Client.Auth;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs.Monitor;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models.Errores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace Brimezo.Client.Pages.monitor;

/// <summary>
/// <para>
/// Panel de administración que muestra en vivo qué usuarios están conectados,
/// gracias al Hub <c>presenceHub</c>. Solo para administradores
/// (rol <c>admin</c>).
/// </para>
/// </summary>
[Authorize(Roles = "admin")]
[Route("/monitor-usuarios")]
public class MonitorUsuarios : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used to read the JWT from browser local storage, both before connecting and each time the
    /// hub connection asks for an access token.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; }
    /// <summary>
    /// Turns the relative hub path into an absolute URL on the app's own origin.
    /// </summary>
    [Inject]
    private NavigationManager navigationManager { get; set; }
    /// <summary>
    /// Issues every HTTP GET on this page. Its wrapper exposes Error, Response and the raw response
    /// message, whose headers LeerTotalPaginas reads.
    /// </summary>
    [Inject]
    private IRepositorio repositorio { get; set; }

    /// <summary>
    /// Stays null when no token is stored, in which case no hub is built and DisposeAsync has
    /// nothing to stop.
    /// </summary>
    private HubConnection? hubConnection;
    /// <summary>
    /// Null means no list has arrived yet and is shown as "Conectando…"; an empty list means the
    /// server reported nobody. Each hub push or the HTTP fallback replaces the whole list.
    /// </summary>
    private List<UsuarioConectadoDTO>? conectados;

    // Con qué usuario se está trabajando (Id e, informativo, nombre). Si no hay
    // ninguno seleccionado se muestra la actividad de todos.
    private string? userIdSeleccionado;
    /// <summary>
    /// Used only for the header badge, which falls back to the id when this is null.
    /// </summary>
    private string? nombreSeleccionado;

    /// <summary>
    /// Either "vivo" or "historial", set by the tab links. Any value other than "vivo" draws the
    /// history table.
    /// </summary>
    private string tab = "vivo";
    /// <summary>
    /// The current page of change history. The body shows "Cargando…" while this is null, and a
    /// failed load leaves the previous page in place.
    /// </summary>
    private List<RegistroAuditoria>? auditoria;
    /// <summary>
    /// Total pages from the totalPaginas header, 0 until a successful load; the pager appears only
    /// above 1.
    /// </summary>
    private int paginasAuditoria;
    /// <summary>
    /// The 1-based page last requested. It is reset to 1 whenever the user filter changes, so a
    /// newly filtered list always opens on its first page.
    /// </summary>
    private int paginaAuditoria = 1;

    /// <summary>
    /// Current page of error logs, following the same null, total and page rules as the audit
    /// fields above.
    /// </summary>
    private List<Logs>? excepciones;
    private int paginasExcepciones;
    private int paginaExcepciones = 1;

    /// <summary>
    /// Null until the first successful load. Later failed loads keep the previous figures rather
    /// than clearing them.
    /// </summary>
    private RendimientoDTO? rendimiento;
    /// <summary>
    /// True while a performance request is in flight; it disables the refresh button and changes
    /// its label.
    /// </summary>
    private bool cargandoRendimiento;

    /// <summary>
    /// Each card is wrapped in its own region, so every helper can number its frames from 0 without
    /// clashing with the others. Sequence numbers only need to be unique and stable within a
    /// region, which is what lets the diff match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenRegion(0);
        PintarTarjetaConectados(builder);
        builder.CloseRegion();

        builder.OpenRegion(1);
        PintarTarjetaRendimiento(builder);
        builder.CloseRegion();

        builder.OpenRegion(2);
        PintarTarjetaActividad(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        PintarTarjetaExcepciones(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the connected-users card. The header shows either the active filter with a clear
    /// button or the count of connected users. The body shows a waiting message, an empty message,
    /// or one clickable row per user.
    /// </summary>
    private void PintarTarjetaConectados(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header d-flex justify-content-between align-items-center");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                PintarTitulo(cabecera, 6, "Monitor de Usuarios", "fas fa-satellite-dish mr-2");
                cabecera.OpenElement(7, "div");
                cabecera.AddAttribute(8, "class", "d-flex align-items-center");
                // The two branches use separate sequence ranges (9–17 and 18–21), so the diff
                // treats the filter badge and the count badge as different content when the
                // selection changes.
                if (userIdSeleccionado is not null)
                {
                    cabecera.OpenElement(9, "span");
                    cabecera.AddAttribute(10, "class", "badge badge-soft-info badge-pill mr-2");
                    cabecera.AddContent(11, "Filtrado por: ");
                    cabecera.AddContent(12, nombreSeleccionado ?? userIdSeleccionado);
                    cabecera.CloseElement();
                    cabecera.AddContent(13, " ");
                    cabecera.OpenElement(14, "button");
                    cabecera.AddAttribute(15, "class", "btn btn-sm btn-outline-secondary");
                    // LimpiarFiltro returns void, so this callback re-renders as soon as it
                    // returns, while the reloads it started continue and trigger their own
                    // re-render when they finish.
                    cabecera.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarFiltro));
                    cabecera.AddContent(17, "Quitar filtro");
                    cabecera.CloseElement();
                }
                else
                {
                    cabecera.OpenElement(18, "span");
                    cabecera.AddAttribute(19, "class", "badge badge-soft-success badge-pill");
                    // Counts the users in the pushed list; while the list is still null this reads
                    // 0.
                    cabecera.AddContent(20, conectados?.Count ?? 0);
                    cabecera.AddContent(21, " conectado(s)");
                    cabecera.CloseElement();
                }
                cabecera.CloseElement();
            }));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(22);
            tarjeta.AddComponentParameter(23, "Class", "card-body p-0");
            tarjeta.AddAttribute(24, "ChildContent", (RenderFragment)(contenido =>
            {
                // Null until the first hub push or HTTP fallback succeeds, so the card keeps
                // waiting rather than claiming nobody is online.
                if (conectados is null)
                {
                    PintarMensaje(contenido, 25, "Conectando…");
                    return;
                }

                if (conectados.Count == 0)
                {
                    PintarMensaje(contenido, 26, "No hay usuarios conectados en este momento.");
                    return;
                }

                contenido.OpenElement(27, "div");
                contenido.AddAttribute(28, "class", "table-responsive");
                contenido.OpenElement(29, "table");
                contenido.AddAttribute(30, "class", "table table-sm table-hover mb-0");
                // Plain strings become plain th cells, and the one passed as a ready-made th keeps
                // its centring class; see Cabecera.
                contenido.AddMarkupContent(31, Cabecera("Usuario", "Empresa", "<th class=\"text-center\">Conexiones</th>", "Conectado desde", "Última actividad", "Actividad actual"));
                contenido.OpenElement(32, "tbody");
                // Every row reuses sequences 33 and up without a key, so the diff matches rows by
                // position. A pushed list in a different order updates the existing rows' cells in
                // place.
                foreach (var u in conectados)
                {
                    contenido.OpenElement(33, "tr");
                    contenido.AddAttribute(34, "style", "cursor:pointer");
                    // A null attribute value leaves the class out entirely, so only the selected
                    // user's row is highlighted.
                    contenido.AddAttribute(35, "class", u.UserId == userIdSeleccionado ? "table-active" : null);
                    // The lambda captures u, which a C# foreach creates fresh on each iteration,
                    // so each row selects its own user.
                    contenido.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarUsuario(u)));

                    contenido.OpenElement(37, "td");
                    contenido.OpenElement(38, "div");
                    contenido.AddAttribute(39, "class", "font-weight-bold");
                    // Users without a name show their email in bold here and again in the small
                    // line underneath.
                    contenido.AddContent(40, string.IsNullOrWhiteSpace(u.Nombre) ? u.Email : u.Nombre);
                    contenido.CloseElement();
                    contenido.OpenElement(41, "small");
                    contenido.AddAttribute(42, "class", "text-muted");
                    contenido.AddContent(43, u.Email);
                    contenido.CloseElement();
                    contenido.CloseElement();

                    PintarCelda(contenido, 44, u.Empresa);
                    PintarCelda(contenido, 45, u.Conexiones.ToString(), "text-center");
                    PintarCelda(contenido, 46, FechaLocal(u.ConectadoDesde));
                    PintarCelda(contenido, 47, FechaLocal(u.UltimaActividad));
                    // "—" marks a user who is connected but has no current activity.
                    PintarCelda(contenido, 48, u.ActividadActual?.Descripcion ?? "—");
                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the performance card: a header with the accumulation start and a refresh button, four
    /// summary figures, and a table of at most 20 routes in the order the server returns them.
    /// </summary>
    private void PintarTarjetaRendimiento(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header d-flex justify-content-between align-items-center");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(6, "div");
                PintarTitulo(cabecera, 7, "Rendimiento");
                if (rendimiento is not null)
                {
                    cabecera.OpenElement(8, "small");
                    cabecera.AddAttribute(9, "class", "text-muted");
                    cabecera.AddContent(10, "Acumulado desde ");
                    cabecera.AddContent(11, FechaLocal(rendimiento.DesdeUtc));
                    cabecera.CloseElement();
                }
                cabecera.CloseElement();

                cabecera.OpenElement(12, "button");
                cabecera.AddAttribute(13, "class", "btn btn-sm btn-outline-secondary");
                // Blazor renders a bool attribute only when it is true, so the button is disabled
                // just while a load runs.
                cabecera.AddAttribute(14, "disabled", cargandoRendimiento);
                // CargarRendimiento sets the flag before its first await. The re-render Blazor
                // performs when the handler first yields therefore already shows "Actualizando…",
                // and a second render follows when the task completes.
                cabecera.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarRendimiento));
                cabecera.AddContent(16, cargandoRendimiento ? "Actualizando…" : "Actualizar");
                cabecera.CloseElement();
            }));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(17);
            tarjeta.AddComponentParameter(18, "Class", "card-body p-0");
            tarjeta.AddAttribute(19, "ChildContent", (RenderFragment)(contenido =>
            {
                // If the first request failed, the card stays on this message because the field is
                // only ever set on success.
                if (rendimiento is null)
                {
                    PintarMensaje(contenido, 20, "Cargando métricas…");
                    return;
                }

                contenido.OpenElement(21, "div");
                contenido.AddAttribute(22, "class", "row no-gutters border-bottom");
                PintarMetrica(contenido, 23, "Solicitudes", rendimiento.Solicitudes.Cantidad.ToString(), true);
                PintarMetrica(contenido, 24, "Promedio servidor", FormatoMs(rendimiento.Solicitudes.PromedioMs), true);
                PintarMetrica(contenido, 25, "Comandos SQL", rendimiento.ComandosBaseDatos.Cantidad.ToString(), true);
                // The last figure gets no right border because it closes the row of four.
                PintarMetrica(contenido, 26, "Promedio SQL", FormatoMs(rendimiento.ComandosBaseDatos.PromedioMs), false);
                contenido.CloseElement();

                // A missing or empty route list still leaves the four totals visible above this
                // message.
                if (rendimiento.Rutas is null || rendimiento.Rutas.Count == 0)
                {
                    PintarMensaje(contenido, 27, "Aún no hay solicitudes HTTP medidas.");
                    return;
                }

                contenido.OpenElement(28, "div");
                contenido.AddAttribute(29, "class", "table-responsive");
                contenido.OpenElement(30, "table");
                contenido.AddAttribute(31, "class", "table table-sm table-hover mb-0");
                contenido.AddMarkupContent(32, Cabecera(
                    "Ruta",
                    "<th class=\"text-right\">Solicitudes</th>",
                    "<th class=\"text-right\">Promedio</th>",
                    "<th class=\"text-right\">Máximo</th>",
                    "<th class=\"text-right\">SQL/solicitud</th>",
                    "<th class=\"text-right\">Tiempo SQL</th>",
                    "<th class=\"text-right\">Lentas</th>",
                    "<th class=\"text-right\">Fallidas</th>"));
                contenido.OpenElement(33, "tbody");
                // Take(20) caps the table without sorting, so which routes appear depends entirely
                // on the order the server sends them.
                foreach (var ruta in rendimiento.Rutas.Take(20))
                {
                    contenido.OpenElement(34, "tr");
                    contenido.OpenElement(35, "td");
                    contenido.OpenElement(36, "code");
                    contenido.AddContent(37, ruta.Metodo);
                    contenido.AddContent(38, " ");
                    contenido.AddContent(39, ruta.Ruta);
                    contenido.CloseElement();
                    contenido.CloseElement();
                    PintarCelda(contenido, 40, ruta.Cantidad.ToString(), "text-right");
                    PintarCelda(contenido, 41, FormatoMs(ruta.PromedioMs), "text-right");
                    PintarCelda(contenido, 42, FormatoMs(ruta.MaximoMs), "text-right");
                    // The value is always shown with exactly two decimals, so 1.5 appears as 1.50,
                    // using the current culture's decimal separator.
                    PintarCelda(contenido, 43, ruta.PromedioComandosBaseDatos.ToString("0.00"), "text-right");
                    PintarCelda(contenido, 44, FormatoMs(ruta.PromedioBaseDatosMs), "text-right");
                    PintarCelda(contenido, 45, ruta.Lentas.ToString(), "text-right");
                    PintarCelda(contenido, 46, ruta.Fallidas.ToString(), "text-right");
                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the activity card with two tabs. The body shows either live edits from the pushed list
    /// or the loaded audit page, and the pager is added only on the history tab when there is more
    /// than one page.
    /// </summary>
    private void PintarTarjetaActividad(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(6, "ul");
                cabecera.AddAttribute(7, "class", "nav nav-tabs card-header-tabs");
                PintarPestana(cabecera, 8, "vivo", "Registros en vivo");
                PintarPestana(cabecera, 9, "historial", "Historial de cambios");
                cabecera.CloseElement();
            }));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(10);
            tarjeta.AddComponentParameter(11, "Class", "card-body p-0");
            tarjeta.AddAttribute(12, "ChildContent", (RenderFragment)(contenido =>
            {
                // Any tab value other than "vivo" falls through to the history table.
                if (tab == "vivo")
                {
                    PintarActividadEnVivo(contenido, 13);
                    return;
                }

                PintarHistorial(contenido, 14);
            }));
            tarjeta.CloseComponent();

            // The pager sits outside the card body, and requiring a loaded list keeps it hidden
            // while the first page is still pending.
            if (tab == "historial" && auditoria is not null && paginasAuditoria > 1)
            {
                PintarPaginacion(tarjeta, 15, paginaAuditoria, paginasAuditoria, PaginaAuditoriaSeleccionada);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists the users whose current activity is an edit. It reads the same hub-pushed list as the
    /// first card, so it refreshes on every push without a server request.
    /// </summary>
    private void PintarActividadEnVivo(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);

        // A null list counts as empty, and a selected user narrows the result to that user. For
        // example, five people editing with one of them selected gives at most one row.
        var editando = (conectados ?? new List<UsuarioConectadoDTO>())
            .Where(x => x.ActividadActual is not null
                && x.ActividadActual.EsEdicion
                && (userIdSeleccionado is null || x.UserId == userIdSeleccionado))
            .ToList();

        if (editando.Count == 0)
        {
            PintarMensaje(builder, 0, "Nadie está modificando registros ahora mismo.");
        }
        else
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "table-responsive");
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "table table-sm mb-0");
            builder.AddMarkupContent(5, Cabecera("Usuario", "Actividad", "Entidad", "Registro", "Desde"));
            builder.OpenElement(6, "tbody");
            foreach (var c in editando)
            {
                builder.OpenElement(7, "tr");
                PintarCelda(builder, 8, string.IsNullOrWhiteSpace(c.Nombre) ? c.Email : c.Nombre);
                // ActividadActual cannot be null here because the filter above dropped every entry
                // without it.
                PintarCelda(builder, 9, c.ActividadActual.Descripcion);
                // "—" is shown when the activity names no entity or, in the next cell, no record.
                PintarCelda(builder, 10, c.ActividadActual.Entidad ?? "—");
                PintarCelda(builder, 11, c.ActividadActual.RegistroId ?? "—");
                PintarCelda(builder, 12, FechaLocal(c.ActividadActual.Desde));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the loaded audit page. It shows a loading message while the list is null and an
    /// empty message for zero entries. Otherwise it draws one row per change, with an action badge,
    /// the originating request and a collapsible change payload.
    /// </summary>
    private void PintarHistorial(RenderTreeBuilder builder, int secuencia)
    {
        builder.OpenRegion(secuencia);

        if (auditoria is null)
        {
            PintarMensaje(builder, 0, "Cargando…");
        }
        else if (auditoria.Count == 0)
        {
            PintarMensaje(builder, 1, "Sin cambios registrados.");
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "table-responsive");
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "table table-sm table-hover mb-0");
            builder.AddMarkupContent(6, Cabecera("Fecha", "Usuario", "Entidad", "Acción", "Registro", "Solicitud", "Cambios"));
            builder.OpenElement(7, "tbody");
            foreach (var e in auditoria)
            {
                builder.OpenElement(8, "tr");
                PintarCelda(builder, 9, FechaLocal(e.FechaHora));
                PintarCelda(builder, 10, string.IsNullOrWhiteSpace(e.UsuarioNombre) ? e.UsuarioEmail : e.UsuarioNombre);
                PintarCelda(builder, 11, e.Entidad);

                builder.OpenElement(12, "td");
                builder.OpenElement(13, "span");
                // ClaseAccion maps the action text to a badge colour; for example, "Eliminar"
                // gives "badge badge-soft-danger badge-pill".
                builder.AddAttribute(14, "class", "badge " + ClaseAccion(e.Accion) + " badge-pill");
                builder.AddContent(15, e.Accion);
                builder.CloseElement();
                builder.CloseElement();

                PintarCelda(builder, 16, e.ClaveRegistro);

                builder.OpenElement(17, "td");
                builder.AddAttribute(18, "style", "max-width:280px");
                // An entry without a route is labelled as an internal process, and the trace line
                // is shown only under a route.
                if (!string.IsNullOrWhiteSpace(e.Ruta))
                {
                    builder.OpenElement(19, "code");
                    builder.AddContent(20, e.MetodoHttp);
                    builder.AddContent(21, " ");
                    builder.AddContent(22, e.Ruta);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(e.TraceId))
                    {
                        builder.OpenElement(23, "div");
                        builder.OpenElement(24, "small");
                        builder.AddAttribute(25, "class", "text-muted");
                        // The full trace id stays in the tooltip, while the visible text is cut by
                        // AbreviarTraceId to at most 18 characters plus an ellipsis.
                        builder.AddAttribute(26, "title", e.TraceId);
                        builder.AddContent(27, "Solicitud: ");
                        builder.AddContent(28, AbreviarTraceId(e.TraceId));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(29, "<span class=\"text-muted\">proceso interno</span>");
                }
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddAttribute(31, "style", "max-width:380px");
                // The payload is folded inside a details element so long changes stay collapsed
                // until "ver" is opened. AddContent writes it as encoded text, not markup.
                if (!string.IsNullOrEmpty(e.Cambios))
                {
                    builder.OpenElement(32, "details");
                    builder.AddMarkupContent(33, "<summary class=\"text-muted\">ver</summary>");
                    builder.OpenElement(34, "code");
                    // pre-wrap keeps the payload's line breaks, and break-all lets long unbroken
                    // strings wrap inside the 380px cell.
                    builder.AddAttribute(35, "style", "white-space:pre-wrap;word-break:break-all");
                    builder.AddContent(36, e.Cambios);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the error-log card: one row per entry with a level badge, the message, the user id and
    /// the local time, plus a pager whenever the server reports more than one page.
    /// </summary>
    private void PintarTarjetaExcepciones(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera => PintarTitulo(cabecera, 6, "Excepciones")));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(7);
            tarjeta.AddComponentParameter(8, "Class", "card-body p-0");
            tarjeta.AddAttribute(9, "ChildContent", (RenderFragment)(contenido =>
            {
                if (excepciones is null)
                {
                    PintarMensaje(contenido, 10, "Cargando…");
                    return;
                }

                if (excepciones.Count == 0)
                {
                    PintarMensaje(contenido, 11, "Sin excepciones registradas.");
                    return;
                }

                foreach (var item in excepciones)
                {
                    contenido.OpenElement(12, "div");
                    contenido.AddAttribute(13, "class", "row no-gutters align-items-center border-bottom py-2 px-3");

                    contenido.OpenElement(14, "div");
                    contenido.AddAttribute(15, "class", "col-md-auto pr-3");
                    contenido.OpenComponent<Texto>(16);
                    contenido.AddComponentParameter(17, "Typo", Typo.normal);
                    // Only a level exactly equal to "Error" gets the red badge. Every other level,
                    // including "error" in different casing, is shown in amber.
                    contenido.AddComponentParameter(18, "Class", "badge " + (item.Level == "Error" ? "badge-soft-danger" : "badge-soft-warning") + " badge-pill");
                    contenido.AddAttribute(19, "ChildContent", (RenderFragment)(nivel => nivel.AddContent(0, item.Level)));
                    contenido.CloseComponent();
                    contenido.CloseElement();

                    contenido.OpenElement(20, "div");
                    contenido.AddAttribute(21, "class", "col-md mt-1 mt-md-0");
                    contenido.OpenElement(22, "code");
                    contenido.AddContent(23, item.Message);
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.OpenElement(24, "div");
                    contenido.AddAttribute(25, "class", "col-md-auto pr-3");
                    contenido.OpenElement(26, "small");
                    contenido.AddAttribute(27, "class", "text-muted");
                    // Shows the raw user id stored with the log entry, not a name.
                    contenido.AddContent(28, item.UserId);
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.OpenElement(29, "div");
                    contenido.AddAttribute(30, "class", "col-md-auto");
                    contenido.OpenComponent<Texto>(31);
                    contenido.AddComponentParameter(32, "Typo", Typo.body2);
                    contenido.AddComponentParameter(33, "Class", "mb-0");
                    contenido.AddAttribute(34, "ChildContent", (RenderFragment)(fecha => fecha.AddContent(0, FechaLocal(item.TimeStamp))));
                    contenido.CloseComponent();
                    contenido.CloseElement();

                    contenido.CloseElement();
                }
            }));
            tarjeta.CloseComponent();

            // No loaded-list check is needed because the total stays 0 until a load succeeds,
            // which keeps the pager hidden.
            if (paginasExcepciones > 1)
            {
                PintarPaginacion(tarjeta, 35, paginaExcepciones, paginasExcepciones, PaginaExcepcionesSeleccionada);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws one tab link. Clicking it only assigns tab, and the callback's automatic re-render
    /// swaps the body. No request is made because both tabs read data that is already held.
    /// </summary>
    private void PintarPestana(RenderTreeBuilder builder, int secuencia, string nombre, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "a");
        // On the inactive tab, concatenating with null leaves "nav-link " with a trailing space
        // and no active class.
        builder.AddAttribute(3, "class", "nav-link " + (tab == nombre ? "active" : null));
        builder.AddAttribute(4, "style", "cursor:pointer");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { tab = nombre; }));
        builder.AddContent(6, texto);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the Paginacion component in a card footer and passes the chosen page number to
    /// seleccionar. Seleccionar loads that page.
    /// </summary>
    private void PintarPaginacion(RenderTreeBuilder builder, int secuencia, int actual, int totales, Func<int, Task> seleccionar)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<CardAcciones>(0);
        builder.AddComponentParameter(1, "Class", "card-footer bg-light p-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(pie =>
        {
            pie.OpenComponent<Paginacion>(0);
            pie.AddComponentParameter(1, "PaginaActual", actual);
            // Created against this component with a Task-returning delegate, so Blazor re-renders
            // once the load task completes and the new page appears.
            pie.AddComponentParameter(2, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, seleccionar));
            pie.AddComponentParameter(3, "PaginasTotales", totales);
            pie.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an h5-styled Texto title without bottom margin; when an icon class is given, an
    /// Icono and a space come before the text.
    /// </summary>
    private static void PintarTitulo(RenderTreeBuilder builder, int secuencia, string texto, string? icono = null)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Texto>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "Class", "mb-0");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido =>
        {
            if (icono is not null)
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddComponentParameter(1, "Icon", icono);
                contenido.CloseComponent();
                contenido.AddContent(2, " ");
            }
            contenido.AddContent(3, texto);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared placeholder for every loading and empty state: a padded block holding body2 text.
    /// </summary>
    private static void PintarMensaje(RenderTreeBuilder builder, int secuencia, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-3");
        builder.OpenComponent<Texto>(2);
        builder.AddComponentParameter(3, "Typo", Typo.body2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One quarter-width summary figure with a muted label above a large value; conBorde adds the
    /// right divider between figures.
    /// </summary>
    private static void PintarMetrica(RenderTreeBuilder builder, int secuencia, string etiqueta, string valor, bool conBorde)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", conBorde ? "col-md-3 p-3 border-right" : "col-md-3 p-3");
        builder.OpenElement(2, "small");
        builder.AddAttribute(3, "class", "text-muted d-block");
        builder.AddContent(4, etiqueta);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "h4 mb-0");
        builder.AddContent(7, valor);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds one td. The class attribute is left out when clase is null, and a null valor renders an
    /// empty cell.
    /// </summary>
    private static void PintarCelda(RenderTreeBuilder builder, int secuencia, string? valor, string? clase = null)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "td");
        if (clase is not null)
        {
            builder.AddAttribute(1, "class", clase);
        }
        builder.AddContent(2, valor);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Cabecera de tabla; las columnas que ya vienen como &lt;th&gt; se dejan tal cual.
    /// </summary>
    private static string Cabecera(params string[] columnas)
        => "<thead class=\"bg-light\"><tr>"
            + string.Concat(columnas.Select(c => c.StartsWith("<th") ? c : $"<th>{c}</th>"))
            + "</tr></thead>";

    /// <summary>
    /// Runs the loads strictly one after another, so a slow hub start delays the figures and lists.
    /// Blazor renders once when this method first yields and again when it finishes. Hub pushes
    /// arriving in between render on their own through InvokeAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ConectarHub();
        await CargarRendimiento();

        // La lista de eventos y la de errores arrancan junto a la pestaña
        await CargarAuditoria();
        await CargarExcepciones();
    }

    /// <summary>
    /// Connects to presenceHub with the stored JWT, registers the handler for pushed user lists,
    /// and subscribes as a monitor. If starting or subscribing throws, it fetches the list once
    /// over HTTP instead.
    /// </summary>
    private async Task ConectarHub()
    {
        string? token = await JS.GetFromLocalStorage(ProveedorAutenticacionJWT.TOKENKEY);
        // Without a token no connection is attempted, and conectados stays null.
        if (string.IsNullOrEmpty(token))
        {
            return;
        }

        hubConnection = new HubConnectionBuilder()
            .WithUrl(navigationManager.ToAbsoluteUri("/presenceHub"), options =>
            {
                // The token is read again on every connection attempt, including automatic
                // reconnects, rather than captured, so whatever token is in local storage at that
                // moment is the one sent.
                options.AccessTokenProvider = async () => await JS.GetFromLocalStorage(ProveedorAutenticacionJWT.TOKENKEY);
            })
            .WithAutomaticReconnect()
            .Build();

        // Registered before StartAsync so that a list pushed right after the subscription is not
        // missed.
        hubConnection.On<List<UsuarioConectadoDTO>>("ConectadosActualizados", lista =>
        {
            conectados = lista;
            // The handler runs outside Blazor's render context, so StateHasChanged is routed
            // through InvokeAsync; the returned task is not awaited.
            InvokeAsync(StateHasChanged);
        });

        // A reconnect opens a new connection on the server, so the monitor subscription is sent
        // again to keep receiving the list of connected users.
        hubConnection.Reconnected += _ => hubConnection!.SendAsync("SuscribirMonitor");

        try
        {
            await hubConnection.StartAsync();

            // Se suscribe como monitor para que el servidor le envíe la lista
            // de conectados y sus cambios.
            await hubConnection.SendAsync("SuscribirMonitor");
        }
        catch
        {
            // Si el Hub falla, se pide la lista una vez por HTTP antes que
            // dejar la tabla en blanco
            var resp = await repositorio.Get<List<UsuarioConectadoDTO>>("api/Monitor/conectados");
            // If the HTTP request also fails, the list stays null and the card keeps showing
            // "Conectando…".
            if (!resp.Error)
            {
                conectados = resp.Response;
            }
        }
    }

    /// <summary>
    /// Pinchar un usuario filtra sobre él la actividad en vivo, los eventos y
    /// los errores; "Quitar filtro" vuelve a mostrarlos todos.
    /// </summary>
    private void SeleccionarUsuario(UsuarioConectadoDTO u)
    {
        userIdSeleccionado = u.UserId;
        nombreSeleccionado = string.IsNullOrWhiteSpace(u.Nombre) ? u.Email : u.Nombre;
        // Both pages are reset before the reload because the loads read paginaAuditoria and
        // paginaExcepciones as the page to request.
        paginaAuditoria = 1;
        paginaExcepciones = 1;
        // Not awaited: control returns to the click handler at the first await inside, and the
        // lists update when their requests complete.
        RecargarFiltrados();
    }

    /// <summary>
    /// Mirror of SeleccionarUsuario. It drops the user filter so every user's changes and errors
    /// are shown again, starting from page one.
    /// </summary>
    private void LimpiarFiltro()
    {
        userIdSeleccionado = null;
        nombreSeleccionado = null;
        paginaAuditoria = 1;
        paginaExcepciones = 1;
        RecargarFiltrados();
    }

    /// <summary>
    /// La actividad en vivo se filtra en pantalla; eventos y errores se piden
    /// de nuevo al servidor.
    /// </summary>
    private async Task RecargarFiltrados()
    {
        // Audit first, then errors, one after the other. Each URL includes FiltroUsuario, which
        // reads the selection at the moment the request is built.
        await CargarAuditoria(paginaAuditoria);
        await CargarExcepciones(paginaExcepciones);
        // An explicit re-render is needed because the callers start this without awaiting it, so
        // the click's own render happened before the data arrived.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Appended after "pagina=…", hence the leading &amp;. The id is escaped, so an id "a b"
    /// becomes &amp;userId=a%20b; with no selection the text is empty.
    /// </summary>
    private string FiltroUsuario => userIdSeleccionado is not null
        ? $"&userId={Uri.EscapeDataString(userIdSeleccionado)}"
        : "";

    /// <summary>
    /// Stores the requested page before the request, even if the request then fails. On success it
    /// replaces the list and reads the page count; on failure the previous list and count remain.
    /// </summary>
    private async Task CargarAuditoria(int pagina = 1)
    {
        paginaAuditoria = pagina;
        var resp = await repositorio.Get<List<RegistroAuditoria>>($"api/Monitor/auditoria?pagina={pagina}{FiltroUsuario}");
        if (!resp.Error)
        {
            auditoria = resp.Response;
            paginasAuditoria = LeerTotalPaginas(resp);
        }
    }

    /// <summary>
    /// Same flow as CargarAuditoria, against the error-log endpoint and its own page fields.
    /// </summary>
    private async Task CargarExcepciones(int pagina = 1)
    {
        paginaExcepciones = pagina;
        var resp = await repositorio.Get<List<Logs>>($"api/Monitor/excepciones?pagina={pagina}{FiltroUsuario}");
        if (!resp.Error)
        {
            excepciones = resp.Response;
            paginasExcepciones = LeerTotalPaginas(resp);
        }
    }

    /// <summary>
    /// Vuelve a pedir las métricas acumuladas de rendimiento.
    /// </summary>
    private async Task CargarRendimiento()
    {
        // Set before the first await so the button disables immediately; the finally block clears
        // it even if the request throws.
        cargandoRendimiento = true;
        try
        {
            var resp = await repositorio.Get<RendimientoDTO>("api/Monitor/rendimiento");
            if (!resp.Error)
            {
                rendimiento = resp.Response;
            }
        }
        finally
        {
            cargandoRendimiento = false;
        }
    }

    /// <summary>
    /// Adapters that pass the pager's chosen page through. The filter is not reset here, so a
    /// selected user stays applied while paging.
    /// </summary>
    private async Task PaginaAuditoriaSeleccionada(int pagina) => await CargarAuditoria(pagina);
    private async Task PaginaExcepcionesSeleccionada(int pagina) => await CargarExcepciones(pagina);

    /// <summary>
    /// Reads the page count from the first value of the totalPaginas response header. A missing or
    /// non-numeric header gives 0, which hides the pagers because they need more than 1.
    /// </summary>
    private static int LeerTotalPaginas<T>(HttpResponseWrapper<T> resp)
        => resp.HttpResponseMessage.Headers.TryGetValues("totalPaginas", out var valores)
            && int.TryParse(valores.FirstOrDefault(), out var total)
            ? total
            : 0;

    /// <summary>
    /// "Crear" is green and "Eliminar" is red; every other action, including any unrecognised text,
    /// is amber.
    /// </summary>
    private static string ClaseAccion(string accion) => accion switch
    {
        "Crear" => "badge-soft-success",
        "Eliminar" => "badge-soft-danger",
        _ => "badge-soft-warning"
    };

    /// <summary>
    /// Ids longer than 18 characters are cut to their first 18 plus "…". A 32-character id
    /// therefore shows 18 characters and an ellipsis, while an id of 18 or fewer is returned
    /// unchanged.
    /// </summary>
    private static string AbreviarTraceId(string? traceId)
        => !string.IsNullOrEmpty(traceId) && traceId.Length > 18
            ? traceId[..18] + "…"
            : traceId!;

    /// <summary>
    /// Always two decimals followed by " ms", so 12.3 becomes "12.30 ms"; the decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatoMs(double milliseconds) => $"{milliseconds:0.00} ms";

    /// <summary>
    /// Las fechas viajan en UTC; se pintan en hora local del navegador.
    /// </summary>
    private static string FechaLocal(DateTime fecha)
    {
        // Unspecified values are declared UTC without shifting the clock value, so 10:00
        // Unspecified is treated as 10:00 UTC.
        var utc = fecha.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(fecha, DateTimeKind.Utc)
            : fecha;

        // Only UTC values are converted to local time, and Local values pass through unchanged.
        // The output always uses day/month/year with 24-hour time.
        return (utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc).ToString("dd/MM/yyyy HH:mm:ss");
    }

    /// <summary>
    /// Stops the connection before disposing it. A failure to stop is swallowed so the connection
    /// is still disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (hubConnection is not null)
        {
            try
            {
                await hubConnection.StopAsync();
            }
            catch
            {
                // Ya estaba cerrada
            }

            await hubConnection.DisposeAsync();
        }
    }
}
