/*
 * Renders an administration page where a product type is picked from a Select2 dropdown, and the
 * page then shows that type's categories page by page, with links to edit or delete the type.
 * OnInitializedAsync calls Cargar, which fills the dropdown's list. Choosing an item runs
 * CargarCategorias. It stores the selection, fetches one page of categories and reads the page
 * count from a response header. The paginator calls back into paginaSeleccionada, which reloads
 * the same type at the new page. Deleting asks for confirmation through JS, calls the API and
 * reloads the type list. The selected type, the current page, the total page count and the
 * category list are the state these steps share, and the render reads all of them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using System.Linq.Expressions;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Microsoft.AspNetCore.Components.Routing;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Configuraciones;
using Humanizer;

namespace Brimezo.Client.Pages.configuraciones
{
    /// <summary>
    /// The comma-separated Roles value admits users in either role.
    /// </summary>
    [Authorize(Roles = "admin,adminHotel")]
    [Route("/indice-tipodeproducto")]
    public class Indice_TipodeProductos : ComponentBase
    {
        /// <summary>
        /// Starts at 1 and is passed to the paginator. paginaSeleccionada and CargarCategorias change it.
        /// </summary>
        private int paginaActual = 1;
        /// <summary>
        /// Taken from the totalPaginas response header. It stays 0 until categories have loaded
        /// once.
        /// </summary>
        private int paginasTotales;

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Null until Cargar completes. It is handed as Data to the Select2 dropdown.
        /// </summary>
        public List<TipodeProducto>? ListaTipodeProducto { get; set; }
        /// <summary>
        /// Controls whether the categories card and the edit and delete buttons are rendered.
        /// </summary>
        public TipodeProducto? TipodeProductoSeleccionado { get; set; }
        public List<CategoriaTipodeProducto>? ListaCategorias { get; set; }

        /// <summary>
        /// The first card is always rendered and the categories card only once a type is selected.
        /// The sequence numbers are fixed literals per source position, so the renderer can match
        /// frames between renders. Keep them unchanged and unique within each builder when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Style", "background-color:#fff;");
            builder.AddAttribute(2, "Class", "card mb-3");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabeceraAcciones>(4);
                tarjeta.AddAttribute(5, "Titulo", "Tipo de Productos");
                tarjeta.AddAttribute(6, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Nuevo);
                tarjeta.AddAttribute(7, "Url", "crear-tipodeproducto");
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(9);
                tarjeta.AddAttribute(10, "Class", "card-body bg-light border-top");
                tarjeta.AddAttribute(11, "ChildContent", (RenderFragment)RenderSeleccion);
                tarjeta.CloseComponent();

                // The footer gets only styling, because no ChildContent is supplied.
                tarjeta.OpenComponent<CardAcciones>(57);
                tarjeta.AddAttribute(58, "Class", "card-footer border-top d-flex justify-content-center");
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            if (TipodeProductoSeleccionado != null)
            {
                builder.OpenComponent<Card>(59);
                builder.AddAttribute(60, "Style", "background-color:#fff;");
                builder.AddAttribute(61, "Class", "card h-100");
                builder.AddAttribute(62, "ChildContent", (RenderFragment)RenderCategorias);
                builder.CloseComponent();
            }
        }

        private void RenderSeleccion(RenderTreeBuilder contenido)
        {
            contenido.OpenElement(12, "div");
            contenido.AddAttribute(13, "class", "form-row");

            contenido.OpenComponent<Texto>(14);
            contenido.AddAttribute(15, "Typo", Typo.body1);
            contenido.AddAttribute(16, "Class", "fst-italic text-400 mb-0");
            contenido.AddAttribute(17, "ChildContent", (RenderFragment)(nota =>
                nota.AddMarkupContent(18, "NOTA:(Seleccione una categorÍa para el tipo de producto, sino hay tipo de producto vaya al apartado de crear.)")));
            contenido.CloseComponent();
            contenido.AddMarkupContent(19, "<br><br>");

            contenido.OpenElement(20, "div");
            contenido.AddAttribute(21, "class", "col-sm-4");
            contenido.OpenElement(22, "div");
            contenido.AddAttribute(23, "class", "form-group");
            // Value, ValueExpression and ValueChanged are wired by hand, which is the form a
            // two-way binding would take. ValueChanged does not assign the field directly: it goes
            // through CargarCategorias, which sets the selection and loads page 1.
            contenido.OpenComponent<Select2<TipodeProducto>>(24);
            contenido.AddAttribute(25, "Placeholder", "Seleccionar");
            contenido.AddAttribute(26, "Id", "simple-TipodeProducto");
            contenido.AddAttribute(27, "Data", ListaTipodeProducto);
            // Each option shows the type's Nombre.
            contenido.AddAttribute(28, "TextExpression", new Func<TipodeProducto, string>(item => item.Nombre));
            contenido.AddAttribute(29, "ValueExpression", (Expression<Func<TipodeProducto>>)(() => TipodeProductoSeleccionado));
            contenido.AddAttribute(30, "Value", TipodeProductoSeleccionado);
            contenido.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<TipodeProducto>(this, item => CargarCategorias(item, 1)));
            contenido.CloseComponent();
            contenido.CloseElement();
            contenido.CloseElement();

            if (TipodeProductoSeleccionado != null)
            {
                contenido.OpenElement(32, "div");
                contenido.AddAttribute(33, "class", "col-sm-6");
                contenido.OpenElement(34, "div");
                contenido.AddAttribute(35, "class", "btn-group");

                contenido.OpenComponent<Enlace>(36);
                contenido.AddAttribute(37, "Class", "btn btn-sm btn-info");
                // The link is relative. For example, a type with id 7 yields
                // "editar-tipodeproducto/7".
                contenido.AddAttribute(38, "Href", "editar-tipodeproducto/" + TipodeProductoSeleccionado.TipodeProductoId.ToString());
                contenido.AddAttribute(39, "ChildContent", (RenderFragment)(enlace =>
                {
                    enlace.AddMarkupContent(40, "<span class=\"fas fa-edit\" data-fa-transform=\"shrink-3 down-2\"></span>");
                    enlace.AddMarkupContent(41, "<span class=\"d-none d-sm-inline-block ml-1\">Editar</span>");
                }));
                contenido.CloseComponent();

                contenido.OpenComponent<Boton>(43);
                contenido.AddAttribute(44, "ButtonType", ButtonType.Button);
                contenido.AddAttribute(45, "Class", "btn btn-sm btn-danger");
                // The null-forgiving operator holds because this button exists only while a type
                // is selected. The lambda reads the field when clicked, so it deletes whatever is
                // selected at that moment.
                contenido.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarTipodeProducto(TipodeProductoSeleccionado!)));
                contenido.AddAttribute(47, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(48);
                    boton.AddAttribute(49, "Icon", "fas fa-trash");
                    boton.AddAttribute(50, "data-fa-transform", "shrink-3 down-2");
                    boton.CloseComponent();
                    boton.OpenComponent<Texto>(51);
                    boton.AddAttribute(52, "Typo", Typo.normal);
                    boton.AddAttribute(53, "Class", "d-none d-sm-inline-block ml-1");
                    boton.AddAttribute(54, "ChildContent", (RenderFragment)(texto => texto.AddContent(55, "Borrar")));
                    boton.CloseComponent();
                }));
                contenido.CloseComponent();

                contenido.CloseElement();
                contenido.CloseElement();
            }

            contenido.CloseElement();
        }

        private void RenderCategorias(RenderTreeBuilder tarjeta)
        {
            tarjeta.OpenComponent<CardCabecera>(63);
            tarjeta.AddAttribute(64, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenComponent<Texto>(65);
                cabecera.AddAttribute(66, "Typo", Typo.h5);
                cabecera.AddAttribute(67, "Class", "mb-0");
                cabecera.CloseComponent();
            }));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(69);
            tarjeta.AddAttribute(70, "Class", "card-body bg-light");
            tarjeta.AddAttribute(71, "ChildContent", (RenderFragment)(contenido =>
            {
                // Each row of the table shows the name of the category linked to one
                // CategoriaTipodeProducto entry.
                contenido.OpenComponent<Tabla<CategoriaTipodeProducto>>(72);
                contenido.AddAttribute(73, "Listado", ListaCategorias);
                contenido.AddAttribute(74, "Cabecera", (RenderFragment)(encabezado =>
                    encabezado.AddMarkupContent(75, "<th scope=\"col\" class=\"text-center\">Categoría</th>")));
                contenido.AddAttribute(76, "Filas", (RenderFragment<CategoriaTipodeProducto>)(categoria => fila =>
                {
                    fila.OpenElement(77, "td");
                    fila.AddAttribute(78, "class", "text-center");
                    fila.AddContent(79, categoria.Categoria.Nombre);
                    fila.CloseElement();
                }));
                contenido.AddAttribute(80, "Pie", (RenderFragment)(pie => { }));
                contenido.CloseComponent();
            }));
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardAcciones>(82);
            tarjeta.AddAttribute(83, "Class", "card-footer border-top d-flex justify-content-center");
            tarjeta.AddAttribute(84, "ChildContent", (RenderFragment)(acciones =>
            {
                // The paginator shows paginaActual out of paginasTotales and reports the chosen
                // page back through paginaSeleccionada.
                acciones.OpenComponent<Paginacion>(85);
                acciones.AddAttribute(86, "PaginaActual", paginaActual);
                acciones.AddAttribute(87, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, pagina => paginaSeleccionada(pagina)));
                acciones.AddAttribute(88, "PaginasTotales", paginasTotales);
                acciones.CloseComponent();
            }));
            tarjeta.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }
        /// <summary>
        /// Takes the Response of the GET as is. The error flag is not consulted.
        /// </summary>
        private async Task Cargar()
        {
            ListaTipodeProducto = (await repositorio.Get<List<TipodeProducto>>("api/TipodeProducto")).Response;
        }
        /// <summary>
        /// The new page is stored first so the paginator shows it on the next render, and then the
        /// categories for the still-selected type are fetched.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await CargarCategorias(TipodeProductoSeleccionado!, pagina);
        }
        /// <summary>
        /// The selection is assigned before the null check, so a cleared dropdown hides the
        /// categories card and the buttons. For example, id 3 with page 2 requests
        /// "api/TipodeProducto/Categoria/3?pagina=2".
        /// </summary>
        private async Task CargarCategorias(TipodeProducto item, int pagina = 1)
        {
            TipodeProductoSeleccionado = item;
            paginaActual = pagina;
            if (item is null)
            {
                return;
            }
            var respose = await repositorio.Get<List<CategoriaTipodeProducto>>($"api/TipodeProducto/Categoria/{item.TipodeProductoId}?pagina={pagina}");
            // int.Parse throws if the totalPaginas header is absent or not numeric, and in that
            // case ListaCategorias is not updated.
            paginasTotales = int.Parse(respose.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault()!);
            ListaCategorias = respose.Response;
        }
        /// <summary>
        /// Deletion goes ahead only after the JS confirmation returns true. On failure the response
        /// body is shown as the error text.
        /// </summary>
        private async Task BorrarTipodeProducto(TipodeProducto tipodeproducto)
        {
            var mensaje = $"¿Desea borrar este Tipo de Producto: {tipodeproducto.Nombre}?";
            var confirmado = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (confirmado)
            {
                var httpResponse = await repositorio.Delete($"/api/TipodeProducto/{tipodeproducto.TipodeProductoId}");
                if (httpResponse.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody(), null);
                }
                else
                {
                    // The type list is reloaded on success. The selection and the category
                    // list are cleared.
                    TipodeProductoSeleccionado = null;
                    ListaCategorias = null;
                    await Cargar();
                }
            }
        }
    }
}
