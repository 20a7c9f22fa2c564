/*
 * Shows admins a table of inventory movements fetched from the server, with a type filter, a
 * reload button and links to the transfer and adjustment forms. The page is drawn by hand in
 * BuildRenderTree: a card whose header holds the title and controls and whose body holds a
 * spinner, an empty message or the table, depending on the Cargando flag and the list. Cargar is
 * the only place that fetches data. It runs once when the page starts, again from the reload
 * button, and again each time the FiltroTipo setter receives a new value from the dropdown. Every
 * run rebuilds the query from _filtroTipo and then re-renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Client.Pages.inventario
{
    [Authorize(Roles = "admin")]
    [Route("/indice-movimientos")]
    public class IndiceMovimientos : ComponentBase
    {
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Replaced only by a successful response, so a failed reload leaves the previous rows on
        /// screen.
        /// </summary>
        private List<MovimientoResumenDTO> Movimientos { get; set; } = new();
        /// <summary>
        /// Starts true so that the first render, which comes before the fetch finishes, shows the
        /// spinner rather than the empty message.
        /// </summary>
        private bool Cargando = true;
        /// <summary>
        /// An empty string means no filter; any other value is the chosen option's value and is
        /// sent as the tipo query parameter.
        /// </summary>
        private string _filtroTipo = "";

        private string FiltroTipo
        {
            get => _filtroTipo;
            // The value is stored before Cargar runs because Cargar builds its URL from the
            // backing field. The returned task is not awaited, so the setter returns at once and
            // Cargar's own StateHasChanged shows the new rows.
            set { _filtroTipo = value; Cargar(); }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Dropdown labels in display order. Only these types can be chosen as a filter, but
            // rows of any other type still render, and BadgeClase gives them its fallback colour.
            var opcionesTipo = new (TipoDeOperacion Tipo, string Texto)[]
            {
                (TipoDeOperacion.Traspaso, "Traspaso"),
                (TipoDeOperacion.AjusteMerma, "Merma"),
                (TipoDeOperacion.AjusteFaltante, "Faltante"),
                (TipoDeOperacion.AjusteSobrante, "Sobrante"),
                (TipoDeOperacion.DevolucionCliente, "Devolución cliente"),
                (TipoDeOperacion.DevolucionProveedor, "Devolución proveedor"),
                (TipoDeOperacion.Venta, "Venta")
            };

            void AgregarIcono(RenderTreeBuilder b, string icono)
            {
                b.OpenComponent<Icono>(0);
                b.AddComponentParameter(1, "Icon", icono);
                b.CloseComponent();
            }

            void AgregarEnlace(RenderTreeBuilder b, string clase, string href, string icono, string texto)
            {
                b.OpenComponent<Enlace>(0);
                b.AddComponentParameter(1, "Class", clase);
                b.AddComponentParameter(2, "Href", href);
                // The link body is a fragment that draws the icon first and then the label text.
                b.AddAttribute(3, "ChildContent", (RenderFragment)(c =>
                {
                    AgregarIcono(c, icono);
                    c.AddContent(4, texto);
                }));
                b.CloseComponent();
            }

            // A null clase leaves out the class attribute entirely; contenido is added as text
            // content, not as markup.
            void AgregarCelda(RenderTreeBuilder b, string? clase, object? contenido)
            {
                b.OpenElement(0, "td");
                if (clase != null) b.AddAttribute(1, "class", clase);
                b.AddContent(2, contenido);
                b.CloseElement();
            }

            void Cabecera(RenderTreeBuilder b)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "row align-items-center");

                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "col");
                b.OpenComponent<Texto>(4);
                b.AddComponentParameter(5, "Typo", Typo.h5);
                b.AddComponentParameter(6, "Class", "mb-0");
                b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Movimientos de inventario")));
                b.CloseComponent();
                b.AddMarkupContent(8, "\n<small class=\"text-500 fs--2\">Traspasos, ajustes, devoluciones y ventas (las recepciones tienen su propia vista).</small>");
                b.CloseElement();

                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "col-auto");

                b.OpenElement(11, "select");
                b.AddAttribute(12, "class", "form-control form-control-sm d-inline-block mr-2");
                b.AddAttribute(13, "style", "width:auto");
                // Two-way binding written out by hand: the current filter goes into the select's
                // value, and the change binder writes the chosen string back through the
                // FiltroTipo setter, which starts a reload.
                b.AddAttribute(14, "value", BindConverter.FormatValue(FiltroTipo));
                b.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(valor => FiltroTipo = valor), FiltroTipo));
                // Tells the renderer that the onchange handler keeps value up to date, so the diff
                // does not overwrite what the user just picked.
                b.SetUpdatesAttributeName("value");
                b.OpenElement(16, "option");
                b.AddAttribute(17, "value", "");
                b.AddContent(18, "Todos los tipos");
                b.CloseElement();
                foreach (var (tipo, texto) in opcionesTipo)
                {
                    b.OpenElement(19, "option");
                    // The enum member is passed as an object, and the string the browser returns
                    // for the chosen option becomes FiltroTipo and the tipo query value.
                    b.AddAttribute(20, "value", (object)tipo);
                    b.AddContent(21, texto);
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddMarkupContent(22, "\n");

                b.OpenComponent<Boton>(23);
                b.AddComponentParameter(24, "Class", "btn btn-falcon-default btn-sm mr-1");
                b.AddComponentParameter(25, "ButtonType", ButtonType.Button);
                // Reload keeps the current filter because Cargar reads _filtroTipo again.
                b.AddComponentParameter(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
                b.AddAttribute(27, "ChildContent", (RenderFragment)(c => AgregarIcono(c, "fas fa-sync")));
                b.CloseComponent();
                b.AddMarkupContent(28, "\n");

                // Relative hrefs, resolved against the app's base address.
                AgregarEnlace(b, "btn btn-primary btn-sm mr-1", "formulario-traspaso", "fa fa-exchange-alt mr-1", "Traspaso");
                b.AddMarkupContent(29, "\n");
                AgregarEnlace(b, "btn btn-primary btn-sm", "formulario-ajuste", "fa fa-sliders-h mr-1", "Ajuste");

                b.CloseElement();
                b.CloseElement();
            }

            void Contenido(RenderTreeBuilder b)
            {
                // The body has three exclusive states: loading shows only the spinner, an empty
                // list shows only the message, and otherwise the table is shown.
                if (Cargando)
                {
                    b.OpenElement(0, "div");
                    b.AddAttribute(1, "class", "p-3");
                    b.OpenComponent<BarraProgresivaCircular>(2);
                    b.AddComponentParameter(3, "IsLoading", true);
                    b.CloseComponent();
                    b.CloseElement();
                    return;
                }

                // Also reached when the first load fails, since Movimientos then stays as the
                // empty initial list.
                if (Movimientos.Count == 0)
                {
                    b.AddMarkupContent(4, "<div class=\"p-3 text-500 fs--1\">No hay movimientos registrados con el filtro actual.</div>");
                    return;
                }

                b.OpenElement(5, "div");
                b.AddAttribute(6, "class", "table-responsive");
                b.OpenElement(7, "table");
                b.AddAttribute(8, "class", "table table-sm table-striped table-hover mb-0");
                b.AddMarkupContent(9, "<thead class=\"thead-dark\"><tr><th>Folio</th><th>Fecha</th><th>Tipo</th><th>Origen</th><th>Destino</th><th class=\"text-right\">Líneas</th><th class=\"text-right\">Cantidad</th><th>Comentarios</th><th></th></tr></thead>");
                b.OpenElement(10, "tbody");
                foreach (var movimiento in Movimientos)
                {
                    b.OpenElement(11, "tr");
                    AgregarCelda(b, null, movimiento.Folio);
                    // A fixed day/month/year, 24-hour pattern, so the layout does not depend on
                    // the browser culture.
                    AgregarCelda(b, "fs--2", movimiento.Fecha.ToString("dd/MM/yyyy HH:mm"));

                    b.OpenElement(12, "td");
                    b.OpenElement(13, "span");
                    b.AddAttribute(14, "class", "badge " + BadgeClase(movimiento.TipoDeOperacion));
                    // The badge shows the enum name as text and takes its colour class from
                    // BadgeClase.
                    b.AddContent(15, movimiento.TipoDeOperacion);
                    b.CloseElement();
                    b.CloseElement();

                    // Movements without an origin or destination container show a dash instead of
                    // a blank cell.
                    AgregarCelda(b, null, movimiento.ContenedorOrigenNombre ?? "—");
                    AgregarCelda(b, null, movimiento.ContenedorDestinoNombre ?? "—");
                    AgregarCelda(b, "text-right", movimiento.CantidadLineas);
                    // Two decimals with group separators in the current culture, so 1234.5 renders
                    // as 1,234.50 under en-US.
                    AgregarCelda(b, "text-right", movimiento.CantidadTotal.ToString("N2"));

                    b.OpenElement(16, "td");
                    b.AddAttribute(17, "class", "text-truncate");
                    b.AddAttribute(18, "style", "max-width: 240px");
                    b.AddContent(19, movimiento.Comentarios);
                    b.CloseElement();

                    b.OpenElement(20, "td");
                    // Cancelled movements remain in the list; only the last cell marks them.
                    if (movimiento.Cancelada)
                    {
                        b.AddMarkupContent(21, "<span class=\"badge badge-soft-secondary\">Cancelada</span>");
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            // The card header receives Cabecera and the body receives Contenido. Both are local
            // functions, so they read the current Cargando and Movimientos on each render.
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)Cabecera);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(6, "\n");
                tarjeta.OpenComponent<CardContenido>(7);
                tarjeta.AddComponentParameter(8, "Class", "card-body p-0");
                tarjeta.AddAttribute(9, "ChildContent", (RenderFragment)Contenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Awaited here, so the framework's automatic render after initialization comes after
            // the list is loaded.
            await Cargar();
        }

        private async Task Cargar()
        {
            // Setting Cargando to true before the request brings back the spinner during reloads.
            // That happens on the next render, which in most cases is when the calling event
            // finishes.
            Cargando = true;
            var url = "api/Inventario/movimientos";
            // Example: choosing the Merma option produces api/Inventario/movimientos?tipo=Merma;
            // the empty option produces the plain URL, which returns all types.
            if (!string.IsNullOrEmpty(_filtroTipo)) url += $"?tipo={_filtroTipo}";
            var response = await repositorio.Get<List<MovimientoResumenDTO>>(url);
            if (!response.Error && response.Response != null) Movimientos = response.Response;
            Cargando = false;
            // An explicit re-render is needed because Cargar can run from the setter's unawaited
            // call, which has no event handler to trigger a render when it finishes.
            StateHasChanged();
        }

        /// <summary>
        /// Losses and shortages are red, surpluses and customer returns green, supplier returns
        /// amber, transfers blue and retail sales primary; any value not listed gets the neutral
        /// badge.
        /// </summary>
        private static string BadgeClase(TipoDeOperacion t) => t switch
        {
            TipoDeOperacion.Traspaso => "badge-soft-info",
            TipoDeOperacion.AjusteMerma => "badge-soft-danger",
            TipoDeOperacion.AjusteFaltante => "badge-soft-danger",
            TipoDeOperacion.AjusteSobrante => "badge-soft-success",
            TipoDeOperacion.DevolucionCliente => "badge-soft-success",
            TipoDeOperacion.DevolucionProveedor => "badge-soft-warning",
            TipoDeOperacion.Venta => "badge-soft-primary",
            _ => "badge-soft-secondary"
        };
    }
}
