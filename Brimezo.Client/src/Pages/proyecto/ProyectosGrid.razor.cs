/*
 * Shows one page of projects as a card grid, under a header card with a "Nuevo" link to
 * crear-proyectos and an icon link to the list view. On initialization Cargar fetches page 1,
 * keeping the projects and the page count read from the response headers. BuildRenderTree passes
 * these to ListadoProyectosGrid and to the Paginacion footer. When the pager reports a page,
 * paginaSeleccionada records it and reloads, and the callback's receiver makes this component
 * render again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Pages.proyecto.proyectocomponentes;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
namespace Brimezo.Client.Pages.proyecto
{
    [Route("/proyectos-grid")]
    public class ProyectoGrid : ComponentBase
    {
        /// <summary>
        /// Projects of the current page as returned by the API; null until the first successful
        /// load, and left as they were when a load fails.
        /// </summary>
        private List<Proyecto>? Proyecto;
        /// <summary>
        /// Page count taken from the totalPaginas response header and passed to Paginacion; stays 0
        /// until a load succeeds.
        /// </summary>
        private int paginasTotales;
        //Paginaciones
        private int paginaActual = 1;

        [Inject]
        private NavigationManager navigationManager { get; set; } = default!;
        [Inject]
        private IRepositorio repositorio { get; set; } = default!;
        [Inject]
        private IJSRuntime js { get; set; } = default!;

        /// <summary>
        /// Markup is built by hand with RenderTreeBuilder: each sequence number is a fixed literal
        /// so the diff can match frames between renders, and numbering keeps rising through the
        /// nested fragments, so any new frame needs its own unused literal.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // The card's content is a lambda that runs when Card renders its ChildContent, and it
            // must write through the builder it is handed (tarjeta), not the outer one.
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-body");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(6, "div");
                    cabecera.AddAttribute(7, "class", "row justify-content-between align-items-center");
                    cabecera.OpenElement(8, "div");
                    cabecera.AddAttribute(9, "class", "col-sm-auto mb-2 mb-sm-0");
                    cabecera.OpenComponent<Enlace>(10);
                    cabecera.AddComponentParameter(11, "Class", "btn btn-falcon-default btn-sm");
                    cabecera.AddComponentParameter(12, "Href", "crear-proyectos");
                    cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(enlace =>
                    {
                        enlace.OpenComponent<Icono>(14);
                        enlace.AddComponentParameter(15, "Icon", "fas fa-plus");
                        enlace.AddComponentParameter(16, "data-fa-transform", "shrink-3 down-2");
                        enlace.CloseComponent();
                        enlace.OpenComponent<Texto>(17);
                        enlace.AddComponentParameter(18, "Typo", Typo.normal);
                        enlace.AddComponentParameter(19, "Class", "d-none d-sm-inline-block ml-1");
                        enlace.AddAttribute(20, "ChildContent", (RenderFragment)(texto => texto.AddContent(21, "Nuevo")));
                        enlace.CloseComponent();
                    }));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.AddMarkupContent(22, "\n            ");
                    cabecera.OpenElement(23, "div");
                    cabecera.AddAttribute(24, "class", "col-sm-auto");
                    cabecera.OpenComponent<Enlace>(25);
                    cabecera.AddComponentParameter(26, "Class", "text-600");
                    cabecera.AddComponentParameter(27, "Href", "proyectos-lista");
                    cabecera.AddComponentParameter(28, "data-toggle", "tooltip");
                    cabecera.AddComponentParameter(29, "data-placement", "top");
                    cabecera.AddComponentParameter(30, "title", "Vista en Lista");
                    cabecera.AddAttribute(31, "ChildContent", (RenderFragment)(enlace =>
                    {
                        enlace.OpenComponent<Icono>(32);
                        enlace.AddComponentParameter(33, "Icon", "fas fa-list-ul");
                        enlace.CloseComponent();
                    }));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(34, "\n\n");
            builder.OpenComponent<Card>(35);
            builder.AddComponentParameter(36, "Class", "card mb-3");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(38);
                tarjeta.AddComponentParameter(39, "Class", "card-body");
                tarjeta.AddAttribute(40, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(41, "div");
                    contenido.AddAttribute(42, "class", "row");
                    // Receives the current Proyecto list; on the first render, which Blazor
                    // performs while OnInitializedAsync is still awaiting, that value is null.
                    contenido.OpenComponent<ListadoProyectosGrid>(43);
                    contenido.AddComponentParameter(44, "Proyectos", Proyecto);
                    contenido.CloseComponent();
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(45, "\n    ");
                tarjeta.OpenComponent<CardAcciones>(46);
                tarjeta.AddComponentParameter(47, "Class", "card-footer bg-light d-flex justify-content-center");
                tarjeta.AddAttribute(48, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(49);
                    acciones.AddComponentParameter(50, "PaginaActual", paginaActual);
                    acciones.AddComponentParameter(51, "PaginasTotales", paginasTotales);
                    // Created with this component as receiver, so when paginaSeleccionada
                    // finishes, Blazor renders this page again and the pager gets the new
                    // paginaActual and paginasTotales.
                    acciones.AddComponentParameter(52, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionada)));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor renders once when this await yields and again after it completes, so the data
        /// shows on the second render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar(1);
        }
        /// <summary>
        /// Fetches one page from api/Proyecto/ListaProyectos; for example, pagina 3 requests
        /// ?pagina=3. On success the list and the page count are both replaced from the same
        /// response; on error nothing changes, so the previous page stays on screen.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            var httpResponse = await repositorio.Get<List<Proyecto>>($"api/Proyecto/ListaProyectos?pagina={pagina}");
            if (!httpResponse.Error)
            {
                Proyecto = httpResponse.Response;
                var cantidadTotalRegistros = httpResponse.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
                // The header's first value is parsed as text; for example, "5" gives
                // paginasTotales 5.
                paginasTotales = int.Parse(httpResponse.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            }
        }
        /// <summary>
        /// paginaActual is set before the awaited load, so a render that happens during the request
        /// already shows the chosen page as current, even if the request then fails.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await Cargar(pagina);
        }
    }
}
