/*
 * Admin-only page that edits an existing project chosen by the GUID in the route.
 * OnInitializedAsync loads the project from the server, and until that succeeds the page shows
 * only a loading text. After loading, it renders FormularioProyecto in edit mode with Editar as
 * the submit callback. Editar sends the model back with PUT and returns to the project list on
 * success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using System.Net;

namespace Brimezo.Client.Pages.proyecto
{
    [Authorize(Roles = "admin")]
    [Route("/editar-proyecto/{ProyectoId:guid}")]
    public class EditarProyecto : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        private Brimezo.Shared.Models.Proyectos.Proyecto? Proyecto;
        [Parameter] public Guid ProyectoId { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Stays in this branch while Proyecto is null, including after a failed load that is
            // not a 404, so the loading text remains shown under the error message.
            if (Proyecto is null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioProyecto>(1);
            builder.AddComponentParameter(2, "Proyecto", Proyecto);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            builder.AddComponentParameter(4, "ProyectoEditar", true);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var httpResponse = await repositorio.Get<Brimezo.Shared.Models.Proyectos.Proyecto>($"api/Proyecto/ObtenerProyecto/{ProyectoId}");

            if (httpResponse.Error)
            {
                // A 404 leaves for the list. NavigateTo's two false arguments mean no full page
                // reload and a new history entry rather than replacing the current one.
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("proyectos-lista", false, false);
                }
                else
                {
                    var mensajeDeError = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeDeError);
                }
            }
            else
            {
                Proyecto = httpResponse.Response;
            }
        }
       
        private async Task Editar()
        {
            // Replaces the model's id with the route value before the PUT, so the request targets
            // the project named in the URL.
            Proyecto.ProyectoId = ProyectoId;
            var httpResponse = await repositorio.Put<Brimezo.Shared.Models.Proyectos.Proyecto>("api/Proyecto/PutProyecto",Proyecto);

            if (httpResponse.Error)
            {
                var mensajeDeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeDeError);
            }
            else
            {
                navigationManager.NavigateTo("proyectos-lista", false, false);
            }
        }
    }
}
