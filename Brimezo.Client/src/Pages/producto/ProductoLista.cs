/*
 * Shows a filterable, paged product list and keeps the filter state in the page address. On start
 * it loads the categories, reads any query string from the current address into the filter fields,
 * and runs the first search with that raw query string. Filtering, pressing Enter in the name box,
 * clearing or picking a page all go through CargarNuevosProductos. That method rebuilds the query
 * string from the fields, pushes it into the address and reruns the search. The search fills
 * Productos and paginasTotales, which the render tree hands to the listing and the paginator.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using System.Web;
using Microsoft.JSInterop;
using System.Linq;
using Brimezo.Shared.Models.ConfigProducto;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;
using Typo = Brimezo.Client.BrimezoBlazor.Enum.Typo;
using ButtonType = Brimezo.Client.BrimezoBlazor.Enum.ButtonType;

namespace Brimezo.Client.Pages.producto
{
    /// <summary>
    /// Page component; the fields below are the filter state the render tree binds to, and they are
    /// also what GenerarQueryString serialises.
    /// </summary>
    [Route("/lista-producto")]
    public class ProductoLista : ComponentBase
    {
        /// <summary>
        /// Null until the first RealizarBusqueda completes, so the first render passes null to
        /// ListadoProductos.
        /// </summary>
        private List<Producto> Productos;
        /// <summary>
        /// Checkbox filters; each one reaches the query string only when true, since "False" counts
        /// as a default and is dropped.
        /// </summary>
        private bool productosNuevos;
        private bool activo;
        private bool productosMasSolicitados;
        /// <summary>
        /// Taken from the totalPaginas response header on every search, not from the body.
        /// </summary>
        private int paginasTotales;

        /// <summary>
        /// Two cards: the first hosts the filter bar, the second the product listing with the
        /// paginator in its footer. Sequence numbers are fixed per source position so the renderer
        /// can diff frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Card.Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // The filter markup is built by RenderizarFiltros, which runs in its own fragment and
            // therefore numbers its frames from 0 again.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cuerpo =>
            {
                cuerpo.OpenComponent<Componentes.Card.CardContenido>(3);
                cuerpo.AddComponentParameter(4, "Class", "card-body");
                cuerpo.AddAttribute(5, "ChildContent", (RenderFragment)RenderizarFiltros);
                cuerpo.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Card.Card>(6);
            builder.AddComponentParameter(7, "Style", "background-color:#fff;");
            builder.AddComponentParameter(8, "Class", "card mb-3");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(cuerpo =>
            {
                cuerpo.OpenComponent<Componentes.Card.CardContenido>(10);
                cuerpo.AddComponentParameter(11, "Class", "card-body p-0 overflow-hidden");
                cuerpo.AddAttribute(12, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(13, "div");
                    contenido.AddAttribute(14, "class", "row no-gutters");
                    // Receives the current Productos reference; a new search replaces the list and
                    // triggers a re-render with the new one.
                    contenido.OpenComponent<ProductoComponentes.ListadoProductos>(15);
                    contenido.AddComponentParameter(16, "Productos", Productos);
                    contenido.CloseComponent();
                    contenido.CloseElement();
                }));
                cuerpo.CloseComponent();

                cuerpo.OpenComponent<Componentes.Card.CardAcciones>(17);
                cuerpo.AddComponentParameter(18, "Class", "card-footer border-top d-flex justify-content-center");
                cuerpo.AddAttribute(19, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Componentes.Paginador.Paginacion>(20);
                    acciones.AddComponentParameter(21, "PaginaActual", paginaActual);
                    acciones.AddComponentParameter(22, "PaginasTotales", paginasTotales);
                    // Page clicks come back through PaginaSeleccionada, which stores the page and
                    // reruns the search.
                    acciones.AddComponentParameter(23, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, PaginaSeleccionada));
                    acciones.CloseComponent();
                }));
                cuerpo.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the filter bar: a create link, name box, three checkboxes, category select,
        /// Filtrar and Limpiar buttons and a grid-view link. Editing a field only updates state;
        /// nothing is searched until Filtrar, Enter or Limpiar.
        /// </summary>
        private void RenderizarFiltros(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row justify-content-between align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-auto mb-2 mb-sm-0");
            builder.OpenComponent<Componentes.Enlace.Enlace>(4);
            builder.AddComponentParameter(5, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(6, "Href", "crear-producto");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Componentes.Icono.Icono>(8);
                enlace.AddComponentParameter(9, "Class", "fas fa-plus");
                enlace.AddComponentParameter(10, "data-fa-transform", "shrink-3 down-2");
                enlace.CloseComponent();
                enlace.OpenComponent<Componentes.Tipografia.Texto>(11);
                enlace.AddComponentParameter(12, "Typo", Typo.normal);
                enlace.AddComponentParameter(13, "Class", "d-none d-sm-inline-block ml-1");
                enlace.AddAttribute(14, "ChildContent", (RenderFragment)(texto => texto.AddContent(15, "Nuevo")));
                enlace.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(16, "<br>\n<br>");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-sm-auto");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "d-inline-block mr-3");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "input-group input-group-sm d-flex align-items-center");
            builder.OpenComponent<Componentes.Input.InputLabel>(23);
            builder.AddComponentParameter(24, "for", "Nombre");
            builder.AddComponentParameter(25, "Class", "sr-only");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(27, "Nombre")));
            builder.CloseComponent();
            builder.OpenElement(28, "input");
            // Only Enter starts a search, and nombre is already current because oninput updates it
            // on every keystroke.
            builder.AddAttribute(29, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, TituloKeyPress));
            builder.AddAttribute(30, "type", "text");
            builder.AddAttribute(31, "class", "form-control form-control-sm");
            builder.AddAttribute(32, "id", "nombre");
            builder.AddAttribute(33, "placeholder", "Nombre del Producto");
            // Manual form of a bind on the input event; SetUpdatesAttributeName tells the renderer
            // the browser changes value itself, so typing isn't overwritten by a re-render.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(nombre));
            builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, valor => nombre = valor, nombre));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Each call gets its own outer sequence number, and the helper opens a region under it
            // so the three checkboxes can share the same inner numbers.
            AgregarCasillaVerificacion(builder, 36, "Nuevos", productosNuevos, valor => productosNuevos = valor);
            AgregarCasillaVerificacion(builder, 37, "Activos", activo, valor => activo = valor);
            AgregarCasillaVerificacion(builder, 38, "Más Solicitados", productosMasSolicitados, valor => productosMasSolicitados = valor);

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "d-inline-block mr-3");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "input-group input-group-sm d-flex align-items-center");
            builder.OpenElement(43, "select");
            builder.AddAttribute(44, "class", "form-control form-control-sm");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(categoriaseleccionada));
            // The select writes the chosen option's value as a string, so categoriaseleccionada
            // holds a CategoriaId in text form or "0".
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, valor => categoriaseleccionada = valor, categoriaseleccionada));
            builder.SetUpdatesAttributeName("value");
            // "0" matches the default-value list in GenerarQueryString, so selecting this option
            // leaves the category keys out of the query.
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", "0");
            builder.AddMarkupContent(49, "Seleccione una Categoría");
            builder.CloseElement();
            // Every option reuses sequence numbers 50 to 52, as a loop in a render tree must.
            foreach (var categoria in categorias)
            {
                builder.OpenElement(50, "option");
                builder.AddAttribute(51, "value", (object)categoria.CategoriaId);
                builder.AddContent(52, categoria.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<Componentes.Boton.Boton>(53);
            builder.AddComponentParameter(54, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(55, "Class", "btn btn-primary btn-sm mb-2 mx-sm-3");
            // Searches with the current fields and the current paginaActual; the page number is
            // not reset here.
            builder.AddComponentParameter(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarNuevosProductos));
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Componentes.Icono.Icono>(58);
                boton.AddComponentParameter(59, "Icon", "oi oi-magnifying-glass");
                boton.CloseComponent();
                boton.AddMarkupContent(60, " Filtrar");
            }));
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Boton.Boton>(61);
            builder.AddComponentParameter(62, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(63, "Class", "btn btn-danger btn-sm mb-2");
            // Resets every field and then searches, see LimpiarOnClick.
            builder.AddComponentParameter(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarOnClick));
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Componentes.Icono.Icono>(66);
                boton.AddComponentParameter(67, "Icon", "oi oi-reload");
                boton.CloseComponent();
                boton.AddMarkupContent(68, " Limpiar");
            }));
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Enlace.Enlace>(69);
            builder.AddComponentParameter(70, "Class", "text-600");
            builder.AddComponentParameter(71, "Href", "producto-grid");
            builder.AddComponentParameter(72, "data-toggle", "tooltip");
            builder.AddComponentParameter(73, "data-placement", "top");
            builder.AddComponentParameter(74, "title", "Vista en Cuadrícula");
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Componentes.Icono.Icono>(76);
                enlace.AddComponentParameter(77, "Icon", "fas fa-th");
                enlace.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one labelled checkbox bound to a bool field; the caller supplies the current
        /// value and a setter, since the field itself can't be passed by reference.
        /// </summary>
        private void AgregarCasillaVerificacion(RenderTreeBuilder builder, int secuencia, string etiqueta, bool valor, Action<bool> asignar)
        {
            // The region gives the inner frames their own numbering scope, so 0 to 9 here never
            // collide with the caller's numbers.
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-inline-block mr-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "input-group input-group-sm d-flex align-items-center");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group mx-sm-3 mb-2");
            builder.OpenComponent<Componentes.Input.CasillaVerificacion<bool>>(6);
            builder.AddComponentParameter(7, "Label", etiqueta);
            builder.AddComponentParameter(8, "Value", valor);
            // Created with this as receiver, so the page re-renders after the setter runs.
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<bool>(this, asignar));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs once when the page starts and decides between an unfiltered search and one restored
        /// from the address.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Categories are loaded first so the select already has its options when the restored
            // category is shown.
            await ObtenerCategorias();

            var url = navigationManager.Uri;
            var queryStrings = Helpers.NavigationManagerExtensions.ObtenerQueryStrings(navigationManager, url);

            // With no query strings the search runs with an empty string, asking the API for its
            // unfiltered first page.
            if (queryStrings == null)
            {
                await RealizarBusqueda(string.Empty);
            }
            else
            {
                queryStringsDict = queryStrings;
                LlenarCampos();
                // Passes everything after the first "?" to the API exactly as it appears in the
                // address, rather than a string rebuilt from the fields.
                string queryStringCompleto = url.Split(new string[] { "?" }, StringSplitOptions.None)[1];
                await RealizarBusqueda(queryStringCompleto);
            }
        }

        /// <summary>
        /// Called by the paginator; the new page goes into paginaActual first because
        /// GenerarQueryString reads it from there.
        /// </summary>
        private async Task PaginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await CargarNuevosProductos();
        }

        /// <summary>
        /// Single path for every search after the first one, so the address and the results always
        /// come from the same query string.
        /// </summary>
        private async Task CargarNuevosProductos()
        {
            string queryString = GenerarQueryString();
            // forceLoad false avoids a full browser reload, and replace false adds a history
            // entry, so Back returns to the previous filter.
            navigationManager.NavigateTo("/lista-producto?" + queryString, false, false);
            await RealizarBusqueda(queryString);
        }

        /// <summary>
        /// Copies known keys from the parsed address into the fields; a key that is absent leaves
        /// the field at its initial value.
        /// </summary>
        private void LlenarCampos()
        {
            if (queryStringsDict.ContainsKey("categoriaid"))
            {
                categoriaseleccionada = queryStringsDict["categoriaid"];
            }

            // Checked after categoriaid, so when both keys are present subid wins.
            if (queryStringsDict.ContainsKey("subid"))
            {
                categoriaseleccionada = queryStringsDict["subid"];
            }
            if (queryStringsDict.ContainsKey("nombre"))
            {
                nombre = queryStringsDict["nombre"];
            }
            if (queryStringsDict.ContainsKey("activo"))
            {
                // TryParse writes its default on bad text, so "activo=yes" leaves activo false.
                bool.TryParse(queryStringsDict["activo"], out activo);
            }
            if (queryStringsDict.ContainsKey("proximosproductos"))
            {
                bool.TryParse(queryStringsDict["proximosproductos"], out productosNuevos);
            }
            if (queryStringsDict.ContainsKey("masvotados"))
            {
                bool.TryParse(queryStringsDict["masvotados"], out productosMasSolicitados);
            }
            if (queryStringsDict.ContainsKey("pagina"))
            {
                // An unparsable pagina sets paginaActual to 0, the int default, not 1.
                int.TryParse(queryStringsDict["pagina"], out paginaActual);
            }
        }

        /// <summary>
        /// Replaces the initial empty list with the API result; the select is built from this list.
        /// </summary>
        private async Task ObtenerCategorias()
        {
            categorias = (await repositorio.Get<List<Categoria>>("api/Categoria")).Response;
        }

        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        [Inject] private IJSRuntime js { get; set; }
        /// <summary>
        /// Both start empty, which GenerarQueryString treats as a default and omits.
        /// </summary>
        private string nombre = "";
        private string categoriaseleccionada = "";
        private List<Categoria> categorias = new List<Categoria>();
        /// <summary>
        /// After OnInitializedAsync this is the parsed address dictionary. GenerarQueryString
        /// writes into the same object, so keys from the address that it doesn't overwrite stay in
        /// later query strings.
        /// </summary>
        private Dictionary<string, string> queryStringsDict = new Dictionary<string, string>();
        private int paginaActual = 1;
        /// <summary>
        /// Handler for keypresses in the name box.
        /// </summary>
        private async Task TituloKeyPress(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                paginaActual = 1;
                await CargarNuevosProductos();
            }
        }

        /// <summary>
        /// Queries the filter endpoint with a ready-made query string and stores both the page
        /// count and the products.
        /// </summary>
        private async Task RealizarBusqueda(string queryStrings)
        {
            var response = await repositorio.Get<List<Producto>>("api/Producto/filtrar?" + queryStrings);
            // The response must carry a totalPaginas header holding an integer; GetValues throws
            // when the header is absent, and int.Parse throws on text that isn't a number.
            paginasTotales = int.Parse(response.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            Productos = response.Response;
        }

        /// <summary>
        /// Turns the current fields into a query string, skipping every pair whose value is a
        /// default.
        /// </summary>
        private string GenerarQueryString()
        {
            if (queryStringsDict == null) { queryStringsDict = new Dictionary<string, string>(); }
            queryStringsDict["categoriaid"] = categoriaseleccionada;
            // Both category keys always get the same selection.
            queryStringsDict["subid"] = categoriaseleccionada;
            queryStringsDict["nombre"] = nombre;
            // bool.ToString yields "True" or "False", and the comparison below lowercases values
            // so "False" is matched.
            queryStringsDict["activo"] = activo.ToString();
            queryStringsDict["proximosproductos"] = productosNuevos.ToString();
            queryStringsDict["masvotados"] = productosMasSolicitados.ToString();
            queryStringsDict["pagina"] = paginaActual.ToString();

            // Values treated as "no filter"; "0" covers both the placeholder category and a page
            // number of 0.
            var valoresporDefecto = new List<string> { "false", "", "0" };

            // With nombre "mesa roja", activo true, category "0" and page 2, only
            // nombre=mesa+roja, activo=True and pagina=2 survive; pair order follows the
            // dictionary's enumeration, and values are URL-encoded while keys are not.
            return String.Join("&", queryStringsDict.Where(x => !valoresporDefecto.Contains(x.Value.ToLower()))
                                                   .Select(x => x.Key + "=" + HttpUtility.UrlEncode(x.Value)).ToArray());
        }

        /// <summary>
        /// Clearing also searches at once, so the list and the address return to the unfiltered
        /// state.
        /// </summary>
        private async Task LimpiarOnClick()
        {
            nombre = "";
            // "0" selects the placeholder option and is dropped as a default. That leaves pagina=1
            // as the only key written by GenerarQueryString that appears in the query.
            categoriaseleccionada = "0";
            productosNuevos = false;
            activo = false;
            productosMasSolicitados = false;
            paginaActual = 1;
            await CargarNuevosProductos();
        }
    }

}
