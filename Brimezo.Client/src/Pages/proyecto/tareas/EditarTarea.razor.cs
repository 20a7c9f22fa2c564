/*
 * Loads a task by the GUID in the route, lets an admin edit it in FormularioTarea with EditarTarea
 * set to true, then saves it with a PUT and returns to indice-etapas. The task arrives wrapped in
 * a TareaActualizacionDTO, of which only Tarea is kept. Until it arrives, the page shows a loading
 * text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Proyectos;
using System.Net;

namespace Brimezo.Client.Pages.proyecto.tareas
{
    [Authorize(Roles = "admin")]
    [Route("/editar-tareas/{TareaId:guid}")]
    public class EditarTarea : ComponentBase
    {
        [Parameter]
        public Guid TareaId { get; set; }
        [Parameter]
        public Guid ProyectoId { get; set; }
        /// <summary>
        /// Null until OnInitializedAsync succeeds; BuildRenderTree uses that null to choose between
        /// the loading text and the form.
        /// </summary>
        private Tarea Tarea;

        [Inject]
        private NavigationManager navigationManager { get; set; } = default!;
        [Inject]
        private IMostrarMensaje mostrarMensaje { get; set; } = default!;
        [Inject]
        private IRepositorio repositorio { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The two branches use separate sequence numbers, 0 versus 1 to 5, so the diff treats
            // the text and the form as different frames.
            if (Tarea == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioTarea>(1);
            builder.AddComponentParameter(2, "Tarea", Tarea);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(Editar)));
            builder.AddComponentParameter(4, "EtapaId", Tarea.EtapaId);
            builder.AddComponentParameter(5, "EditarTarea", true);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var httpResponse = await repositorio.Get<TareaActualizacionDTO>($"api/Proyecto/ActualizarTarea/{TareaId}");
            if (httpResponse.Error)
            {
                // A 404 sends the user back to indice-etapas; any other error shows the response
                // body, and because Tarea stays null the page keeps showing "Cargando...".
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-etapas", forceLoad: false);
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                var model = httpResponse.Response;
                Tarea = model.Tarea;
            }
        }

        private async Task Editar()
        {
            // Sends the object the form edited; on error the page stays and shows the body, and on
            // success it returns to the stage index without a message.
            var httpResponse = await repositorio.Put<Tarea>("api/Proyecto/PutTarea", Tarea);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError);
            }
            else
            {
                navigationManager.NavigateTo("indice-etapas", forceLoad: false);
            }
        }
    }
}
