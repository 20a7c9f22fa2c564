/*
 * Lets an admin create a task for the stage whose GUID is in the route. The Tarea object is given
 * to FormularioTarea, tied to that stage before rendering, and posted by Crear when the form
 * submits a valid form. Success shows "Tarea Asignada" and returns to indice-etapas; failure shows
 * the server's response body and stays on the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.tareas
{
    [Authorize(Roles = "admin")]
    [Route("/crear-tareas/{EtapaId:guid}")]
    public class CrearTarea : ComponentBase
    {
        /// <summary>
        /// One instance per page, shared with the form and posted unchanged by Crear.
        /// </summary>
        private Tarea Tarea = new Tarea();
        [Parameter]
        public Guid EtapaId { get; set; }

        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; } = default!;
        [Inject]
        private NavigationManager navigationManager { get; set; } = default!;
        [Inject]
        private IRepositorio repositorio { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioTarea>(0);
            builder.AddComponentParameter(1, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(Crear)));
            builder.AddComponentParameter(2, "Tarea", Tarea);
            builder.AddComponentParameter(3, "EtapaId", EtapaId);
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs each time parameters are set, so a new EtapaId on the same instance re-points the
        /// task; the Etapa sent carries only its id.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            Etapa etapa = new Etapa()
            {
                EtapaId = EtapaId
            };

            Tarea.Etapa = etapa;
        }

        private async Task Crear()
        {
            var httpResponse = await repositorio.Post<Tarea>("api/Proyecto/Tarea", Tarea);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Tarea Asignada");
                // With forceLoad false, the router changes page inside the running app without
                // reloading it.
                navigationManager.NavigateTo("indice-etapas", forceLoad: false);
            }
        }
    }
}
