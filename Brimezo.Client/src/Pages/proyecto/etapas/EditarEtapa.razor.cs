/*
 * Admin-only page that loads one stage by its GUID, shows it in FormularioEtapa and saves changes
 * with a PUT. OnInitializedAsync fetches the stage, and the page shows a loading text until that
 * succeeds. On a valid submit, Editar sends the edited object back and returns to the stage index.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using System.Net;


namespace Brimezo.Client.Pages.proyecto.etapas
{
    /// <summary>
    /// The guid constraint means a URL whose last segment is not a GUID never reaches this page.
    /// </summary>
    [Route("/editar-etapas/{EtapaId:guid}")]
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin")]
    public class EditarEtapa : ComponentBase

    {
        [Parameter]
        public Guid EtapaId { get; set; }

        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        private Etapa? Etapa;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Etapa stays null if loading fails with anything other than 404, so the loading text
            // stays on screen beside the error message.
            if (Etapa == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioEtapa>(1);
            builder.AddComponentParameter(2, "Etapa", Etapa);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var httpResponse = await repositorio.Get<Etapa>($"api/Proyecto/EditarEtapa/{EtapaId}");
            if (httpResponse.Error)
            {

                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // A stage that no longer exists sends the user back to the index instead of
                    // showing an empty form.
                    navigationManager.NavigateTo("indice-etapas");
                }
                else
                {
                    var mensaje = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensaje);
                }
            }
            else
            {
                Etapa = httpResponse.Response;
            }
        }

        private async Task Editar()
        {
            var httpresponse = await repositorio.Put<Etapa>("api/Proyecto/EditarEtapa", Etapa);
            if (httpresponse.Error)
            {
                var mensaje = await httpresponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensaje);

            }
            else
            {
                // A successful edit navigates away without a confirmation message, unlike
                // creation.
                navigationManager.NavigateTo("indice-etapas");
            }
        }
    }
}
