/*
 * Renders an admin-only, paged table of contract orders by building the Blazor render tree by
 * hand: a card header with a link to the creation form, a generic list that receives the orders
 * and the table fragment, and a footer paginator. OnInitializedAsync loads page 1 through Cargar,
 * which stores the rows and reads the page count from the "totalPaginas" response header. The
 * paginator calls paginaSeleccionada, which updates paginaActual and reloads that page. Row links
 * fetch the full order, store it in the cascaded ProveedorEstado and then navigate, so the order
 * reaches the next route through that shared state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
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
using System.Globalization;
using System.Net;

namespace Brimezo.Client.Pages.contrato.ordenparacontrato;

/// <summary>
/// Only users in the "admin" role can reach this route.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/indice-ordenescontrato")]
public class Indice_OrdenContrato : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    /// <summary>
    /// Supplied by an ancestor component; CargarDetalle and CargarDevoluciones assign into it
    /// before navigating, so if nothing cascades a value those assignments throw a
    /// NullReferenceException.
    /// </summary>
    [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; } = null!;
    /// <summary>
    /// Text of the fifth header cell; nothing in this class changes it, so that column, which shows
    /// the pending balance, is always headed "Estado".
    /// </summary>
    private string AdeudoOEstado = "Estado";
    /// <summary>
    /// 1-based page handed to the paginator; only paginaSeleccionada changes it, Cargar never does.
    /// </summary>
    private int paginaActual = 1;
    /// <summary>
    /// Stays 0 until the first successful load, then holds the value parsed from the "totalPaginas"
    /// header.
    /// </summary>
    private int paginasTotales;
    /// <summary>
    /// Null until the first successful response; RenderTabla iterates it with the null-forgiving
    /// operator, so that fragment must not run while it is still null.
    /// </summary>
    public List<OrdenParaContrato>? ListaOrdenParaContrato { get; set; }

    /// <summary>
    /// Fixed en-US number format so currency renders the same whatever the browser culture, e.g.
    /// 1234.5 formatted with "C" gives "$1,234.50".
    /// </summary>
    private static readonly NumberFormatInfo FormatoMoneda = new CultureInfo("en-US").NumberFormat;

    /// <summary>
    /// Sequence numbers are fixed literals so the diffing can match frames between renders; the
    /// helpers keep one numbering across the whole tree: 3–29 in the header, 34–114 in the table
    /// and rows, 119–122 in the paginator.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(cuerpo =>
        {
            cuerpo.OpenComponent<CardCabecera>(3);
            cuerpo.AddComponentParameter(4, "Class", "card-header");
            cuerpo.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
            cuerpo.CloseComponent();
            cuerpo.AddMarkupContent(30, "\n    ");
            cuerpo.OpenComponent<ListadoGenerico<OrdenParaContrato>>(31);
            cuerpo.AddComponentParameter(32, "Listado", ListaOrdenParaContrato);
            // RenderTabla is passed as the HayRegistros fragment; ListadoGenerico decides when to
            // invoke it.
            cuerpo.AddComponentParameter(33, "HayRegistros", (RenderFragment)RenderTabla);
            cuerpo.CloseComponent();
            cuerpo.AddMarkupContent(115, "\n    ");
            cuerpo.OpenComponent<CardAcciones>(116);
            cuerpo.AddComponentParameter(117, "Class", "card-footer border-top d-flex justify-content-center");
            cuerpo.AddAttribute(118, "ChildContent", (RenderFragment)(acciones =>
            {
                acciones.OpenComponent<Paginacion>(119);
                acciones.AddComponentParameter(120, "PaginaActual", paginaActual);
                // Created with this as receiver, so when paginaSeleccionada's task completes this
                // component re-renders with the new rows.
                acciones.AddComponentParameter(121, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                acciones.AddComponentParameter(122, "PaginasTotales", paginasTotales);
                acciones.CloseComponent();
            }));
            cuerpo.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Title on the left and a "Nueva" link to the creation form on the right; the link's column
    /// uses d-none d-sm-block, so it is hidden on the smallest screens.
    /// </summary>
    private void RenderCabecera(RenderTreeBuilder cabecera)
    {
        cabecera.OpenElement(6, "div");
        cabecera.AddAttribute(7, "class", "row");
        cabecera.OpenElement(8, "div");
        cabecera.AddAttribute(9, "class", "col");
        cabecera.OpenComponent<Texto>(10);
        cabecera.AddComponentParameter(11, "Typo", Typo.h5);
        cabecera.AddComponentParameter(12, "Class", "mb-0");
        cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(14, "Ordenes de Contratos")));
        cabecera.CloseComponent();
        cabecera.CloseElement();
        cabecera.AddMarkupContent(15, "\n            ");
        cabecera.OpenElement(16, "div");
        cabecera.AddAttribute(17, "class", "col-auto d-none d-sm-block");
        cabecera.OpenComponent<Enlace>(18);
        cabecera.AddComponentParameter(19, "Class", "btn btn-falcon-default btn-sm");
        cabecera.AddComponentParameter(20, "Href", "/formulario-ordenparacontrato");
        cabecera.AddAttribute(21, "ChildContent", (RenderFragment)(enlace =>
        {
            enlace.OpenComponent<Icono>(22);
            enlace.AddComponentParameter(23, "Icon", "fas fa-plus");
            enlace.AddComponentParameter(24, "data-fa-transform", "shrink-3 down-2");
            enlace.CloseComponent();
            enlace.OpenComponent<Texto>(25);
            enlace.AddComponentParameter(26, "Typo", Typo.normal);
            enlace.AddComponentParameter(27, "Class", "d-none d-sm-inline-block ml-1");
            enlace.AddAttribute(28, "ChildContent", (RenderFragment)(texto => texto.AddContent(29, "Nueva")));
            enlace.CloseComponent();
        }));
        cabecera.CloseComponent();
        cabecera.CloseElement();
        cabecera.CloseElement();
    }

    /// <summary>
    /// Six header cells (order, date, comments, balance, total, empty actions column) must line up
    /// with the six cells RenderFila writes for each row.
    /// </summary>
    private void RenderTabla(RenderTreeBuilder listado)
    {
        listado.OpenComponent<Card>(34);
        listado.AddComponentParameter(35, "Class", "card-body p-0");
        listado.AddAttribute(36, "ChildContent", (RenderFragment)(tabla =>
        {
            tabla.OpenElement(37, "div");
            tabla.AddAttribute(38, "class", "falcon-data-table table-responsive");
            tabla.OpenElement(39, "table");
            tabla.AddAttribute(40, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
            tabla.OpenElement(41, "thead");
            tabla.AddAttribute(42, "class", "bg-200 text-900");
            tabla.OpenElement(43, "tr");
            tabla.AddMarkupContent(44, "<th class=\"align-middle sort\">Orden</th>\n                                ");
            tabla.AddMarkupContent(45, "<th class=\"align-middle sort\">Fecha</th>\n                                ");
            tabla.AddMarkupContent(46, "<th class=\"align-middle sort\" style=\"min-width: 12.5rem;\">Comentarios</th>                              \n                                ");
            tabla.OpenElement(47, "th");
            tabla.AddAttribute(48, "class", "align-middle sort text-center");
            tabla.AddContent(49, AdeudoOEstado);
            tabla.CloseElement();
            tabla.AddMarkupContent(50, "\n                                ");
            tabla.AddMarkupContent(51, "<th class=\"align-middle sort text-right\">Total</th>\n                                <th class=\"no-sort\"></th>");
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.AddMarkupContent(52, "\n                        ");
            tabla.OpenElement(53, "tbody");
            tabla.AddAttribute(54, "id", "orders");
            // Every row reuses sequence numbers 55–114 and no key is set, so after a page change
            // Blazor pairs old and new rows by position.
            foreach (var item in ListaOrdenParaContrato!)
            {
                RenderFila(tabla, item);
            }
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.CloseElement();
        }));
        listado.CloseComponent();
    }

    /// <summary>
    /// Writes one row: a folio and customer link, the creation date, the comment, a coloured
    /// balance chip, the total and an actions menu.
    /// </summary>
    private void RenderFila(RenderTreeBuilder fila, OrdenParaContrato item)
    {
        fila.OpenElement(55, "tr");
        fila.AddAttribute(56, "class", "btn-reveal-trigger");

        fila.OpenElement(57, "td");
        fila.AddAttribute(58, "class", "py-2 align-middle white-space-nowrap");
        fila.OpenComponent<Enlace>(59);
        fila.AddComponentParameter(60, "Class", "text-primary");
        // The lambda captures item, so each row's link loads its own order by OrdenParaContratoId.
        fila.AddComponentParameter(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenParaContratoId)));
        fila.AddAttribute(62, "ChildContent", (RenderFragment)(enlace =>
        {
            enlace.OpenComponent<Texto>(63);
            enlace.AddComponentParameter(64, "Typo", Typo.strong);
            enlace.AddAttribute(65, "ChildContent", (RenderFragment)(texto =>
            {
                texto.AddContent(66, "#");
                // For folio 15 the link reads "#15-" followed by the customer's name; item.Cliente
                // must be non-null or this row throws.
                texto.AddContent(67, item.FolioOrdenParaContrato);
                texto.AddContent(68, "-");
                texto.AddContent(69, item.Cliente.Nombre);
            }));
            enlace.CloseComponent();
        }));
        fila.CloseComponent();
        fila.CloseElement();
        fila.AddMarkupContent(70, "\n                                    ");

        fila.OpenElement(71, "td");
        fila.AddAttribute(72, "class", "py-2 align-middle");
        fila.AddContent(73, item.FechaCreacion?.ToString("dd-MMM-yyyy"));
        fila.CloseElement();
        fila.AddMarkupContent(74, "\n                                    ");

        fila.OpenElement(75, "td");
        fila.AddAttribute(76, "class", "py-2 align-middle");
        fila.AddContent(77, item.Comentario);
        fila.CloseElement();

        // A balance of zero or below gets the success badge and a positive one the danger badge: 0
        // shows green "$0.00", while 150.5 shows red "$150.50".
        if (item.AdeudoPendiente <= 0)
        {
            fila.OpenElement(78, "td");
            fila.AddAttribute(79, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
            fila.OpenComponent<Chips>(80);
            fila.AddComponentParameter(81, "Class", "badge badge rounded-capsule d-block badge-soft-success");
            fila.AddComponentParameter(82, "Icon", "ml-1 fas fa-check");
            fila.AddAttribute(83, "ChildContent", (RenderFragment)(chip => chip.AddContent(84, item.AdeudoPendiente.ToString("C", FormatoMoneda))));
            fila.CloseComponent();
            fila.CloseElement();
        }
        else
        {
            // This branch uses its own sequence numbers, 85–91, so the diffing treats the two chip
            // variants as different frames rather than patching one into the other.
            fila.OpenElement(85, "td");
            fila.AddAttribute(86, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
            fila.OpenComponent<Chips>(87);
            fila.AddComponentParameter(88, "Class", "badge badge rounded-capsule d-block badge-soft-danger");
            fila.AddComponentParameter(89, "Icon", "ml-1 fas fa-check");
            fila.AddAttribute(90, "ChildContent", (RenderFragment)(chip => chip.AddContent(91, item.AdeudoPendiente.ToString("C", FormatoMoneda))));
            fila.CloseComponent();
            fila.CloseElement();
        }

        fila.OpenElement(92, "td");
        fila.AddAttribute(93, "class", "py-2 align-middle text-right fs-0 font-weight-medium");
        fila.AddContent(94, item.Total.ToString("C", FormatoMoneda));
        fila.CloseElement();
        fila.AddMarkupContent(95, "\n                                    ");

        fila.OpenElement(96, "td");
        fila.AddAttribute(97, "class", "py-2 align-middle white-space-nowrap");
        // The menu's trigger is the ellipsis icon fragment passed as InitialTip; "Ver Detalles"
        // calls the same CargarDetalle as the folio link.
        fila.OpenComponent<Desplegable<string>>(98);
        fila.AddComponentParameter(99, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
        fila.AddComponentParameter(100, "ClassDropdown", "dropdown text-sans-serif");
        fila.AddComponentParameter(101, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
        fila.AddAttribute(102, "InitialTip", (RenderFragment)(icono =>
        {
            icono.OpenComponent<Icono>(103);
            icono.AddComponentParameter(104, "Icon", "fas fa-ellipsis-h fs--1");
            icono.CloseComponent();
        }));
        fila.AddAttribute(105, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<DesplegableLink>(106);
            menu.AddComponentParameter(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalle(item.OrdenParaContratoId)));
            menu.AddAttribute(108, "ChildContent", (RenderFragment)(texto => texto.AddContent(109, "Ver Detalles")));
            menu.CloseComponent();
            menu.AddMarkupContent(110, "\n                                                ");
            menu.OpenComponent<DesplegableLink>(111);
            // Passes the contract order's OrdenParaContratoId to CargarDevoluciones, which uses it
            // as the id in the order endpoint.
            menu.AddComponentParameter(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDevoluciones(item.OrdenParaContratoId)));
            menu.AddAttribute(113, "ChildContent", (RenderFragment)(texto => texto.AddContent(114, "Devoluciones")));
            menu.CloseComponent();
        }));
        fila.CloseComponent();
        fila.CloseElement();

        fila.CloseElement();
    }

    /// <summary>
    /// The first render happens while this await is pending, with the list still null and
    /// paginasTotales at 0; the page renders again when loading finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    /// <summary>
    /// On an error response nothing changes and no message is shown, so the previous rows and page
    /// count remain. HttpResponseHeaders.GetValues throws InvalidOperationException when a header
    /// is absent, and int.Parse throws when "totalPaginas" is missing or not numeric.
    /// </summary>
    private async Task Cargar(int pagina = 1)
    {
        var responseHttp = await repositorio.Get<List<OrdenParaContrato>>($"api/Contrato/ListaOrdenContrato?pagina={pagina}");
        if (!responseHttp.Error)
        {
            ListaOrdenParaContrato = responseHttp.Response!;
            var conteo = responseHttp.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
            paginasTotales = int.Parse(responseHttp.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault()!);

        }
    }

    
    /// <summary>
    /// paginaActual is set before the load, so the paginator shows the chosen page even if Cargar
    /// fails and the earlier rows stay on screen.
    /// </summary>
    private async Task paginaSeleccionada(int pagina)
    {
        paginaActual= pagina;
        await Cargar(pagina);
    }

    /// <summary>
    /// A 404 navigates to this same list route, any other error shows the response body as a
    /// message, and success stores the order in ProveedorEstado before opening its detail page.
    /// </summary>
    private async Task CargarDetalle(Guid Id)
    {
        var responseHttp = await repositorio.Get<OrdenParaContrato>($"api/Contrato/OrdenContratoDetalle/{Id}");
        if (responseHttp.Error)
        {
            if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("/indice-ordenescontrato", false);
            }
            else
            {
                var mensajeError = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
            }

        }
        else
        {
            ProveedorEstado.OrdenParaContrato = responseHttp.Response;
            // The URL uses the id from the fetched order, not the Id argument.
            navigationManager.NavigateTo($"/ordencontrato-detalles/{ProveedorEstado.OrdenParaContrato!.OrdenParaContratoId}", false);
        }
    }

    /// <summary>
    /// Fetches an Orden from the order endpoint. A 404 navigates to "/indice-ordenes". Success
    /// stores the result in ProveedorEstado.Orden and navigates to "/devoluciones", a route without
    /// an id, so the order is passed only through that shared state.
    /// </summary>
    private async Task CargarDevoluciones(Guid Id)
    {
        var responseHttp = await repositorio.Get<Orden>($"api/Orden/{Id}");
        if (responseHttp.Error)
        {
            if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("/indice-ordenes", false);
            }
            else
            {
                var mensajeError = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
            }

        }
        else
        {
            ProveedorEstado.Orden = responseHttp.Response;
            navigationManager.NavigateTo($"/devoluciones", false);
        }
    }
}
