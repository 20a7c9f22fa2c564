/*
 * Shows accounting concepts in a paged table on the left and filter controls on the right, with
 * all markup built by hand in BuildRenderTree. Three loaders read the api/Concepto endpoint and
 * each replaces ListadeConceptos: Cargar for plain paging, OnSelected for a type filter, and
 * CheckChanged for the active-only switch. Cargar and OnSelected update the page counters that the
 * paginator reads, while CheckChanged leaves those counters as they were. Deleting a row asks for
 * confirmation through JS interop, calls the delete endpoint and then reloads page one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using static Brimezo.Client.BrimezoBlazor.Componentes.Card.CardCabeceraAcciones;

namespace Brimezo.Client.Pages.concepto
{
    /// <summary>
    /// Only users in the admin role can open this page. The second route lets a link open the list
    /// already filtered by a concept type name.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/indice-concepto")]
    [Route("/indice-concepto/{TipoInicial}")]
    public class Indice_Conceptos : ComponentBase
    {
        /// <summary>
        /// Filled from the second route. When it is not blank, initialization filters by this value
        /// instead of loading page one.
        /// </summary>
        [Parameter] public string TipoInicial { get; set; }

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Every loader replaces this list as a whole, and it goes straight to the table as Items.
        /// It stays null until the first request completes, so the table gets null on the first
        /// render.
        /// </summary>
        public List<Concepto> ListadeConceptos { get; set; }
        /// <summary>
        /// The page number shown by the paginator. Cargar sets it from the server's answer, so it
        /// always matches the page that was actually returned.
        /// </summary>
        private int paginaActual;
        private int paginasTotales;
        /// <summary>
        /// The last state of the "active only" switch. It starts false and is interpolated into the
        /// filtro query argument as True or False.
        /// </summary>
        private bool Activos;
        private string tipoSeleccionado;

        /// <summary>
        /// Each sequence number marks one call site for Blazor's render diff and must not change
        /// between renders. Numbers only have to increase within one fragment; here they simply run
        /// on across the nested fragments.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardDoble>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(2);
                doble.AddAttribute(3, "ChildContent", (RenderFragment)PanelListado);
                doble.CloseComponent();
                doble.OpenComponent<CardDobleDerecha>(77);
                doble.AddAttribute(78, "ChildContent", (RenderFragment)PanelFiltros);
                doble.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The left panel is a card with a header action that points at crear-concepto, a table
        /// over ListadeConceptos, and a paginator in the footer.
        /// </summary>
        private void PanelListado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(4);
            builder.AddComponentParameter(5, "Style", "background-color:#fff;");
            builder.AddComponentParameter(6, "Class", "card mb-3");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabeceraAcciones>(8);
                card.AddComponentParameter(9, "Class", "card-header");
                card.AddComponentParameter(10, "Titulo", "Ajustes");
                card.AddComponentParameter(11, "AccionesTablaBtn", AccionesTabla.Nuevo);
                card.AddComponentParameter(12, "Url", "crear-concepto");
                card.CloseComponent();

                card.OpenComponent<CardContenido>(14);
                card.AddComponentParameter(15, "Class", "card-body p-0");
                card.AddAttribute(16, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<Tabla<Concepto>>(17);
                    contenido.AddComponentParameter(18, "Items", ListadeConceptos);
                    contenido.AddComponentParameter(19, "Cabecera", (RenderFragment)(cabecera =>
                    {
                        cabecera.AddMarkupContent(20, "<th class=\"align-middle sort\">Tipo</th>");
                        cabecera.AddMarkupContent(21, "<th class=\"align-middle sort\">Valor</th>");
                        cabecera.AddMarkupContent(22, "<th class=\"align-middle sort\">Descripción</th>");
                        cabecera.AddMarkupContent(23, "<th class=\"align-middle sort text-center\">Estado</th>");
                    }));
                    // The generic fragment hands each row's Concepto to FilaConcepto, which writes
                    // that row's cells into the row builder.
                    contenido.AddComponentParameter(24, "Filas", (RenderFragment<Concepto>)(concepto => fila => FilaConcepto(fila, concepto)));
                    contenido.AddComponentParameter(67, "Pie", (RenderFragment)(pie => { }));
                    contenido.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<CardAcciones>(69);
                card.AddComponentParameter(70, "Class", "card-footer border-top d-flex justify-content-center");
                card.AddAttribute(71, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(72);
                    // PaginaActual and PaginasTotales come from fields that Cargar and OnSelected
                    // update. A page click goes to paginaSeleccionada.
                    acciones.AddComponentParameter(73, "PaginaActual", paginaActual);
                    acciones.AddComponentParameter(74, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                    acciones.AddComponentParameter(75, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void FilaConcepto(RenderTreeBuilder fila, Concepto concepto)
        {
            fila.OpenElement(25, "td");
            fila.AddAttribute(26, "class", "py-2 align-middle");
            // Tipo is boxed to object so that the AddContent overload taking object is chosen,
            // which renders the enum member's name through ToString.
            fila.AddContent(27, (object)concepto.Tipo);
            fila.CloseElement();

            fila.OpenElement(29, "td");
            fila.AddAttribute(30, "class", "py-2 align-middle");
            fila.AddContent(31, concepto.Valor);
            fila.CloseElement();

            fila.OpenElement(33, "td");
            fila.AddAttribute(34, "class", "py-2 align-middle");
            fila.AddContent(35, concepto.Descripcion);
            fila.CloseElement();

            // The two branches use different sequence numbers (36–41 and 42–47). When Activo
            // flips, the diff therefore replaces the state cell instead of patching its
            // attributes.
            if (concepto.Activo)
            {
                fila.OpenElement(36, "td");
                fila.AddAttribute(37, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                fila.OpenComponent<Chips>(38);
                fila.AddComponentParameter(39, "Class", "badge badge rounded-capsule d-block badge-soft-success");
                fila.AddComponentParameter(40, "Icon", "ml-1 fas fa-check");
                fila.AddComponentParameter(41, "Text", "Activo");
                fila.CloseComponent();
                fila.CloseElement();
            }
            else
            {
                fila.OpenElement(42, "td");
                fila.AddAttribute(43, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                fila.OpenComponent<Chips>(44);
                fila.AddComponentParameter(45, "Class", "badge badge rounded-capsule d-block badge-soft-secondary");
                fila.AddComponentParameter(46, "Icon", "ml-1 fas fa-times");
                fila.AddComponentParameter(47, "Text", "No Activo");
                fila.CloseComponent();
                fila.CloseElement();
            }

            fila.OpenElement(48, "td");
            fila.AddAttribute(49, "class", "py-2 align-middle white-space-nowrap");
            fila.OpenComponent<Desplegable<string>>(50);
            fila.AddComponentParameter(51, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            fila.AddComponentParameter(52, "ClassDropdown", "dropdown text-sans-serif");
            fila.AddComponentParameter(53, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            fila.AddAttribute(54, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Icono>(55);
                tip.AddComponentParameter(56, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            fila.AddAttribute(57, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(58);
                // The edit link is a plain route built from the id; an id of 42 gives
                // editar-concepto/42.
                menu.AddComponentParameter(59, "Href", "editar-concepto/" + concepto.ConceptoId.ToString());
                menu.AddAttribute(60, "ChildContent", (RenderFragment)(texto => texto.AddContent(61, "Editar")));
                menu.CloseComponent();

                menu.OpenComponent<DesplegableLink>(63);
                // The lambda captures this row's concept, so each row's Borrar deletes its own
                // record. Because the callback is bound to this component, the page re-renders
                // once the delete finishes.
                menu.AddComponentParameter(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarConceptos(concepto)));
                menu.AddAttribute(65, "ChildContent", (RenderFragment)(texto => texto.AddContent(66, "Borrar")));
                menu.CloseComponent();
            }));
            fila.CloseComponent();
            fila.CloseElement();
        }

        /// <summary>
        /// The right panel holds a dropdown with every TipoDeConcepto member and a switch that
        /// turns active-only filtering on or off.
        /// </summary>
        private void PanelFiltros(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(79);
            builder.AddComponentParameter(80, "Style", "background-color:#fff;");
            builder.AddComponentParameter(81, "Class", "card h-100");
            builder.AddAttribute(82, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(83);
                card.AddComponentParameter(84, "Class", "card-header");
                card.AddAttribute(85, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(86);
                    cabecera.AddComponentParameter(87, "Typo", Brimezo.Client.BrimezoBlazor.Enum.Typo.h5);
                    cabecera.AddComponentParameter(88, "Class", "mb-0");
                    cabecera.AddAttribute(89, "ChildContent", (RenderFragment)(texto => texto.AddContent(90, "Opciones de Filtro")));
                    cabecera.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(92);
                card.AddComponentParameter(93, "Class", "bg-light card-body");
                card.AddAttribute(94, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<Desplegable<string>>(95);
                    contenido.AddComponentParameter(96, "OnSelected", EventCallback.Factory.Create<string>(this, OnSelected));
                    contenido.AddComponentParameter(97, "Class", "btn btn-sm btn-falcon-default");
                    contenido.AddAttribute(98, "InitialTip", (RenderFragment)(tip => tip.AddContent(99, "Seleccionar Conceptos")));
                    contenido.AddAttribute(100, "ChildContent", (RenderFragment)(opciones =>
                    {
                        // The options are generated from the enum itself, so a new TipoDeConcepto
                        // member shows up here with no other change. Each option's Value is the
                        // member's name as a string.
                        foreach (var item in System.Enum.GetValues(typeof(TipoDeConcepto)))
                        {
                            opciones.OpenComponent<DesplegableItem<string>>(101);
                            opciones.AddComponentParameter(102, "Item", item.ToString());
                            opciones.AddComponentParameter(103, "ChildContent", (RenderFragment<string>)(context => texto => texto.AddContent(104, item)));
                            opciones.CloseComponent();
                        }
                    }));
                    contenido.CloseComponent();

                    contenido.OpenComponent<Divisor>(106);
                    contenido.CloseComponent();

                    contenido.OpenElement(108, "div");
                    contenido.AddAttribute(109, "class", "custom-control custom-switch");
                    contenido.OpenElement(110, "input");
                    contenido.AddAttribute(111, "class", "custom-control-input");
                    // This fixed id links the label below to this input. A second element on the
                    // page with the same id would break that link.
                    contenido.AddAttribute(112, "id", "customSwitch1");
                    contenido.AddAttribute(113, "type", "checkbox");
                    // For a checkbox, Blazor puts the checked state into ChangeEventArgs.Value as
                    // a bool, which CheckChanged casts directly.
                    contenido.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CheckChanged));
                    contenido.CloseElement();
                    contenido.AddMarkupContent(116, "<label class=\"custom-control-label\" for=\"customSwitch1\">Ver solo Activos</label>");
                    contenido.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// paginaActual is set first, and the loader then overwrites it with the page number the
        /// server reports. A type chosen earlier is kept while paging.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            if (string.IsNullOrEmpty(tipoSeleccionado))
                await Cargar(pagina);
            else
                await CargarPorTipo(pagina);
        }

        private async Task CargarPorTipo(int pagina)
        {
            var respuestaHTTP = await repositorio.Get<PaginadorGenerico<Concepto>>($"api/Concepto?buscar={tipoSeleccionado}&filtro={Activos}&pagina={pagina}");
            paginaActual = respuestaHTTP.Response.PaginaActual;
            paginasTotales = respuestaHTTP.Response.TotalPaginas;
            ListadeConceptos = (List<Concepto>)respuestaHTTP.Response.Resultado;
        }

        /// <summary>
        /// A route such as /indice-concepto/X starts the list filtered by X, with Activos still
        /// false. Without that segment, page one is loaded.
        /// </summary>
        protected async override Task OnInitializedAsync()
        {
            if (!string.IsNullOrWhiteSpace(TipoInicial))
                await OnSelected(TipoInicial);
            else
                await Cargar();
        }

        /// <summary>
        /// Loads one unfiltered page; pagina 3 requests api/Concepto?pagina=3. The returned
        /// PaginadorGenerico supplies the rows and both page counters. Resultado is cast rather
        /// than converted, so its runtime type must be List&lt;Concepto&gt;.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            tipoSeleccionado = null;
            var respuestaHTTP = await repositorio.Get<PaginadorGenerico<Concepto>>($"api/Concepto?pagina={pagina}");
            var lista = respuestaHTTP.Response.Resultado;
            paginaActual = respuestaHTTP.Response.PaginaActual;
            paginasTotales = respuestaHTTP.Response.TotalPaginas;
            ListadeConceptos = (List<Concepto>)lista;
        }

        private async Task OnSelected(string selection)
        {
            // Sends the type name together with the current switch state; if the switch is on, the
            // request carries filtro=True. Page 1 is requested, and the page counters are taken
            // from the answer.
            tipoSeleccionado = selection;
            var respuestaHTTP = await repositorio.Get<PaginadorGenerico<Concepto>>($"api/Concepto?buscar={selection}&filtro={Activos}&pagina=1");
            var lista = respuestaHTTP.Response.Resultado;
            paginaActual = respuestaHTTP.Response.PaginaActual;
            paginasTotales = respuestaHTTP.Response.TotalPaginas;
            ListadeConceptos = (List<Concepto>)lista;
        }

        private async Task CheckChanged(ChangeEventArgs ev)
        {
            // The switch state is stored first so that later type selections include it. This
            // request sends only filtro, so any type chosen earlier is not applied to the result.
            Activos = (bool)ev.Value;
            tipoSeleccionado = null;
            var respuestaHTTP = await repositorio.Get<PaginadorGenerico<Concepto>>($"api/Concepto?filtro={Activos}");
            var lista = respuestaHTTP.Response.Resultado;
            ListadeConceptos = (List<Concepto>)lista;
        }

        private async Task BorrarConceptos(Concepto concepto)
        {
            // Nothing is deleted unless this confirmation returns true.
            var confirmar = await JS.Confirm("Confirmar", $"¿Desea borrar esta concepto: {concepto.Tipo.ToString()}?", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (confirmar)
            {
                var respuesta = await repositorio.Delete($"/api/Concepto/{concepto.ConceptoId}");
                if (respuesta.Error)
                {
                    // The server's error body is shown as received, and the list is left as it
                    // was.
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                }
                else
                {
                    // Reloads page one without filters, so after a delete a filtered or paged view
                    // goes back to the first unfiltered page.
                    await Cargar();
                }
            }
        }
    }
}
