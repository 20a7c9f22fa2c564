/*
 * Shows one page of projects as a list inside a card, with a header that links to crear-proyectos
 * and to the grid view. Data flows from Cargar, which reads a page of projects and the total page
 * count from the API response, into fields that BuildRenderTree hands to ListadoProyectos and the
 * Paginacion footer. Choosing a page in the footer calls paginaSeleccionada, which stores the page
 * number and loads it; the page then renders again through the event callback.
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
    [Route("/proyectos-lista")]
    public class ProyectoLista : ComponentBase
    {
        /// <summary>
        /// Holds the loaded page of projects; null before the first successful response and
        /// unchanged after a failed one.
        /// </summary>
        private List<Proyecto>? Proyecto;
        /// <summary>
        /// Number of pages reported by the server in the totalPaginas header; 0 until the first
        /// successful load.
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
        /// Each builder call has a constant sequence number that identifies its place in the source
        /// for Blazor's diffing; the numbers continue across the nested ChildContent lambdas, so
        /// new frames need fresh literals rather than reused ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            // Nested RenderFragments run later, when the child component renders its content, each
            // one writing through its own builder parameter.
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
                    cabecera.AddComponentParameter(27, "Href", "proyectos-grid");
                    cabecera.AddComponentParameter(28, "data-toggle", "tooltip");
                    cabecera.AddComponentParameter(29, "data-placement", "top");
                    // The tooltip text comes from the title attribute, with data-toggle and
                    // data-placement passed alongside it.
                    cabecera.AddComponentParameter(30, "title", "Vista en Cuadrícula");
                    cabecera.AddAttribute(31, "ChildContent", (RenderFragment)(enlace =>
                    {
                        enlace.OpenComponent<Icono>(32);
                        enlace.AddComponentParameter(33, "Class", "fas fa-th");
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
                tarjeta.OpenComponent<CardContenido>(38);
                tarjeta.AddComponentParameter(39, "Class", "card-body");
                tarjeta.AddAttribute(40, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(41, "div");
                    contenido.AddAttribute(42, "class", "row");
                    contenido.OpenComponent<ListadoProyectos>(43);
                    // The same list reference that Cargar assigned; it is null on the render
                    // Blazor does before the first load completes.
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
                    // The callback's receiver is this page, so once the handler's task completes
                    // the page renders again with the updated paging fields.
                    acciones.AddComponentParameter(52, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, new Func<int, Task>(paginaSeleccionada)));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // The first render happens while this load is pending; a second render follows when it
            // completes.
            await Cargar(1);
        }
        /// <summary>
        /// Requests api/Proyecto/ListaProyectos with the page number in the query, for example
        /// pagina 2 gives ?pagina=2. Only a response without Error updates the fields, and then the
        /// list and the page count always change together.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            var httpResponse = await repositorio.Get<List<Proyecto>>($"api/Proyecto/ListaProyectos?pagina={pagina}");
            if (!httpResponse.Error)
            {
                Proyecto = httpResponse.Response;
                var cantidadTotalRegistros = httpResponse.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
                // Reads the first value of the totalPaginas header as an integer; for example, "4"
                // sets paginasTotales to 4.
                paginasTotales = int.Parse(httpResponse.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            }
        }
        private async Task paginaSeleccionada(int pagina)
        {
            // Storing the page before the request means any render that happens while it is in
            // flight already marks the chosen page.
            paginaActual = pagina;
            await Cargar(pagina);
        }
    }
}
