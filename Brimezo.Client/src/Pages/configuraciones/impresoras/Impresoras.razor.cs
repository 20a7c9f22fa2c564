/*
 * Runs the branch print admin page: it loads the linked print agents and the 30 most recent jobs,
 * renders them, and sends link, rename, enable/disable, remove and test-page actions to the print
 * API. Every action goes through Enviar, which holds the `busy` flag so only one request runs at a
 * time and so the buttons are disabled. Every successful action then calls Cargar to reload both
 * lists. A background loop calls Cargar silently every 8 seconds unless an action is running or
 * the link form or a rename box is open. Disposing the component cancels the shared token, which
 * stops that loop and any pending loads.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impresion;

namespace Brimezo.Client.Pages.configuraciones.impresoras
{
    /// <summary>
    /// The class attribute requires a signed-in user. The admin-only buttons are further wrapped in
    /// AuthorizeView blocks with Roles "admin", so other signed-in users see the lists and the
    /// test-page button but not the management actions.
    /// </summary>
    [Authorize]
    [Route("/impresoras")]
    public class Impresoras : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime Js { get; set; } = null!;
        [Inject] private HttpClient Http { get; set; } = null!;

        /// <summary>
        /// Null means no load has succeeded yet. BuildRenderTree uses that to choose between the
        /// loading text, the retry button and the agent cards. Cargar always replaces it with a
        /// non-null list.
        /// </summary>
        private List<AgenteImpresionDTO>? agentes;
        /// <summary>
        /// Never null: Cargar replaces it with an empty list when the API returns no body.
        /// </summary>
        private List<TrabajoImpresionDTO> trabajos = new();
        /// <summary>
        /// A non-null value is the model of the open link form. Cargar's background refresh is
        /// skipped while it is set, so a timed re-render never interrupts the user while they type
        /// the code.
        /// </summary>
        private VincularAgenteInput? vinculo;
        /// <summary>
        /// The agent whose name is being edited. The card matches it by Id, not by reference, so
        /// the edit box still lines up after Cargar has replaced the agent objects.
        /// </summary>
        private AgenteImpresionDTO? editando;
        /// <summary>
        /// Holds the text in the rename box. The Renombrar button seeds it with the current name,
        /// and Guardar receives it as the new name.
        /// </summary>
        private string nombreEditado = "";
        /// <summary>
        /// Holds the test-page printer chosen for each agent, keyed by agent Id. An empty string
        /// means the agent's default printer. Cargar seeds each new Id with TryAdd, which never
        /// overwrites, so a choice survives the periodic reloads.
        /// </summary>
        private readonly Dictionary<Guid, string> impresoraPrueba = new();
        /// <summary>
        /// Shared by the refresh timer and the GET requests in Cargar. Dispose cancels it so that
        /// neither keeps running once the page is gone.
        /// </summary>
        private readonly CancellationTokenSource cts = new();

        private string? error;
        private string? success;
        /// <summary>
        /// True while Cargar runs. It disables the Actualizar button and, before the first
        /// successful load, shows the loading text.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set only inside Enviar. It disables every action button and pauses the background
        /// refresh while a request is in flight.
        /// </summary>
        private bool busy;

        /// <summary>
        /// The sequence numbers passed to the builder are fixed per source position. Inside the
        /// loops every card and row reuses the same numbers, and Blazor's diff relies on that. The
        /// early returns are only reached once all previously opened elements have been closed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-wrap justify-content-between align-items-center mb-3");
            builder.AddMarkupContent(2, "<div><h1 class=\"h3 mb-1\">Impresoras de sucursal</h1>\n        <p class=\"text-muted mb-0\">Equipos con el Agente de impresión Brimezo. Lo que se manda aquí sale directo en la impresora del equipo.</p></div>\n    ");
            builder.OpenComponent<AuthorizeView>(3);
            builder.AddAttribute(4, "Roles", "admin");
            // The child content takes the authentication state but ignores it; the button is
            // rendered only for users in the admin role.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<AuthenticationState>)(_ => admin =>
            {
                admin.OpenElement(6, "button");
                admin.AddAttribute(7, "class", "btn btn-primary mt-2");
                admin.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevoVinculo));
                admin.AddAttribute(9, "disabled", busy);
                admin.AddContent(10, "Vincular equipo");
                admin.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            if (error != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "alert alert-danger");
                builder.AddAttribute(13, "role", "alert");
                builder.AddContent(14, error);
                builder.CloseElement();
            }
            if (success != null)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "alert alert-success");
                builder.AddAttribute(17, "role", "status");
                builder.AddContent(18, success);
                builder.CloseElement();
            }

            if (vinculo != null)
            {
                builder.OpenElement(19, "section");
                builder.AddAttribute(20, "class", "card card-body mb-3");
                builder.AddAttribute(21, "aria-label", "Vincular equipo");
                builder.AddMarkupContent(22, "<h2 class=\"h5\">Vincular un equipo</h2>\n        ");
                // The rendered steps tell the user the code has 8 characters, which is why the
                // code input allows 9: eight characters plus the hyphen shown in the XXXX-XXXX
                // placeholder.
                builder.AddMarkupContent(23, "<ol class=\"small text-muted pl-3\"><li>En el equipo de la sucursal abre <strong>Agente de impresión Brimezo</strong> (ícono junto al reloj).</li>\n            <li>Elige <em>Vincular con Brimezo…</em>; aparece un código de 8 caracteres válido por 15 minutos.</li>\n            <li>Captúralo aquí. Quedará ligado a la empresa con la que tienes sesión.</li></ol>\n        ");
                builder.OpenComponent<EditForm>(24);
                builder.AddAttribute(25, "Model", vinculo);
                // OnValidSubmit runs Vincular only after the DataAnnotationsValidator rules on
                // VincularAgenteInput pass. Invalid input stays in the form and is listed in the
                // ValidationSummary.
                builder.AddAttribute(26, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Vincular));
                builder.AddAttribute(27, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
                {
                    form.OpenComponent<DataAnnotationsValidator>(28);
                    form.CloseComponent();
                    form.OpenComponent<ValidationSummary>(29);
                    form.CloseComponent();
                    form.AddMarkupContent(30, "\n            ");
                    form.OpenElement(31, "fieldset");
                    form.AddAttribute(32, "disabled", busy);
                    form.OpenElement(33, "div");
                    form.AddAttribute(34, "class", "form-row");

                    form.OpenElement(35, "div");
                    form.AddAttribute(36, "class", "form-group col-md-4");
                    form.AddMarkupContent(37, "<label for=\"vinc-codigo\">Código *</label>\n                        ");
                    form.OpenComponent<InputText>(38);
                    form.AddAttribute(39, "id", "vinc-codigo");
                    form.AddAttribute(40, "class", "form-control text-uppercase");
                    form.AddAttribute(41, "style", "letter-spacing:.15em");
                    form.AddAttribute(42, "maxlength", "9");
                    form.AddAttribute(43, "placeholder", "XXXX-XXXX");
                    form.AddAttribute(44, "autocomplete", "off");
                    form.AddAttribute(45, "Value", vinculo!.Codigo);
                    form.AddAttribute(46, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => vinculo!.Codigo = valor));
                    // InputText needs ValueExpression to find the field in the EditContext.
                    // Without it, validation messages could not be tied to Codigo.
                    form.AddAttribute(47, "ValueExpression", (Expression<Func<string>>)(() => vinculo!.Codigo));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(48, "\n                    ");

                    form.OpenElement(49, "div");
                    form.AddAttribute(50, "class", "form-group col-md-8");
                    form.AddMarkupContent(51, "<label for=\"vinc-nombre\">Nombre del equipo *</label>\n                        ");
                    form.OpenComponent<InputText>(52);
                    form.AddAttribute(53, "id", "vinc-nombre");
                    form.AddAttribute(54, "class", "form-control");
                    form.AddAttribute(55, "maxlength", "120");
                    form.AddAttribute(56, "placeholder", "Ej. Caja 1 · Sucursal Centro");
                    form.AddAttribute(57, "Value", vinculo!.Nombre);
                    form.AddAttribute(58, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => vinculo!.Nombre = valor));
                    form.AddAttribute(59, "ValueExpression", (Expression<Func<string>>)(() => vinculo!.Nombre));
                    form.CloseComponent();
                    form.CloseElement();

                    form.CloseElement();
                    form.AddMarkupContent(60, "\n                ");
                    form.AddMarkupContent(61, "<button class=\"btn btn-primary\" type=\"submit\">Vincular</button>\n                ");
                    // Both form buttons sit inside the fieldset, so they are disabled while `busy`
                    // is true. The user cannot cancel the form halfway through a link request.
                    form.OpenElement(62, "button");
                    form.AddAttribute(63, "class", "btn btn-link");
                    form.AddAttribute(64, "type", "button");
                    // Clearing `vinculo` hides the form and lets the background refresh resume.
                    form.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => vinculo = null));
                    form.AddContent(66, "Cancelar");
                    form.CloseElement();
                    form.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Only the first load shows the loading text. On later loads `agentes` is still set,
            // so the existing cards stay visible during a refresh.
            if (loading && agentes == null)
            {
                builder.AddMarkupContent(67, "<p role=\"status\">Cargando equipos…</p>");
                return;
            }
            // Reached when no load has succeeded and none is running, such as after a failed first
            // load. The error alert above explains why, and this button calls Cargar again.
            if (agentes == null)
            {
                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "btn btn-outline-primary");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Cargar)));
                builder.AddContent(71, "Reintentar");
                builder.CloseElement();
                return;
            }
            if (agentes.Count == 0)
            {
                builder.AddMarkupContent(72, "<div class=\"card card-body text-center text-muted mb-3\"><p class=\"mb-1\">Todavía no hay equipos vinculados.</p>\n        <p class=\"small mb-0\">Instala el Agente de impresión Brimezo en la computadora de la sucursal y vincúlalo con el botón de arriba.</p></div>");
                return;
            }

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "row");
            // Each event lambda below captures this iteration's `agente`, so every card's buttons
            // act on their own agent.
            foreach (var agente in agentes)
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "col-lg-6 mb-3");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "card h-100 " + (agente.Activo ? "" : "bg-light"));
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "card-body");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "d-flex justify-content-between align-items-start");
                builder.OpenElement(83, "div");
                // The edit box replaces the title only on the card whose Id matches the agent
                // being renamed.
                if (editando?.Id == agente.Id)
                {
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "input-group input-group-sm mb-1");
                    builder.OpenElement(86, "input");
                    builder.AddAttribute(87, "class", "form-control");
                    builder.AddAttribute(88, "maxlength", "120");
                    builder.AddAttribute(89, "aria-label", "Nuevo nombre");
                    builder.AddAttribute(90, "value", BindConverter.FormatValue(nombreEditado));
                    // This manual binding updates `nombreEditado` on the browser's change event,
                    // not on every keystroke. SetUpdatesAttributeName tells the renderer that this
                    // event writes the element's value attribute.
                    builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, valor => nombreEditado = valor, nombreEditado));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(92, "\n                                        ");
                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "class", "input-group-append");
                    builder.OpenElement(95, "button");
                    builder.AddAttribute(96, "class", "btn btn-primary");
                    // A rename passes the agent's current Activo value unchanged, so only the name
                    // is altered.
                    builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Guardar(agente, nombreEditado, agente.Activo)));
                    builder.AddAttribute(98, "disabled", busy);
                    builder.AddContent(99, "Guardar");
                    builder.CloseElement();
                    builder.AddMarkupContent(100, "\n                                            ");
                    builder.OpenElement(101, "button");
                    builder.AddAttribute(102, "class", "btn btn-outline-secondary");
                    builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editando = null));
                    builder.AddContent(104, "Cancelar");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(105, "h2");
                    builder.AddAttribute(106, "class", "h5 mb-0");
                    builder.AddContent(107, agente.Nombre);
                    builder.CloseElement();
                }
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "small text-muted");
                builder.AddContent(110, agente.Equipo ?? "Equipo sin nombre");
                builder.AddMarkupContent(111, " · v");
                builder.AddContent(112, agente.Version ?? "?");
                builder.CloseElement();
                builder.CloseElement();

                // Disabled takes priority over connection state. An inactive agent shows
                // Desactivado even if it is online.
                if (!agente.Activo)
                    builder.AddMarkupContent(113, "<span class=\"badge badge-secondary\">Desactivado</span>");
                else if (agente.EnLinea)
                    builder.AddMarkupContent(114, "<span class=\"badge badge-success\">En línea</span>");
                else
                    builder.AddMarkupContent(115, "<span class=\"badge badge-warning\" title=\"Los trabajos se guardan 24 h y salen cuando el equipo se conecte\">Desconectado</span>");
                builder.CloseElement();

                // The last-connection line appears only for an offline agent whose last connection
                // time is known. It is converted to local time and formatted with the es-MX short
                // date and time pattern.
                if (!agente.EnLinea && agente.UltimaConexionUtc.HasValue)
                {
                    builder.OpenElement(116, "p");
                    builder.AddAttribute(117, "class", "small text-muted mb-1");
                    builder.AddMarkupContent(118, "Última conexión: ");
                    builder.AddContent(119, agente.UltimaConexionUtc.Value.ToLocalTime().ToString("g", Mexico));
                    builder.CloseElement();
                }

                builder.AddMarkupContent(120, "<h3 class=\"h6 mt-3 mb-1\">Impresoras</h3>");
                if (agente.Impresoras.Count == 0)
                {
                    builder.AddMarkupContent(121, "<p class=\"small text-muted\">El equipo aún no reporta impresoras.</p>");
                }
                else
                {
                    builder.OpenElement(122, "ul");
                    builder.AddAttribute(123, "class", "list-unstyled small mb-2");
                    foreach (var impresora in agente.Impresoras)
                    {
                        builder.OpenElement(124, "li");
                        builder.AddContent(125, impresora.Nombre);
                        if (impresora.Predeterminada)
                            builder.AddMarkupContent(126, "<span class=\"badge badge-soft-primary ml-1\">Predeterminada</span>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Test-page controls are rendered only for active agents.
                if (agente.Activo)
                {
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "form-inline");
                    builder.OpenElement(129, "select");
                    builder.AddAttribute(130, "class", "form-control form-control-sm mr-2 mb-2");
                    builder.AddAttribute(131, "aria-label", "Impresora para la prueba");
                    // The indexer assumes Cargar has already added an entry for this agent Id.
                    // Every agent in `agentes` gets one in the same pass that assigns the list.
                    builder.AddAttribute(132, "value", BindConverter.FormatValue(impresoraPrueba[agente.Id]));
                    builder.AddAttribute(133, "onchange", EventCallback.Factory.CreateBinder(this, valor => impresoraPrueba[agente.Id] = valor, impresoraPrueba[agente.Id]));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(134, "option");
                    // The empty option stands for the agent's default printer. Prueba turns an
                    // empty selection into a null Impresora in the request.
                    builder.AddAttribute(135, "value", "");
                    builder.AddContent(136, "Predeterminada del equipo");
                    builder.CloseElement();
                    foreach (var impresora in agente.Impresoras)
                    {
                        builder.OpenElement(137, "option");
                        builder.AddAttribute(138, "value", impresora.Nombre);
                        builder.AddContent(139, impresora.Nombre);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(140, "\n                                ");
                    builder.OpenElement(141, "button");
                    builder.AddAttribute(142, "class", "btn btn-sm btn-outline-primary mb-2");
                    builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prueba(agente)));
                    builder.AddAttribute(144, "disabled", busy);
                    builder.AddContent(145, "Imprimir prueba");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(146, "\n                    ");
                builder.OpenComponent<AuthorizeView>(147);
                builder.AddAttribute(148, "Roles", "admin");
                builder.AddAttribute(149, "ChildContent", (RenderFragment<AuthenticationState>)(_ => admin =>
                {
                    admin.OpenElement(150, "div");
                    admin.AddAttribute(151, "class", "card-footer py-2 small");
                    admin.OpenElement(152, "button");
                    admin.AddAttribute(153, "class", "btn btn-link btn-sm p-0 mr-3");
                    admin.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // Setting `editando` switches this card to the edit box and pauses the
                        // background refresh until the edit is saved or cancelled.
                        editando = agente;
                        nombreEditado = agente.Nombre;
                    }));
                    admin.AddContent(155, "Renombrar");
                    admin.CloseElement();
                    admin.AddMarkupContent(156, "\n                            ");
                    admin.OpenElement(157, "button");
                    admin.AddAttribute(158, "class", "btn btn-link btn-sm p-0 mr-3");
                    // The toggle reuses Guardar with the current name and the opposite Activo
                    // value. For example, an active agent named Caja 1 sends Nombre "Caja 1" with
                    // Activo false after a confirm dialog.
                    admin.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Guardar(agente, agente.Nombre, !agente.Activo)));
                    admin.AddAttribute(160, "disabled", busy);
                    admin.AddContent(161, agente.Activo ? "Desactivar" : "Activar");
                    admin.CloseElement();
                    admin.AddMarkupContent(162, "\n                            ");
                    admin.OpenElement(163, "button");
                    admin.AddAttribute(164, "class", "btn btn-link btn-sm p-0 text-danger");
                    admin.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Revocar(agente)));
                    admin.AddAttribute(166, "disabled", busy);
                    admin.AddContent(167, "Quitar equipo");
                    admin.CloseElement();
                    admin.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "d-flex justify-content-between align-items-center mt-2 mb-2");
            builder.AddMarkupContent(170, "<h2 class=\"h5 mb-0\">Trabajos recientes</h2>\n        ");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Cargar)));
            // Disabled only while a load runs, not while an action is being sent.
            builder.AddAttribute(174, "disabled", loading);
            builder.AddContent(175, "Actualizar");
            builder.CloseElement();
            builder.CloseElement();

            // Nothing is rendered after the jobs table, so returning here just skips the table
            // when there are no jobs.
            if (trabajos.Count == 0)
            {
                builder.AddMarkupContent(176, "<p class=\"text-muted small\">Sin trabajos todavía.</p>");
                return;
            }

            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "table-responsive");
            builder.OpenElement(179, "table");
            builder.AddAttribute(180, "class", "table table-sm table-striped small");
            builder.AddMarkupContent(181, "<thead><tr><th>Fecha</th><th>Documento</th><th>Equipo</th><th>Impresora</th><th>Estado</th></tr></thead>\n                ");
            builder.OpenElement(182, "tbody");
            foreach (var trabajo in trabajos)
            {
                builder.OpenElement(183, "tr");
                builder.OpenElement(184, "td");
                builder.AddAttribute(185, "class", "text-nowrap");
                builder.AddContent(186, trabajo.CreadoUtc.ToLocalTime().ToString("g", Mexico));
                builder.CloseElement();
                builder.AddMarkupContent(187, "\n                            ");
                builder.OpenElement(188, "td");
                builder.AddContent(189, trabajo.Documento);
                // The copy count shows only above one. For example, a job with 3 copies shows the
                // document name followed by ×3.
                if (trabajo.Copias > 1)
                {
                    builder.OpenElement(190, "span");
                    builder.AddAttribute(191, "class", "text-muted");
                    builder.AddMarkupContent(192, "×");
                    builder.AddContent(193, trabajo.Copias);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(194, "\n                            ");
                builder.OpenElement(195, "td");
                builder.AddContent(196, trabajo.Agente);
                builder.CloseElement();
                builder.AddMarkupContent(197, "\n                            ");
                builder.OpenElement(198, "td");
                // A null printer means the job went to the agent's default printer.
                builder.AddContent(199, trabajo.Impresora ?? "Predeterminada");
                builder.CloseElement();
                builder.AddMarkupContent(200, "\n                            ");
                builder.OpenElement(201, "td");
                builder.OpenElement(202, "span");
                // The badge colour and text come from the two switch helpers below, so a new job
                // state needs both to be checked.
                builder.AddAttribute(203, "class", "badge " + ClaseEstado(trabajo.Estado));
                builder.AddContent(204, TextoEstado(trabajo.Estado));
                builder.CloseElement();
                if (!string.IsNullOrEmpty(trabajo.Error))
                {
                    builder.OpenElement(205, "div");
                    builder.AddAttribute(206, "class", "text-danger");
                    builder.AddContent(207, trabajo.Error);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The first load is awaited so the initial render after initialization has data. The
        /// refresh loop is then started without awaiting it, so initialization can finish while the
        /// loop keeps running.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
            _ = RefrescarPeriodicamente();
        }

        // Cada 8 s vuelve a pedir los equipos y 30 trabajos.
        // Mientras trabaja no se refresca: cada render nuevo descartaría
        // lo que estuviera capturando.
        private async Task RefrescarPeriodicamente()
        {
            // Disposed when the loop exits. If one load takes longer than 8 seconds, the missed
            // ticks are merged into a single tick rather than queued.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(8));
            try
            {
                // Cancelling `cts` in Dispose makes WaitForNextTickAsync throw
                // OperationCanceledException. The catch below absorbs that and ends the loop
                // quietly.
                while (await timer.WaitForNextTickAsync(cts.Token))
                {
                    if (busy || vinculo != null || editando != null)
                        continue;
                    await Cargar(silencioso: true);
                    // Needed because this loop is not a UI event handler, so Blazor would not
                    // re-render on its own after the data changes.
                    StateHasChanged();
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// The parameterless overload lets the Reintentar and Actualizar buttons bind a plain
        /// Func&lt;Task&gt;.
        /// </summary>
        private Task Cargar() => Cargar(false);

        /// <summary>
        /// With `silencioso` true, a failure leaves the current error text unchanged and sets no
        /// new message. This keeps background refreshes from flashing alerts.
        /// </summary>
        private async Task Cargar(bool silencioso)
        {
            loading = true;
            if (!silencioso) error = null;
            try
            {
                // The two lists are fetched one after the other. Both are assigned only after both
                // requests succeed, so a failure in either leaves the previously shown agents and
                // jobs intact.
                var lista = await Http.GetFromJsonAsync<List<AgenteImpresionDTO>>(
                    "api/impresion/agentes", cts.Token);
                var cola = await Http.GetFromJsonAsync<List<TrabajoImpresionDTO>>(
                    "api/impresion/trabajos?cantidad=30", cts.Token);
                trabajos = cola ?? new();
                // A null body becomes an empty list, which renders the "no agents linked" card
                // instead of the retry button.
                agentes = lista ?? new();
                foreach (var agente in agentes)
                    impresoraPrueba.TryAdd(agente.Id, "");
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException)
            {
                if (!silencioso)
                    error = "No se pudieron cargar los equipos. Intenta de nuevo.";
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Clears old messages before opening the link form, so the alerts above it refer only to
        /// the new attempt.
        /// </summary>
        private void NuevoVinculo()
        {
            error = null;
            success = null;
            vinculo = new VincularAgenteInput();
        }

        private async Task Vincular()
        {
            var ok = await Enviar(HttpMethod.Post, "api/impresion/agentes/vincular", vinculo);
            if (ok)
            {
                // The message is built before `vinculo` is cleared because it reads the trimmed
                // name from the form model.
                success = $"Equipo \"{vinculo!.Nombre.Trim()}\" vinculado. En unos segundos aparecerá en línea con sus impresoras.";
                vinculo = null;
                // The reload is not silent, so it clears any previous error. The success text set
                // above stays because Cargar never touches `success`.
                await Cargar();
            }
        }

        private async Task Guardar(AgenteImpresionDTO agente, string nombre, bool activo)
        {
            // Checked before any dialog or request. A blank or whitespace-only name only sets the
            // error and sends nothing.
            if (string.IsNullOrWhiteSpace(nombre))
            {
                error = "El nombre no puede quedar vacío.";
                return;
            }
            // The browser's confirm dialog appears only when the request would leave the agent
            // inactive. Activation goes straight to the PUT, and dismissing the dialog returns
            // without a request.
            if (!activo && !await Js.InvokeAsync<bool>(
                    "confirm",
                    $"¿Desactivar \"{agente.Nombre}\"? Dejará de recibir trabajos hasta que lo actives de nuevo."))
                return;

            var ok = await Enviar(HttpMethod.Put, $"api/impresion/agentes/{agente.Id}",
                new ActualizarAgenteInput { Nombre = nombre, Activo = activo });
            if (ok)
            {
                // On failure `editando` stays set, so the edit box stays open with the typed name
                // and Enviar's error above it.
                editando = null;
                await Cargar();
            }
        }

        private async Task Revocar(AgenteImpresionDTO agente)
        {
            if (!await Js.InvokeAsync<bool>(
                    "confirm",
                    $"¿Quitar \"{agente.Nombre}\"? El equipo queda desvinculado y se borra su historial; para volver a usarlo hay que vincularlo otra vez."))
                return;
            // The explicit object? type argument lets a null body be passed. Enviar then sends the
            // DELETE with no content.
            var ok = await Enviar<object?>(HttpMethod.Delete, $"api/impresion/agentes/{agente.Id}", null);
            if (ok)
            {
                // The success message is set before the reload, which does not clear it. The
                // agent's card disappears once Cargar returns the new list.
                success = $"\"{agente.Nombre}\" se quitó.";
                await Cargar();
            }
        }

        private async Task Prueba(AgenteImpresionDTO agente)
        {
            // GetValueOrDefault gives null for an Id with no entry. Both null and the empty
            // default-printer selection are sent as a null Impresora.
            var impresora = impresoraPrueba.GetValueOrDefault(agente.Id);
            var ok = await Enviar(HttpMethod.Post, "api/impresion/prueba", new PruebaImpresionInput
            {
                AgenteId = agente.Id,
                Impresora = string.IsNullOrEmpty(impresora) ? null : impresora
            });
            if (ok)
            {
                // The online check uses the EnLinea value from the last load. The message
                // therefore reflects the connection state shown on screen when the button was
                // clicked.
                success = agente.EnLinea
                    ? $"Página de prueba enviada a \"{agente.Nombre}\"."
                    : $"\"{agente.Nombre}\" está desconectado; la prueba saldrá cuando se conecte (hasta 24 h).";
                await Cargar();
            }
        }

        private static readonly System.Globalization.CultureInfo Mexico =
            System.Globalization.CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// The discard arm maps every value not listed, including Cancelado, to "Cancelado".
        /// </summary>
        private static string TextoEstado(EstadoTrabajoImpresion estado) => estado switch
        {
            EstadoTrabajoImpresion.Pendiente => "En espera",
            EstadoTrabajoImpresion.Enviado => "Imprimiendo",
            EstadoTrabajoImpresion.Impreso => "Impreso",
            EstadoTrabajoImpresion.Error => "Error",
            _ => "Cancelado"
        };

        /// <summary>
        /// Pendiente and Imprimiendo fall through to badge-info, so both queued and printing jobs
        /// share one colour.
        /// </summary>
        private static string ClaseEstado(EstadoTrabajoImpresion estado) => estado switch
        {
            EstadoTrabajoImpresion.Impreso => "badge-success",
            EstadoTrabajoImpresion.Error => "badge-danger",
            EstadoTrabajoImpresion.Cancelado => "badge-secondary",
            _ => "badge-info"
        };

        /// Manda la acción y deja el mensaje del API en `error`.
        /// El cuerpo llega en texto: el API no lo serializa siempre como JSON válido.
        private async Task<bool> Enviar<T>(HttpMethod metodo, string ruta, T? cuerpo)
        {
            // The re-entry guard returns false without changing any message. A second click during
            // a request is ignored, and the caller takes false as "do nothing".
            if (busy) return false;
            busy = true;
            // Both messages are cleared up front, so each action's outcome replaces whatever the
            // previous action displayed.
            error = null;
            success = null;
            try
            {
                using var request = new HttpRequestMessage(metodo, ruta)
                {
                    Content = cuerpo == null ? null : JsonContent.Create(cuerpo)
                };
                using var response = await Http.SendAsync(request);
                // On success it returns straight away; finally still resets `busy` before the
                // caller reloads.
                if (response.IsSuccessStatusCode) return true;

                var mensaje = await response.Content.ReadAsStringAsync();
                // A 403 always gets the permission message. A blank body or one starting with "{"
                // gets a generic message. Any other body is shown with surrounding quote
                // characters trimmed: a body of "El código expiró" in quotes is shown as El código
                // expiró.
                error = response.StatusCode == HttpStatusCode.Forbidden
                    ? "No tienes permiso para esta acción."
                    : string.IsNullOrWhiteSpace(mensaje) || mensaje.TrimStart().StartsWith("{")
                        ? "No se pudo completar la acción."
                        : mensaje.Trim('"');
                return false;
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException is turned into the no-connection message. Any other
                // exception propagates to the caller after finally clears `busy`.
                error = "No hay conexión. Intenta de nuevo.";
                return false;
            }
            finally
            {
                busy = false;
            }
        }

        public void Dispose()
        {
            // Cancelling before disposing ends the refresh loop and any GETs waiting on the token;
            // disposing first would leave nothing able to signal them.
            cts.Cancel();
            cts.Dispose();
        }
    }
}
