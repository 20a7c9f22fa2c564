/*
 * Shows an admin-only, paged table of work orders inside a card, building its render tree in code
 * rather than in markup. OnInitializedAsync loads page 1 through the injected repository. Cargar
 * then stores the rows and reads the page count from a response header, and BuildRenderTree draws
 * both. When the pager reports a page, the page number is stored and that page is reloaded, so the
 * rows and the pager refer to the same page. Each row's folio link and dropdown entries navigate
 * to detail or edit routes built from the order's OrdenTrabajoId. The shared state is Lista,
 * paginaActual and paginasTotales, and only Cargar and paginaSeleccionada change it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.ordentrabajo
{
    /// <summary>
    /// Makes the component a routable page at /indice-ordenes-trabajo and limits authorization to
    /// users in the admin role.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/indice-ordenes-trabajo")]
    public class Indice_OrdenTrabajo : ComponentBase
    {
        /// <summary>
        /// Stays 0 until the first successful load, and keeps its last value when a later load
        /// returns an error.
        /// </summary>
        private int paginasTotales;

        /// <summary>
        /// Null until a response without error arrives, and the table copes with null by rendering
        /// an empty tbody.
        /// </summary>
        private List<OrdenTrabajo>? Lista { get; set; }

        /// <summary>
        /// Sequence numbers form one ascending series across all the helper methods. The header
        /// uses 3–30, the list 32–34, the table 35–115 and the pager 116–123. A new frame needs an
        /// unused constant in the right gap, because the diff matches frames by these numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenido =>
            {
                RenderCabecera(contenido);
                contenido.AddMarkupContent(31, "\n    ");

                // ListadoGenerico receives the raw list, and the handling of its null or empty
                // state belongs to that component.
                contenido.OpenComponent<ListadoGenerico<OrdenTrabajo>>(32);
                contenido.AddComponentParameter(33, "Listado", Lista);
                // RenderTabla is passed as a method group, so it reads Lista whenever
                // ListadoGenerico renders this fragment, not when this line runs.
                contenido.AddComponentParameter(34, "HayRegistrosCompleto", (RenderFragment)RenderTabla);
                contenido.CloseComponent();

                contenido.AddMarkupContent(116, "\n    ");
                contenido.OpenComponent<CardAcciones>(117);
                contenido.AddComponentParameter(118, "Class", "card-footer border-top d-flex justify-content-center");
                contenido.AddAttribute(119, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(120);
                    acciones.AddComponentParameter(121, "PaginaActual", paginaActual);
                    // Creating the callback with this as receiver makes the page re-render after
                    // paginaSeleccionada finishes, so the new rows appear without an explicit
                    // StateHasChanged.
                    acciones.AddComponentParameter(122, "PaginaSeleccionada",
                        EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                    acciones.AddComponentParameter(123, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Writes the card header: the title on the left and a "Nueva" link to the blank form route
        /// on the right. The link's column is hidden on extra-small screens by d-none d-sm-block.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(3);
            builder.AddComponentParameter(4, "Class", "card-header");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(6, "div");
                cabecera.AddAttribute(7, "class", "row");

                cabecera.OpenElement(8, "div");
                cabecera.AddAttribute(9, "class", "col");
                cabecera.OpenComponent<Texto>(10);
                cabecera.AddComponentParameter(11, "Typo", Typo.h5);
                cabecera.AddComponentParameter(12, "Class", "mb-0");
                cabecera.AddAttribute(13, "ChildContent",
                    (RenderFragment)(titulo => titulo.AddMarkupContent(14, "Órdenes de Trabajo")));
                cabecera.CloseComponent();
                cabecera.CloseElement();

                cabecera.AddMarkupContent(15, "\n            ");
                cabecera.OpenElement(16, "div");
                cabecera.AddAttribute(17, "class", "col-auto d-none d-sm-block");
                // With no id, the form route is the one used for a new order, while Editar appends
                // an id to the same path.
                cabecera.OpenComponent<Enlace>(18);
                cabecera.AddComponentParameter(19, "Class", "btn btn-falcon-default btn-sm");
                cabecera.AddComponentParameter(20, "Href", "/formulario-orden-trabajo");
                cabecera.AddAttribute(21, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(22);
                    boton.AddComponentParameter(23, "Icon", "fas fa-plus");
                    boton.AddComponentParameter(24, "data-fa-transform", "shrink-3 down-2");
                    boton.CloseComponent();
                    boton.AddMarkupContent(25, "\n                    ");
                    boton.OpenComponent<Texto>(26);
                    boton.AddComponentParameter(27, "Typo", Typo.normal);
                    boton.AddComponentParameter(28, "Class", "d-none d-sm-inline-block ml-1");
                    boton.AddAttribute(29, "ChildContent", (RenderFragment)(texto => texto.AddContent(30, "Nueva")));
                    boton.CloseComponent();
                }));
                cabecera.CloseComponent();
                cabecera.CloseElement();

                cabecera.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The thead never changes, so it is emitted as a single markup frame (42) and Blazor can
        /// skip diffing its cells.
        /// </summary>
        private void RenderTabla(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(35);
            builder.AddComponentParameter(36, "Class", "card-body p-0");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(cuerpo =>
            {
                cuerpo.OpenElement(38, "div");
                cuerpo.AddAttribute(39, "class", "falcon-data-table table-responsive");
                cuerpo.OpenElement(40, "table");
                cuerpo.AddAttribute(41, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
                cuerpo.AddMarkupContent(42, "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\">Folio</th>\n                                <th class=\"align-middle sort\">Cliente</th>\n                                <th class=\"align-middle sort\">Técnico</th>\n                                <th class=\"align-middle sort\">Fecha Inicio</th>\n                                <th class=\"align-middle sort\">Fecha Fin Est.</th>\n                                <th class=\"align-middle sort text-center\">Estado</th>\n                                <th class=\"no-sort\"></th></tr></thead>\n                        ");
                cuerpo.OpenElement(43, "tbody");
                if (Lista != null)
                {
                    // Every row reuses the same sequence numbers 44–115 and no key is set. After a
                    // page change the rows are therefore matched by position and updated in place.
                    foreach (var item in Lista)
                    {
                        RenderFila(cuerpo, item);
                    }
                }
                cuerpo.CloseElement();
                cuerpo.CloseElement();
                cuerpo.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one row with seven cells: folio link, customer, technician, start date, estimated
        /// end date, status badge and an actions dropdown. The lambdas capture item, so each row's
        /// callbacks carry that row's own id.
        /// </summary>
        private void RenderFila(RenderTreeBuilder builder, OrdenTrabajo item)
        {
            const string separador = "\n                                    ";

            builder.OpenElement(44, "tr");
            builder.AddAttribute(45, "class", "btn-reveal-trigger");

            builder.OpenElement(46, "td");
            builder.AddAttribute(47, "class", "py-2 align-middle");
            builder.OpenComponent<Enlace>(48);
            builder.AddComponentParameter(49, "Class", "text-primary");
            builder.AddComponentParameter(50, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalles(item.OrdenTrabajoId)));
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Texto>(52);
                enlace.AddComponentParameter(53, "Typo", Typo.strong);
                enlace.AddAttribute(54, "ChildContent", (RenderFragment)(folio =>
                {
                    // The folio is shown prefixed with "#", so a folio of 1024 shows as "#1024".
                    folio.AddContent(55, "#");
                    folio.AddContent(56, item.Folio);
                }));
                enlace.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(57, separador);
            builder.OpenElement(58, "td");
            builder.AddAttribute(59, "class", "py-2 align-middle");
            // A missing customer yields null content, which renders an empty cell rather than
            // throwing.
            builder.AddContent(60, item.Cliente?.Nombre);
            builder.CloseElement();

            builder.AddMarkupContent(61, separador);
            builder.OpenElement(62, "td");
            builder.AddAttribute(63, "class", "py-2 align-middle");
            builder.AddContent(64, item.Tecnico);
            builder.CloseElement();

            builder.AddMarkupContent(65, separador);
            builder.OpenElement(66, "td");
            builder.AddAttribute(67, "class", "py-2 align-middle");
            // The format gives a two-digit day, the abbreviated month name of the current culture
            // and a four-digit year. A missing date shows "-".
            builder.AddContent(68, item.FechaInicio.HasValue ? item.FechaInicio.Value.ToString("dd-MMM-yyyy") : "-");
            builder.CloseElement();

            builder.AddMarkupContent(69, separador);
            builder.OpenElement(70, "td");
            builder.AddAttribute(71, "class", "py-2 align-middle");
            builder.AddContent(72, item.FechaFinEstimada.HasValue ? item.FechaFinEstimada.Value.ToString("dd-MMM-yyyy") : "-");
            builder.CloseElement();

            builder.AddMarkupContent(73, separador);
            builder.OpenElement(74, "td");
            builder.AddAttribute(75, "class", "py-2 align-middle text-center");
            // RenderEstado takes sequence numbers 76–95, which is why the next cell starts at 96.
            RenderEstado(builder, item.Estado);
            builder.CloseElement();

            builder.AddMarkupContent(96, separador);
            builder.OpenElement(97, "td");
            builder.AddAttribute(98, "class", "py-2 align-middle white-space-nowrap");
            // The dropdown's trigger is an ellipsis icon (InitialTip), and its menu holds the "Ver
            // Detalles" and "Editar" entries.
            builder.OpenComponent<Desplegable<string>>(99);
            builder.AddComponentParameter(100, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddComponentParameter(101, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(102, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddAttribute(103, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Icono>(104);
                tip.AddComponentParameter(105, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(107);
                menu.AddComponentParameter(108, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalles(item.OrdenTrabajoId)));
                menu.AddAttribute(109, "ChildContent", (RenderFragment)(texto => texto.AddContent(110, "Ver Detalles")));
                menu.CloseComponent();
                menu.AddMarkupContent(111, "\n                                                ");
                menu.OpenComponent<DesplegableLink>(112);
                menu.AddComponentParameter(113, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Editar(item.OrdenTrabajoId)));
                menu.AddAttribute(114, "ChildContent", (RenderFragment)(texto => texto.AddContent(115, "Editar")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Maps each state to a coloured soft badge. A state not covered by the switch writes
        /// nothing, leaving the cell empty.
        /// </summary>
        private static void RenderEstado(RenderTreeBuilder builder, EstadoOrdenTrabajo estado)
        {
            // Uses four consecutive sequence numbers from secuencia; for example, 80 covers 80–83.
            // The bases are spaced 4 apart (76, 80, 84, 88, 92), so no two branches share a
            // number.
            void Chip(int secuencia, string clase, string texto)
            {
                builder.OpenComponent<Chips>(secuencia);
                builder.AddComponentParameter(secuencia + 1, "Class", clase);
                builder.AddAttribute(secuencia + 2, "ChildContent",
                    (RenderFragment)(contenido => contenido.AddContent(secuencia + 3, texto)));
                builder.CloseComponent();
            }

            switch (estado)
            {
                case EstadoOrdenTrabajo.Pendiente:
                    Chip(76, "badge badge rounded-capsule d-block badge-soft-warning", "Pendiente");
                    break;
                case EstadoOrdenTrabajo.EnProceso:
                    Chip(80, "badge badge rounded-capsule d-block badge-soft-primary", "En Proceso");
                    break;
                case EstadoOrdenTrabajo.Terminada:
                    Chip(84, "badge badge rounded-capsule d-block badge-soft-success", "Terminada");
                    break;
                case EstadoOrdenTrabajo.Cerrada:
                    Chip(88, "badge badge rounded-capsule d-block badge-soft-secondary", "Cerrada");
                    break;
                case EstadoOrdenTrabajo.Cancelada:
                    Chip(92, "badge badge rounded-capsule d-block badge-soft-danger", "Cancelada");
                    break;
            }
        }

        /// <summary>
        /// Only page 1 is loaded at start, matching paginaActual's initial value of 1.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// On a response flagged as an error, nothing is assigned, so the previous rows and page
        /// count stay on screen. A successful response must carry a totalPaginas header holding an
        /// integer, because GetValues and int.Parse need it to produce the page count.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            // The page number goes to the API as the pagina query parameter, so the server does
            // the paging and returns only that page's rows.
            var result = await repositorio.Get<List<OrdenTrabajo>>($"api/OrdenTrabajo?pagina={pagina}");
            if (!result.Error)
            {
                Lista = result.Response;
                paginasTotales = int.Parse(
                    result.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault()!);
            }
        }

        /// <summary>
        /// paginaActual is stored before the reload, so the pager shows the chosen page even if
        /// that load returns an error and the old rows remain.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await Cargar(pagina);
        }

        /// <summary>
        /// Navigates to the details page for the given order id.
        /// </summary>
        private void VerDetalles(Guid id)
        {
            navigationManager.NavigateTo($"/detalles-orden-trabajo/{id}");
        }

        /// <summary>
        /// Reuses the form route with an id appended, which separates editing from the header's
        /// "Nueva" link.
        /// </summary>
        private void Editar(Guid id)
        {
            navigationManager.NavigateTo($"/formulario-orden-trabajo/{id}");
        }

        #region Variables/Propiedades

        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Used by VerDetalles and Editar, and filled by injection before OnInitializedAsync runs,
        /// which is why null! is enough here.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        /// <summary>
        /// The data source used by Cargar for every page request.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Starts at 1 to agree with the default page that Cargar loads at initialization.
        /// </summary>
        private int paginaActual = 1;

        #endregion
    }
}
