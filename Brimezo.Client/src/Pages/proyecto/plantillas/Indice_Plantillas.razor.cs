/*
 * Shows a paged table of project templates, where each row lists the template's stage names and
 * has a menu to edit or delete it. OnInitializedAsync loads page 1 through ObtenerPlantillas,
 * which fills ListaPlantillas and the total page count from the API. BuildRenderTree draws a card
 * whose body table comes from MostrarTabla and whose footer paginator calls
 * paginaSeleccionadaetapa to fetch another page. Deleting asks for confirmation, calls the API,
 * then reloads the first page. All shared state changes inside lifecycle or event callbacks, so
 * the component re-renders after each one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Lista;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using System.Net;
using static System.Net.WebRequestMethods;

namespace Brimezo.Client.Pages.proyecto.plantillas
{
    [Route("/indice-plantillas")]
    public class Indice_Plantillas : ComponentBase
    {
        [Inject] private IJSRuntime js { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repository { get; set; }

        /// <summary>
        /// Null until the first successful load, and it stays null when that request fails;
        /// MostrarTabla then renders an empty body instead of rows.
        /// </summary>
        public List<PlantillaProyecto> ListaPlantillas { get; set; }
        /// <summary>
        /// Total page count from the last successful response, passed to the paginator; it stays 0
        /// until a load succeeds.
        /// </summary>
        private int paginasTotalesetapa;

        /// <summary>
        /// Sequence numbers are fixed literals per source position so the renderer's diff can match
        /// nodes between renders; MostrarTabla continues from 20 so its numbers never overlap the
        /// card's.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabeceraAcciones>(3);
                tarjeta.AddComponentParameter(4, "Titulo", "Plantillas");
                tarjeta.AddComponentParameter(5, "TituloBtn", "Crear");
                tarjeta.AddComponentParameter(6, "Url", "crear-plantillas");
                tarjeta.AddComponentParameter(7, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Custom);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(8);
                tarjeta.AddComponentParameter(9, "Class", "card-body");
                tarjeta.AddAttribute(10, "ChildContent", (RenderFragment)MostrarTabla);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardAcciones>(11);
                tarjeta.AddComponentParameter(12, "Class", "card-footer border-top d-flex justify-content-center");
                tarjeta.AddAttribute(13, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Paginacion>(14);
                    acciones.AddComponentParameter(15, "PaginaActual", paginaActualetapa);
                    // Creating the callback with this as receiver makes the component re-render
                    // once the handler finishes, so the new page of rows and the new current page
                    // both appear.
                    acciones.AddComponentParameter(16, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionadaetapa));
                    acciones.AddComponentParameter(17, "PaginasTotales", paginasTotalesetapa);
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void MostrarTabla(RenderTreeBuilder tabla)
        {
            tabla.OpenElement(20, "div");
            tabla.AddAttribute(21, "class", "table-responsive");
            tabla.OpenElement(22, "table");
            tabla.AddAttribute(23, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
            tabla.AddMarkupContent(24, "<thead class=\"bg-200 text-900\"><tr><th class=\"sort pr-1 align-middle\">Nombre</th>\n                        <th class=\"sort pr-1 align-middle\">Etapas</th>\n                        <th class=\"no-sort pr-1 align-middle\"></th></tr></thead>");
            tabla.OpenElement(25, "tbody");
            if (ListaPlantillas != null)
            {
                foreach (var plantilla in ListaPlantillas)
                {
                    tabla.OpenElement(26, "tr");
                    tabla.AddAttribute(27, "class", "btn-reveal-trigger");

                    tabla.OpenElement(28, "td");
                    tabla.AddAttribute(29, "class", "align-middle");
                    tabla.AddContent(30, plantilla.Nombre);
                    tabla.CloseElement();

                    tabla.OpenElement(31, "td");
                    tabla.AddAttribute(32, "class", "align-middle");
                    tabla.OpenComponent<Lista>(33);
                    tabla.AddComponentParameter(34, "Class", "list-group");
                    tabla.AddComponentParameter(35, "Style", "list-style: none");
                    tabla.AddAttribute(36, "ChildContent", (RenderFragment)(lista =>
                    {
                        // Each stage name is read through the entry's Etapa, so every template
                        // needs a non-null PlantillaEtapas and every entry needs its Etapa loaded,
                        // or rendering throws.
                        foreach (var etapa in plantilla.PlantillaEtapas)
                        {
                            lista.OpenComponent<ListaItem>(37);
                            lista.AddAttribute(38, "ChildContent", (RenderFragment)(item => item.AddContent(39, etapa.Etapa.Nombre)));
                            lista.CloseComponent();
                        }
                    }));
                    tabla.CloseComponent();
                    tabla.CloseElement();

                    tabla.OpenElement(40, "td");
                    tabla.AddAttribute(41, "class", "py-2 align-middle white-space-nowrap");
                    tabla.OpenComponent<Desplegable<string>>(42);
                    tabla.AddComponentParameter(43, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                    tabla.AddComponentParameter(44, "ClassDropdown", "dropdown text-sans-serif");
                    tabla.AddComponentParameter(45, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                    tabla.AddAttribute(46, "InitialTip", (RenderFragment)(icono =>
                    {
                        icono.OpenComponent<Icono>(47);
                        icono.AddComponentParameter(48, "Icon", "fas fa-ellipsis-h fs--1");
                        icono.CloseComponent();
                    }));
                    tabla.AddAttribute(49, "ChildContent", (RenderFragment)(menu =>
                    {
                        menu.OpenComponent<DesplegableLink>(50);
                        // The link is relative, with the template's id appended after the edit
                        // route.
                        menu.AddComponentParameter(51, "Href", "editar-plantillas/" + plantilla.PlantillaProyectoId.ToString());
                        menu.AddAttribute(52, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(53, "Editar Plantilla")));
                        menu.CloseComponent();

                        menu.OpenComponent<DesplegableLink>(54);
                        // The foreach variable is fresh on each iteration, so each row's delete
                        // callback receives its own template, not the last one in the list.
                        menu.AddComponentParameter(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarPlantilla(plantilla)));
                        menu.AddAttribute(56, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(57, "Borrar Plantilla")));
                        menu.CloseComponent();
                    }));
                    tabla.CloseComponent();
                    tabla.CloseElement();

                    tabla.CloseElement();
                }
            }
            tabla.CloseElement();
            tabla.AddMarkupContent(58, "<tfoot></tfoot>");
            tabla.CloseElement();
            tabla.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            await ObtenerPlantillas();
        }

        /// <summary>
        /// Page the paginator shows as selected; it starts at 1 to match the first load in
        /// OnInitializedAsync.
        /// </summary>
        private int paginaActualetapa = 1;

        private async Task paginaSeleccionadaetapa(int pagina)
        {
            // Set before the fetch, so the paginator marks the requested page even if the request
            // then fails and the old rows remain.
            paginaActualetapa = pagina;
            await ObtenerPlantillas(pagina);
        }

        private async Task ObtenerPlantillas(int pagina = 1)
        {
            var httpResponse = await repository.Get<List<PlantillaProyecto>>($"api/Proyecto/ListaPlantillas?pagina={pagina}");
            if (httpResponse.Error)
            {
                
                // A 404 sends the user to the application root instead of showing a message.
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    // Any other error shows the response body as the error text.
                    var mensajeerror = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeerror);
                }
            }
            else
            {
                // The page count comes from the totalPaginas response header, not the body; its
                // first value is parsed, so a header of 4 lets the paginator offer pages 1 to 4.
                paginasTotalesetapa = int.Parse(httpResponse.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
                ListaPlantillas = httpResponse.Response;
            }
        }

        private async Task BorrarPlantilla(PlantillaProyecto plantilla)
        {
            var mensaje = $"¿Desea borrar esta plantilla: {plantilla.Nombre}?";

            // Nothing is deleted unless the confirmation dialog returns true.
            var respuesta = await js.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (respuesta)
            {
                var httpruta = await repository.Delete($"/api/Proyecto/RemoverPlantilla/{plantilla.PlantillaProyectoId}");
                if (httpruta.Error)
                {
                    // Every failed delete shows this same fixed message, whatever the server
                    // returned.
                    await mostrarMensajes.MostrarMensajeError("Si desea borrar esta plantilla, primero elimine sus etapas relacionadas!!");
                }
                else
                {
                    // Reloads page 1 rather than the current page so the list no longer shows the
                    // removed template.
                    await ObtenerPlantillas();
                }
            }

        }
    }
}
