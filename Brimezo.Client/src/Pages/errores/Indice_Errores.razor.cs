/*
 * Shows the admin list of logged errors one page at a time. OnInitializedAsync loads page 1
 * through CargarLogs. CargarLogs asks the repository for api/Monitor/excepciones with the page number and, on
 * success, stores the rows in Logs and the page count from the totalPaginas response header.
 * BuildRenderTree draws nothing until Logs is set, then builds a card with a title, one row per
 * log entry and a Paginacion footer. Choosing a page in that footer runs paginaSeleccionada, which
 * records the page and reloads through the same path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared;
using Brimezo.Shared.Models.Errores;
using Brimezo.Client.BrimezoBlazor.Enum;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;

namespace Brimezo.Client.Pages.errores
{
    /// <summary>
    /// Restricted to the admin role and reached at /errores.
    /// </summary>
    [Authorize(Roles = "admin")]   
    [Route("/errores")]
    public class Indice_Errores : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Null until the first successful load, and BuildRenderTree treats null as not loaded yet.
        /// After a failed load it keeps whatever rows it held before.
        /// </summary>
        public List<Logs> Logs { get; set; }

        /// <summary>
        /// One-based page shown as current by the paginator. It starts at 1 to match the load made
        /// in OnInitializedAsync.
        /// </summary>
        private int paginaActual = 1;
        /// <summary>
        /// Page count read from the totalPaginas header, and zero until the first successful load.
        /// </summary>
        private int paginasTotales;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The first render runs before the request in OnInitializedAsync completes, so this
            // guard keeps the loop below from walking a null list. The page stays blank until data
            // arrives, and stays blank if the first request fails.
            if (Logs == null)
            {
                return;
            }

            builder.OpenComponent<Componentes.Card.Card>(0);
            builder.AddComponentParameter(1, "Class", "card");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<Componentes.Card.CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Componentes.Tipografia.Texto>(6);
                    cabecera.AddComponentParameter(7, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(8, "Class", "mb-0");
                    cabecera.AddComponentParameter(9, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(10, "Errores")));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<Componentes.Card.CardContenido>(12);
                tarjeta.AddComponentParameter(13, "Class", "card-body border-top p-0");
                tarjeta.AddComponentParameter(14, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<ListadoGenerico<Logs>>(15);
                    contenido.AddComponentParameter(16, "Listado", Logs);
                    contenido.AddComponentParameter(17, "HayRegistrosCompleto", (RenderFragment)(listado =>
                    {
                        // Inside the loop the same sequence numbers repeat for every item, which
                        // is how the renderer expects loops to be built. Rows are matched by
                        // position, not by identity.
                        foreach (var item in Logs)
                        {
                            listado.OpenElement(18, "div");
                            listado.AddAttribute(19, "class", "row no-gutters align-items-center border-bottom py-2 px-3");

                            // Only a Level exactly equal to Error gets the danger badge. Any other
                            // value, including another casing or null, gets the warning badge. The
                            // branches use separate sequence numbers, so a change of level swaps
                            // the badge subtree rather than patching it.
                            if (item.Level == "Error")
                            {
                                listado.OpenElement(20, "div");
                                listado.AddAttribute(21, "class", "col-md-auto pr-3");
                                listado.OpenComponent<Componentes.Tipografia.Texto>(22);
                                listado.AddComponentParameter(23, "Typo", Typo.normal);
                                listado.AddComponentParameter(24, "Class", "badge badge-soft-danger badge-pill");
                                listado.AddComponentParameter(25, "ChildContent", (RenderFragment)(nivel => nivel.AddContent(26, item.Level)));
                                listado.CloseComponent();
                                listado.CloseElement();
                            }
                            else
                            {
                                listado.OpenElement(27, "div");
                                listado.AddAttribute(28, "class", "col-md-auto pr-3");
                                listado.OpenComponent<Componentes.Tipografia.Texto>(29);
                                listado.AddComponentParameter(30, "Typo", Typo.normal);
                                listado.AddComponentParameter(31, "Class", "badge badge-soft-warning badge-pill");
                                listado.AddComponentParameter(32, "ChildContent", (RenderFragment)(nivel => nivel.AddContent(33, item.Level)));
                                listado.CloseComponent();
                                listado.CloseElement();
                            }

                            listado.OpenElement(34, "div");
                            listado.AddAttribute(35, "class", "col-md mt-1 mt-md-0");
                            // The message is added as text content, so any markup inside it is
                            // shown literally.
                            listado.OpenElement(36, "code");
                            listado.AddContent(37, item.Message);
                            listado.CloseElement();
                            listado.CloseElement();

                            listado.OpenElement(39, "div");
                            listado.AddAttribute(40, "class", "col-md-auto");
                            listado.OpenComponent<Componentes.Tipografia.Texto>(41);
                            listado.AddComponentParameter(42, "Typo", Typo.body2);
                            listado.AddComponentParameter(43, "Class", "mb-0");
                            // Month first with a 12-hour clock: an entry at 14:05 shows the hour
                            // as 2:05 followed by the current culture's PM designator.
                            listado.AddComponentParameter(44, "ChildContent", (RenderFragment)(fecha => fecha.AddContent(45, item.TimeStamp.ToString("MM/dd/yyyy h:mm tt"))));
                            listado.CloseComponent();
                            listado.CloseElement();

                            listado.CloseElement();
                        }
                    }));
                    contenido.CloseComponent();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<Componentes.Card.CardAcciones>(47);
                tarjeta.AddComponentParameter(48, "Class", "card-footer bg-light p-0");
                tarjeta.AddComponentParameter(49, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Componentes.Paginador.Paginacion>(50);
                    acciones.AddComponentParameter(51, "PaginaActual", paginaActual);
                    // The callback is created with this component as receiver, so after
                    // paginaSeleccionada finishes the page re-renders with the new rows and page
                    // number.
                    acciones.AddComponentParameter(52, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                    acciones.AddComponentParameter(53, "PaginasTotales", paginasTotales);
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await CargarLogs(1);
        }

        /// <summary>
        /// Stores the chosen page before loading so the paginator marks it on the next render.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await CargarLogs(pagina);
        }

        /// <summary>
        /// The page number goes into the query string as given, with no range check here. Bounds
        /// are left to the paginator and the server.
        /// </summary>
        private async Task CargarLogs(int pagina = 1)
        {
            
                    var http = await repositorio.Get<List<Logs>>($"api/Monitor/excepciones?pagina={pagina}");
                    // On an error response nothing changes: Logs and paginasTotales keep their
                    // earlier values and no message is shown.
                    if (!http.Error)
                    {
                        Logs = http.Response;
                     
                        var conteo = http.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
                        // GetValues throws when the header is absent and int.Parse throws on
                        // non-numeric text, so every successful response must carry a numeric
                        // totalPaginas header.
                        paginasTotales = int.Parse(http.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
                     
                    }
           
        }

    
       
       

    }
}
