/*
 * Admin-only page that lists one server page of records and shows either the accepted orders or
 * the unaccepted quotes from that same list, depending on the boolean route segment.
 * OnParametersSetAsync copies the route flag into EsOrden, sets the column labels, and reads the
 * page number from the query string. When the list has not been loaded yet, or the page number has
 * changed, it calls Cargar, which fills ListaOrden and paginasTotales from the API and clears the
 * set of expanded rows. BuildRenderTree builds the card, table and paginator by hand from that
 * state, and paging happens only through the URL. The row actions fetch the order again, store it
 * in the cascading ProveedorEstado and navigate, so the target pages read the order from that
 * shared object.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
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
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Net;

namespace Brimezo.Client.Pages.ordenes
{
    /// <summary>
    /// Only users in the admin role can reach the page. The route constraint only matches segments
    /// that parse as a bool, for example /indice-ordenes/true or /indice-ordenes/False.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin")]
    [Route("/indice-ordenes/{verOrdenes:bool}")]
    public class Indice_Orden : ComponentBase
    {
        /// <summary>
        /// These three header labels are reassigned on every parameter set, and by CheckChanged, to
        /// match the current mode; the table header reads them on each render.
        /// </summary>
        string AdeudoOEstado = "Estado";
        string FechaEntregaVencimiento = "Fecha de Vencimiento";
        string OrdenOCotizacion = "Cotización";
        /// <summary>
        /// This is the page currently loaded, starting at 1. OnParametersSetAsync compares the
        /// requested page with it to decide whether Cargar must fetch again.
        /// </summary>
        private int paginaActual = 1;
        /// <summary>
        /// The total page count comes from the totalPaginas response header in Cargar and is passed
        /// to Paginacion. It stays 0 until a load succeeds.
        /// </summary>
        private int paginasTotales;
        private bool EsOrden;
        /// <summary>
        /// These flags are only used as URL segments when navigating to the order form; both are
        /// set to true just before navigating.
        /// </summary>
        private bool EsEditarCotizacion;
        private bool EsCopiarCotizacion;

        // conjunto de Ids de órdenes cuyos renglones están desplegados
        // se conserva mientras el componente esté montado
        private readonly HashSet<Guid> OrdenesExpandidas = new();

        // el valor true es pasado por la URL
        [Parameter]
        public bool verOrdenes { get; set; }

        /// <summary>
        /// The raw text of the pagina query value, which may be null or not a number.
        /// OnParametersSetAsync turns it into a page number of at least 1.
        /// </summary>
        [SupplyParameterFromQuery(Name = "pagina")]
        public string? PaginaQuery { get; set; }

        /// <summary>
        /// This holds the orders of the loaded page, both accepted and unaccepted. It is null until
        /// the first successful Cargar, and a failed load leaves the previous list in place.
        /// </summary>
        public List<Orden>? ListaOrden { get; set; }

        /// <summary>
        /// This shared state object carries the selected Orden to the detail, returns and form
        /// pages. The row actions write to it before they navigate.
        /// </summary>
        [CascadingParameter]
        private ProveedorEstado ProveedorEstado { get; set; } = null!;

        // true cuando todas las órdenes visibles tienen sus renglones abiertos
        private bool TodosLosRenglonesVisibles =>
            OrdenesVisibles().Any() && OrdenesVisibles().All(x => OrdenesExpandidas.Contains(x.OrdenId));

        // tarjeta con el encabezado, la tabla de órdenes o cotizaciones y el paginador
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals, not computed ones, so the render-tree diff can
            // match the same frames between renders. Helpers that are called more than once, such
            // as RenderFacturas, reuse their own numbers at each call.
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3 order-mobile-page");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(49, "\n");

                // ListadoGenerico receives the raw list and the table fragment. RenderTabla is
                // only run as the HayRegistrosCompleto content, and it dereferences ListaOrden
                // with the null-forgiving operator.
                tarjeta.OpenComponent<ListadoGenerico<Orden>>(50);
                tarjeta.AddComponentParameter(51, "Listado", ListaOrden);
                tarjeta.AddComponentParameter(52, "HayRegistrosCompleto", (RenderFragment)RenderTabla);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(296, "\n");

                tarjeta.OpenComponent<CardAcciones>(297);
                tarjeta.AddComponentParameter(298, "Class", "card-footer border-top d-flex justify-content-center");
                tarjeta.AddAttribute(299, "ChildContent", (RenderFragment)(acciones =>
                {
                    // The paginator only reports the chosen page. paginaSeleccionada turns that
                    // into a URL change instead of loading the data directly.
                    acciones.OpenComponent<Paginacion>(300);
                    acciones.AddComponentParameter(301, "PaginaActual", paginaActual);
                    acciones.AddComponentParameter(302, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                    acciones.AddComponentParameter(303, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // título, botón para expandir/contraer todo y enlace para una nueva orden
        private void RenderCabecera(RenderTreeBuilder b)
        {
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "row");
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "col");
            b.OpenComponent<Texto>(10);
            b.AddComponentParameter(11, "Typo", Typo.h5);
            b.AddComponentParameter(12, "Class", "mb-0");
            // The title follows EsOrden, not the route parameter directly, so CheckChanged can
            // also switch it.
            b.AddAttribute(13, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(14, EsOrden ? "Ordenes" : "Cotizaciones")));
            b.CloseComponent();
            b.CloseElement();
            b.AddMarkupContent(20, "\n");

            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "col-auto d-none d-sm-block");
            // The expand/collapse-all button only appears in order mode and only when at least one
            // accepted order is loaded. Otherwise there would be no rows for it to toggle.
            if (EsOrden && OrdenesVisibles().Any())
            {
                b.OpenComponent<Boton>(23);
                b.AddComponentParameter(24, "Class", "btn btn-falcon-default btn-sm mr-2");
                b.AddComponentParameter(25, "ButtonType", ButtonType.Button);
                b.AddComponentParameter(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarTodosLosRenglones));
                b.AddAttribute(27, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(28);
                    boton.AddComponentParameter(29, "Icon", TodosLosRenglonesVisibles ? "fas fa-compress-alt" : "fas fa-expand-alt");
                    boton.AddComponentParameter(30, "data-fa-transform", "shrink-3 down-2");
                    boton.CloseComponent();
                    boton.AddMarkupContent(31, "\n");
                    boton.OpenComponent<Texto>(32);
                    boton.AddComponentParameter(33, "Typo", Typo.normal);
                    boton.AddComponentParameter(34, "Class", "d-none d-md-inline-block ml-1");
                    boton.AddAttribute(35, "ChildContent", (RenderFragment)(texto => texto.AddContent(36, TodosLosRenglonesVisibles ? "Contraer todo" : "Expandir todo")));
                    boton.CloseComponent();
                }));
                b.CloseComponent();
            }

            b.OpenComponent<Enlace>(37);
            b.AddComponentParameter(38, "Class", "btn btn-falcon-default btn-sm");
            b.AddComponentParameter(39, "Href", "/formulario-orden");
            b.AddAttribute(40, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Icono>(41);
                enlace.AddComponentParameter(42, "Icon", "fas fa-plus");
                enlace.AddComponentParameter(43, "data-fa-transform", "shrink-3 down-2");
                enlace.CloseComponent();
                enlace.OpenComponent<Texto>(44);
                enlace.AddComponentParameter(45, "Typo", Typo.normal);
                enlace.AddComponentParameter(46, "Class", "d-none d-sm-inline-block ml-1");
                enlace.AddAttribute(47, "ChildContent", (RenderFragment)(texto => texto.AddContent(48, "Nueva")));
                enlace.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }

        // tabla con las órdenes aceptadas o con las cotizaciones pendientes según EsOrden
        private void RenderTabla(RenderTreeBuilder b)
        {
            b.OpenComponent<Card>(53);
            b.AddComponentParameter(54, "Class", "card-body p-0");
            b.AddAttribute(55, "ChildContent", (RenderFragment)(cuerpo =>
            {
                cuerpo.OpenElement(56, "div");
                cuerpo.AddAttribute(57, "class", "falcon-data-table table-responsive");
                cuerpo.OpenElement(58, "table");
                cuerpo.AddAttribute(59, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");

                cuerpo.OpenElement(60, "thead");
                cuerpo.AddAttribute(61, "class", "bg-200 text-900");
                cuerpo.OpenElement(62, "tr");
                cuerpo.OpenElement(63, "th");
                cuerpo.AddAttribute(64, "class", "align-middle sort");
                cuerpo.AddContent(65, OrdenOCotizacion);
                cuerpo.CloseElement();
                cuerpo.AddMarkupContent(66, "\n");
                cuerpo.AddMarkupContent(67, "<th class=\"align-middle sort\">Fecha</th>\n");
                cuerpo.AddMarkupContent(68, "<th class=\"align-middle sort\" style=\"min-width: 12.5rem;\">Comentarios</th>\n");
                cuerpo.OpenElement(69, "th");
                cuerpo.AddAttribute(70, "class", "align-middle sort");
                cuerpo.AddContent(71, FechaEntregaVencimiento);
                cuerpo.CloseElement();
                cuerpo.AddMarkupContent(72, "\n");
                cuerpo.OpenElement(73, "th");
                cuerpo.AddAttribute(74, "class", "align-middle sort text-center");
                cuerpo.AddContent(75, AdeudoOEstado);
                cuerpo.CloseElement();
                cuerpo.AddMarkupContent(76, "\n");
                cuerpo.AddMarkupContent(77, "<th class=\"align-middle sort text-right\">Total</th>\n<th class=\"no-sort\"></th>");
                cuerpo.CloseElement();
                cuerpo.CloseElement();
                cuerpo.AddMarkupContent(78, "\n");

                cuerpo.OpenElement(79, "tbody");
                cuerpo.AddAttribute(80, "id", "orders");
                // All money amounts use the en-US currency format whatever the browser culture is.
                // For example, 1234.5 is shown as $1,234.50.
                var moneda = new CultureInfo("en-US").NumberFormat;
                // The same loaded list serves both modes. Each record is drawn as an order row or
                // a quote row depending on its Aceptada flag, and records that do not match the
                // current mode are skipped.
                foreach (var item in ListaOrden!)
                {
                    if (EsOrden && item.Aceptada)
                    {
                        RenderFilaOrden(cuerpo, item, moneda);
                    }
                    else if (!EsOrden && !item.Aceptada)
                    {
                        RenderFilaCotizacion(cuerpo, item, moneda);
                    }
                }
                cuerpo.CloseElement();
                cuerpo.CloseElement();
                cuerpo.CloseElement();
            }));
            b.CloseComponent();
        }

        // renglón de una orden aceptada, con sus renglones desplegables
        private void RenderFilaOrden(RenderTreeBuilder b, Orden item, NumberFormatInfo moneda)
        {
            // Each order renders as its own row and, when it is expanded, as a second row directly
            // below with its line items.
            b.OpenElement(81, "tr");
            b.AddAttribute(82, "class", "btn-reveal-trigger");

            b.OpenElement(83, "td");
            b.AddAttribute(84, "class", "py-2 align-middle white-space-nowrap");
            b.OpenComponent<Boton>(85);
            b.AddComponentParameter(86, "Class", "btn btn-link btn-sm p-0 mr-2 text-600");
            b.AddComponentParameter(87, "ButtonType", ButtonType.Button);
            // The tooltip and chevron are chosen from OrdenesExpandidas on each render, so they
            // change as soon as AlternarRenglones updates the set and the component re-renders.
            b.AddComponentParameter(88, "title", EstaExpandida(item.OrdenId) ? "Ocultar renglones" : "Mostrar renglones");
            // The lambda captures the foreach variable item, which is a new variable in each
            // iteration. Each button therefore toggles its own OrdenId.
            b.AddComponentParameter(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AlternarRenglones(item.OrdenId)));
            b.AddAttribute(90, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(91);
                boton.AddComponentParameter(92, "Icon", EstaExpandida(item.OrdenId) ? "fas fa-chevron-down fs--2" : "fas fa-chevron-right fs--2");
                boton.CloseComponent();
            }));
            b.CloseComponent();
            b.AddMarkupContent(93, "\n");
            b.OpenComponent<Enlace>(94);
            b.AddComponentParameter(95, "Class", "text-primary");
            b.AddComponentParameter(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenId)));
            b.AddAttribute(97, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Texto>(98);
                enlace.AddComponentParameter(99, "Typo", Typo.strong);
                enlace.AddAttribute(100, "ChildContent", (RenderFragment)(texto =>
                {
                    texto.AddContent(101, "#");
                    texto.AddContent(102, item.FolioOrden);
                    texto.AddContent(103, "-");
                    texto.AddContent(104, item.Cliente.Nombre);
                }));
                enlace.CloseComponent();
            }));
            b.CloseComponent();
            b.AddMarkupContent(105, "\n");
            b.OpenElement(106, "span");
            b.AddAttribute(107, "class", "badge badge-soft-secondary ml-2");
            // The badge counts the cart items. It shows 0 renglones when the order has no cart or
            // the cart has no item list.
            b.AddContent(108, CantidadRenglones(item));
            b.AddContent(109, " renglones");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(110, "\n");

            b.OpenElement(111, "td");
            b.AddAttribute(112, "class", "py-2 align-middle");
            // FechaOrden and FechaEntrega are unwrapped with the null-forgiving operator and
            // formatted with the current culture, so the month abbreviation follows the browser
            // language.
            b.AddContent(113, item.FechaOrden!.Value.ToString("dd-MMM-yyyy"));
            b.CloseElement();
            b.AddMarkupContent(114, "\n");

            b.OpenElement(115, "td");
            b.AddAttribute(116, "class", "py-2 align-middle");
            b.AddContent(117, item.Comentario);
            // The invoice folio badges are drawn inside the comments cell, under the comment text.
            RenderFacturas(b, item);
            b.CloseElement();
            b.AddMarkupContent(125, "\n");

            b.OpenElement(126, "td");
            b.AddAttribute(127, "class", "py-2 align-middle");
            b.AddContent(128, item.FechaEntrega!.Value.ToString("dd-MMM-yyyy"));
            b.CloseElement();

            b.OpenElement(129, "td");
            b.AddAttribute(130, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
            b.OpenComponent<Chips>(131);
            // A cancelled order shows a grey Cancelada chip instead of the amount owed, whatever
            // that balance is.
            if (item.Cancelada)
            {
                b.AddComponentParameter(132, "Class", "badge badge rounded-capsule d-block badge-soft-secondary");
                b.AddComponentParameter(133, "Icon", "ml-1 fas fa-ban");
                b.AddComponentParameter(134, "Text", "Cancelada");
            }
            else
            {
                // sin adeudo en verde, con adeudo en rojo
                var colorAdeudo = item.AdeudoPendiente <= 0 ? "badge-soft-success" : "badge-soft-danger";
                // For example, an AdeudoPendiente of 0 or less gives a green chip and 150 gives a
                // red one showing $150.00.
                b.AddComponentParameter(138, "Class", $"badge badge rounded-capsule d-block {colorAdeudo}");
                b.AddComponentParameter(139, "Icon", "ml-1 fas fa-check");
                b.AddAttribute(140, "ChildContent", (RenderFragment)(chip => chip.AddContent(141, item.AdeudoPendiente.ToString("C", moneda))));
            }
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(149, "td");
            b.AddAttribute(150, "class", "py-2 align-middle text-right fs-0 font-weight-medium");
            // Order rows take the total from the order itself, while quote rows take it from the
            // cart.
            b.AddContent(151, item.Total.ToString("C", moneda));
            b.CloseElement();
            b.AddMarkupContent(152, "\n");

            b.OpenElement(153, "td");
            b.AddAttribute(154, "class", "py-2 align-middle white-space-nowrap");
            b.OpenComponent<Desplegable<string>>(155);
            b.AddComponentParameter(156, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            b.AddComponentParameter(157, "ClassDropdown", "dropdown text-sans-serif");
            b.AddComponentParameter(158, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            b.AddAttribute(159, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Icono>(160);
                tip.AddComponentParameter(161, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            // The order row menu offers details and returns, and both actions first fetch the
            // order again by id.
            b.AddAttribute(162, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(163);
                menu.AddComponentParameter(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenId)));
                menu.AddAttribute(165, "ChildContent", (RenderFragment)(texto => texto.AddContent(166, "Ver Detalles")));
                menu.CloseComponent();
                menu.AddMarkupContent(167, "\n");
                menu.OpenComponent<DesplegableLink>(168);
                menu.AddComponentParameter(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDevoluciones(item.OrdenId)));
                menu.AddAttribute(170, "ChildContent", (RenderFragment)(texto => texto.AddContent(171, "Devoluciones")));
                menu.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();

            // The expanded state is checked here after the main row is closed, so the line items
            // row always follows its own order row.
            if (EstaExpandida(item.OrdenId))
            {
                RenderRenglones(b, item, moneda);
            }
        }

        // fila extra con la tabla de renglones (artículos) de la orden
        private static void RenderRenglones(RenderTreeBuilder b, Orden item, NumberFormatInfo moneda)
        {
            b.OpenElement(172, "tr");
            b.AddAttribute(173, "class", "bg-white");
            b.OpenElement(174, "td");
            // A colspan of 7 matches the seven header columns, including the empty actions column,
            // so the inner table spans the full row width.
            b.AddAttribute(175, "colspan", "7");
            b.AddAttribute(176, "class", "p-0 border-top-0");
            b.OpenElement(177, "div");
            b.AddAttribute(178, "class", "bg-light px-3 py-2");
            // Null cart, null item list and an empty list all give 0 here, which shows the
            // empty-order message instead of an empty table.
            if (CantidadRenglones(item) == 0)
            {
                b.AddMarkupContent(179, "<div class=\"text-center text-500 py-2\">Esta orden no tiene renglones.</div>");
            }
            else
            {
                b.OpenElement(180, "div");
                b.AddAttribute(181, "class", "table-responsive");
                b.OpenElement(182, "table");
                b.AddAttribute(183, "class", "table table-sm mb-0 border-bottom border-200 bg-white");
                b.AddMarkupContent(184, "<thead class=\"text-700\"><tr><th class=\"border-top-0 text-center\" style=\"width: 3rem;\">#</th>\n"
                    + "<th class=\"border-top-0\">Producto</th>\n"
                    + "<th class=\"border-top-0 text-right\">Cantidad</th>\n"
                    + "<th class=\"border-top-0 text-right\">Precio</th>\n"
                    + "<th class=\"border-top-0 text-right\">Subtotal</th>\n"
                    + "<th class=\"border-top-0 text-right\">Impuestos</th>\n"
                    + "<th class=\"border-top-0 text-right\">Total</th></tr></thead>\n");
                b.OpenElement(185, "tbody");
                // Renglones returns the items sorted by NumeroDeLinea, so the numbering in the
                // first column is in ascending order whatever order the API returns them in.
                foreach (var renglon in Renglones(item))
                {
                    b.OpenElement(186, "tr");
                    b.OpenElement(187, "td");
                    b.AddAttribute(188, "class", "align-middle text-center");
                    b.AddContent(189, renglon.NumeroDeLinea);
                    b.CloseElement();
                    b.AddMarkupContent(190, "\n");

                    b.OpenElement(191, "td");
                    b.AddAttribute(192, "class", "align-middle");
                    b.OpenElement(193, "div");
                    b.AddAttribute(194, "class", "font-weight-semi-bold text-900");
                    // Items whose product is null still render, with a placeholder name and no SKU
                    // line.
                    b.AddContent(195, renglon.Producto?.Nombre ?? "Producto no disponible");
                    b.CloseElement();
                    // The SKU line is added only for a non-blank code, so a code made of only
                    // spaces is left out.
                    if (!string.IsNullOrWhiteSpace(renglon.Producto?.CodigoSKU))
                    {
                        b.OpenElement(196, "small");
                        b.AddAttribute(197, "class", "text-500");
                        b.AddContent(198, "SKU: ");
                        b.AddContent(199, renglon.Producto.CodigoSKU);
                        b.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(renglon.Especificacion))
                    {
                        b.OpenElement(200, "small");
                        b.AddAttribute(201, "class", "d-block text-600");
                        b.AddContent(202, renglon.Especificacion);
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.AddMarkupContent(203, "\n");

                    b.OpenElement(204, "td");
                    b.AddAttribute(205, "class", "align-middle text-right");
                    // The quantity is written as raw content, and the price, subtotal, tax and
                    // total amounts below each use the shared en-US currency format.
                    b.AddContent(206, renglon.Cantidad);
                    b.CloseElement();
                    b.AddMarkupContent(207, "\n");

                    b.OpenElement(208, "td");
                    b.AddAttribute(209, "class", "align-middle text-right");
                    b.AddContent(210, renglon.PrecioSinImpuestos.ToString("C", moneda));
                    b.CloseElement();
                    b.AddMarkupContent(211, "\n");

                    b.OpenElement(212, "td");
                    b.AddAttribute(213, "class", "align-middle text-right");
                    b.AddContent(214, renglon.SubTotal.ToString("C", moneda));
                    b.CloseElement();
                    b.AddMarkupContent(215, "\n");

                    b.OpenElement(216, "td");
                    b.AddAttribute(217, "class", "align-middle text-right");
                    b.AddContent(218, renglon.Impuestos.ToString("C", moneda));
                    b.CloseElement();
                    b.AddMarkupContent(219, "\n");

                    b.OpenElement(220, "td");
                    b.AddAttribute(221, "class", "align-middle text-right font-weight-semi-bold");
                    b.AddContent(222, renglon.Total.ToString("C", moneda));
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // renglón de una cotización aún no aceptada
        private void RenderFilaCotizacion(RenderTreeBuilder b, Orden item, NumberFormatInfo moneda)
        {
            // Quote rows keep the same seven columns as order rows, but they have no expand
            // control and no line items row.
            b.OpenElement(223, "tr");
            b.AddAttribute(224, "class", "btn-reveal-trigger");

            b.OpenElement(225, "td");
            b.AddAttribute(226, "class", "py-2 align-middle white-space-nowrap");
            b.OpenComponent<Enlace>(227);
            b.AddComponentParameter(228, "Class", "text-primary");
            b.AddComponentParameter(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenId)));
            b.AddAttribute(230, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Texto>(231);
                enlace.AddComponentParameter(232, "Typo", Typo.strong);
                enlace.AddAttribute(233, "ChildContent", (RenderFragment)(texto =>
                {
                    texto.AddContent(234, "#");
                    texto.AddContent(235, item.FolioCotizacion);
                    texto.AddContent(236, "-");
                    texto.AddContent(237, item.Cliente.Nombre);
                }));
                enlace.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
            // An empty cell stands in the Fecha column, because quotes show no order date. It
            // keeps the following cells under their headers.
            b.AddMarkupContent(238, "\n<td class=\"py-2 align-middle\"></td>\n");

            b.OpenElement(239, "td");
            b.AddAttribute(240, "class", "py-2 align-middle");
            b.AddContent(241, item.Comentario);
            RenderFacturas(b, item);
            b.CloseElement();
            // An empty cell fills the due-date column for quotes.
            b.AddMarkupContent(249, "\n<td class=\"py-2 align-middle\"></td>");

            b.OpenElement(250, "td");
            b.AddAttribute(251, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
            b.OpenComponent<Chips>(252);
            // A cancelled quote shows a red Cancelada chip. Any other quote in this list is shown
            // as Pendiente, since only unaccepted records reach this method.
            if (item.Cancelada)
            {
                b.AddComponentParameter(253, "Class", "badge badge rounded-capsule d-block badge-soft-danger");
                b.AddComponentParameter(254, "Icon", "ml-1 fas fa-times");
                b.AddComponentParameter(255, "Text", "Cancelada");
            }
            else
            {
                b.AddComponentParameter(265, "Class", "badge badge rounded-capsule d-block badge-soft-warning");
                b.AddComponentParameter(266, "Icon", "ml-1 fas fa-question-circle");
                b.AddComponentParameter(267, "Text", "Pendiente");
            }
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(268, "td");
            b.AddAttribute(269, "class", "py-2 align-middle text-right fs-0 font-weight-medium");
            // The quote total is read from item.Carrito.Total, which dereferences Carrito without
            // a null check.
            b.AddContent(270, item.Carrito.Total.ToString("C", moneda));
            b.CloseElement();
            b.AddMarkupContent(271, "\n");

            b.OpenElement(272, "td");
            b.AddAttribute(273, "class", "py-2 align-middle white-space-nowrap");
            b.OpenComponent<Desplegable<string>>(274);
            b.AddComponentParameter(275, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            b.AddComponentParameter(276, "ClassDropdown", "dropdown text-sans-serif");
            b.AddComponentParameter(277, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            b.AddAttribute(278, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Icono>(279);
                tip.AddComponentParameter(280, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            b.AddAttribute(281, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(282);
                menu.AddComponentParameter(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenId)));
                menu.AddAttribute(284, "ChildContent", (RenderFragment)(texto => texto.AddContent(285, "Ver Detalles")));
                menu.CloseComponent();
                menu.AddMarkupContent(286, "\n");
                menu.OpenComponent<DesplegableLink>(287);
                // Editing and copying both fetch the quote again and then open the order form with
                // different trailing URL segments.
                menu.AddComponentParameter(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarCotizacionparaEditar(item.OrdenId)));
                menu.AddAttribute(289, "ChildContent", (RenderFragment)(texto => texto.AddContent(290, "Editar")));
                menu.CloseComponent();
                menu.AddMarkupContent(291, "\n");
                menu.OpenComponent<DesplegableLink>(292);
                menu.AddComponentParameter(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarCotizacionparaCopiar(item.OrdenId)));
                menu.AddAttribute(294, "ChildContent", (RenderFragment)(texto => texto.AddContent(295, "Copiar")));
                menu.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }

        // etiquetas con los folios de las facturas ligadas a la orden
        private static void RenderFacturas(RenderTreeBuilder b, Orden item)
        {
            // The property pattern skips a null collection and an empty collection, so a record
            // without invoices adds no wrapper div.
            if (item.FoliosFacturas is { Count: > 0 })
            {
                b.OpenElement(118, "div");
                b.AddAttribute(119, "class", "mt-1");
                // Each folio becomes its own badge in the order stored on the record, and a
                // repeated folio is shown twice.
                foreach (var folio in item.FoliosFacturas)
                {
                    b.OpenElement(120, "span");
                    b.AddAttribute(121, "class", "badge badge-soft-primary mr-1");
                    b.OpenComponent<Icono>(122);
                    b.AddComponentParameter(123, "Icon", "fas fa-file-invoice mr-1");
                    b.CloseComponent();
                    b.AddContent(124, folio);
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            // The mode is taken from the route on every parameter set. Navigating between
            // /indice-ordenes/true and /indice-ordenes/false therefore switches the view even when
            // no reload happens.
            EsOrden = verOrdenes;
            StateHasChanged();

            // The label text set here is the same as in CheckChanged, so both ways of switching
            // mode give the same headers.
            if (verOrdenes == true)
            {
                AdeudoOEstado = "Adeudo";
                FechaEntregaVencimiento = "Fecha Entrega";
                OrdenOCotizacion = "Orden";
            }
            else
            {
                AdeudoOEstado = "Estado";
                FechaEntregaVencimiento = "Fecha Vencimiento";
                OrdenOCotizacion = "Cotizacion";
            }

            // conviente a int (puede ser null)
            // si no es un número entonces nada mas va a cargar solo 1 pagina
            int pagina = 1;
            // Examples: ?pagina=3 gives page 3; a missing query, ?pagina=abc and ?pagina=0 all
            // fall back to page 1.
            if (int.TryParse(PaginaQuery, out var p) && p > 0)
            {
                pagina = p;
            }

            // solo va a recargar solo si esque la orden el recien entrando a la pag (null) o si hay cambios en la paginacion
            if (ListaOrden == null || pagina != paginaActual)
            {
                paginaActual = pagina;
                // Switching mode while staying on the same page does not fetch again, because the
                // loaded list already holds both accepted and unaccepted records.
                await Cargar(pagina);
            }
        }

        // va a cargar la lista de Ordenes
        private async Task Cargar(int pagina = 1)
        {
            // Each server page is requested by number, and the response carries the records plus
            // paging headers.
            var respuestaHTTP = await repositorio.Get<List<Orden>>($"api/Orden?pagina={pagina}");

            // On an error the method changes nothing: the previous list, page count and expanded
            // rows stay as they were.
            if (!respuestaHTTP.Error)
            {
                ListaOrden = respuestaHTTP.Response!;

                // cada vez que se recarga los datos de anteriores se vacían
                OrdenesExpandidas.Clear();

                // obtiene los 2 encabezados pasados desde el backend
                var conteo = respuestaHTTP.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault()!;
                // HttpResponseHeaders.GetValues throws when the header is absent, and int.Parse
                // throws on non-numeric text. A successful response must therefore include a
                // numeric totalPaginas header.
                paginasTotales = int.Parse(respuestaHTTP.HttpResponseMessage.Headers.GetValues("totalPaginas")
                    .FirstOrDefault()!);
            }
        }

        // fijarse que se pase el estado de la orden (verOrdenes)
        private void paginaSeleccionada(int pagina)
        {
            // The bool is interpolated as True or False, which the bool route constraint accepts.
            // The new query value then reaches OnParametersSetAsync, which loads the page, so
            // browser history keeps each page.
            navigationManager.NavigateTo($"/indice-ordenes/{verOrdenes}?pagina={pagina}");
        }

        // órdenes aceptadas de la lista cargada
        private IEnumerable<Orden> OrdenesVisibles() =>
            ListaOrden?.Where(x => x.Aceptada) ?? Enumerable.Empty<Orden>();

        // PERMITE MOSTRAR LOS RENGLONES DE UNA ORDEN (EL PRODUCTO COMPRADO DONDE, CANTIDAD ... ETC)
        private static IEnumerable<ArticuloCarrito> Renglones(Orden orden) =>
            orden.Carrito?.Articulos?.OrderBy(x => x.NumeroDeLinea) ?? Enumerable.Empty<ArticuloCarrito>();

        // permite mostrar la cantidad de renglones en las tablas
        private static int CantidadRenglones(Orden orden) => orden.Carrito?.Articulos?.Count ?? 0;

        /// <summary>
        /// This is a hash lookup by OrdenId, used both for deciding whether to draw the line items
        /// row and for choosing the chevron and tooltip.
        /// </summary>
        private bool EstaExpandida(Guid ordenId) => OrdenesExpandidas.Contains(ordenId);

        // alterna la visibilidad de los renglones de una sola orden
        private void AlternarRenglones(Guid ordenId)
        {
            // Remove returns false when the id is not in the set, so one call either closes an
            // open order or, through Add, opens a closed one.
            if (!OrdenesExpandidas.Remove(ordenId))
            {
                OrdenesExpandidas.Add(ordenId);
            }
        }

        // alterna la visibilidad de los renglones para todas las órdenes visibles de la tabla
        // si ya están todas abiertas las colapsa, en caso contrario las expande
        private void AlternarTodosLosRenglones()
        {
            var visibles = OrdenesVisibles().ToList();

            // For example, with three visible orders of which two are open, the condition is false
            // and all three are opened. The next click finds all three open and closes them.
            if (visibles.Count > 0 && visibles.All(x => OrdenesExpandidas.Contains(x.OrdenId)))
            {
                foreach (var orden in visibles)
                {
                    OrdenesExpandidas.Remove(orden.OrdenId);
                }
            }
            else
            {
                // Adding an id that is already present has no effect on a HashSet, so orders that
                // are already open stay open.
                foreach (var orden in visibles)
                {
                    OrdenesExpandidas.Add(orden.OrdenId);
                }
            }
        }

        /// <summary>
        /// This loads the full record by id instead of reusing the list entry, so the detail page
        /// gets the server's current data.
        /// </summary>
        private async Task CargarDetalle(Guid Id)
        {
            var respHTTP = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (respHTTP.Error)
            {
                // A 404 sends the user back to this index in the same mode, without a page query,
                // which means page 1.
                if (respHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/{verOrdenes}");
                }
                else
                {
                    // Any other error shows the response body text through the message service and
                    // does not navigate.
                    var mensajeTexto = await respHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeTexto);
                }
            }
            else
            {
                // The order is stored in the shared state before navigating, because the
                // destination reads it from there.
                ProveedorEstado.Orden = respHTTP.Response!;
                // The detail URL carries the id, wrapped with ConRetornoActual.
                navigationManager.NavigateTo(navigationManager.ConRetornoActual($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}"));
            }
        }

        /// <summary>
        /// This follows the same fetch and error handling as CargarDetalle, but on success it opens
        /// the returns page.
        /// </summary>
        private async Task CargarDevoluciones(Guid Id)
        {
            var respHTTP = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (respHTTP.Error)
            {
                if (respHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/{verOrdenes}");
                }
                else
                {
                    var mensajeTexto = await respHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeTexto);
                }
            }
            else
            {
                ProveedorEstado.Orden = respHTTP.Response!;
                // The returns URL has no id, so that page depends entirely on the order stored in
                // ProveedorEstado just above.
                navigationManager.NavigateTo($"/devoluciones");
            }
        }

        /// <summary>
        /// This switches the mode from a change event without reloading data. The event value must
        /// be a boxed bool, or the cast throws.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev)
        {
            EsOrden = (bool)ev.Value!;
            if (EsOrden == true)
            {
                AdeudoOEstado = "Adeudo";
                FechaEntregaVencimiento = "Fecha Entrega";
                OrdenOCotizacion = "Orden";
            }
            else
            {
                AdeudoOEstado = "Estado";
                FechaEntregaVencimiento = "Fecha Vencimiento";
                OrdenOCotizacion = "Cotizacion";
            }
        }

        /// <summary>
        /// This fetches the quote by id and, on success, stores it in shared state and opens the
        /// form in edit mode.
        /// </summary>
        private async Task CargarCotizacionparaEditar(Guid Id)
        {
            var respHTTP = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (respHTTP.Error)
            {
                if (respHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/{verOrdenes}");
                }
                else
                {
                    var mensajeTexto = await respHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeTexto);
                }
            }
            else
            {
                ProveedorEstado.Orden = respHTTP.Response!;
                EsEditarCotizacion = true;
                // The bool is interpolated as text, so the URL looks like
                // /formulario-orden/{id}/True.
                navigationManager.NavigateTo($"/formulario-orden/{ProveedorEstado.Orden.OrdenId}/{EsEditarCotizacion}");
            }
        }

        /// <summary>
        /// This works like CargarCotizacionparaEditar but adds a third segment, so the form
        /// receives both flags.
        /// </summary>
        private async Task CargarCotizacionparaCopiar(Guid Id)
        {
            var respHTTP = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (respHTTP.Error)
            {
                if (respHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/{verOrdenes}");
                }
                else
                {
                    var mensajeTexto = await respHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeTexto);
                }
            }
            else
            {
                ProveedorEstado.Orden = respHTTP.Response!;
                EsEditarCotizacion = true;
                EsCopiarCotizacion = true;
                // The resulting URL looks like /formulario-orden/{id}/True/True.
                navigationManager.NavigateTo($"/formulario-orden/{ProveedorEstado.Orden.OrdenId}/{EsEditarCotizacion}/{EsCopiarCotizacion}");
            }
        }

        [Inject] private IJSRuntime JS { get ; set; } = null!;
        /// <summary>
        /// These services come from dependency injection: navigationManager performs every page
        /// change, repositorio performs every HTTP read, and mostrarMensajes displays error text
        /// from failed requests.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;
    }
}
