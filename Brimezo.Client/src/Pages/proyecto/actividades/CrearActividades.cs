/*
 * Renders the shared activity form for a new activity under the task in the route and posts the
 * result to the server. OnParametersSetAsync attaches a Tarea holding only the route's TareaId
 * before the form first renders. The form edits that same Actividad instance, and Crear sends it
 * after a valid submit.
 */
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.proyecto.actividades
{
    [Authorize(Roles = "admin")]
    [Route("/crear-actividades/{TareaId:guid}")]
    public class CrearActividades : ComponentBase
    {
        [Parameter] public Guid TareaId { get; set; }

        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioActividades>(0);
            // Crear runs only after the form's data annotations pass, so the date checks below add
            // to that validation rather than replace it.
            builder.AddComponentParameter(1, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddComponentParameter(2, "Actividad", Actividad);
            builder.AddComponentParameter(3, "TareaId", TareaId);
            builder.CloseComponent();
        }

        protected override async Task OnParametersSetAsync()
        {
            Tarea Tarea = new Tarea()
            {
                TareaId = TareaId
            };
            // Runs on every parameter change, so a new TareaId in the route replaces the attached
            // Tarea.
            Actividad.Tarea = Tarea;
        }

        /// <summary>
        /// One instance shared by reference with the form, so the form's edits land here.
        /// </summary>
        private Actividad Actividad = new Actividad();

        private async Task Crear()
        {
            // The form presets FechaInicio to today on create, so this fires only if the user
            // clears it; FechaFinal starts empty and must be picked.
            if (Actividad.FechaInicio == null  ) { string msgError = "Debe seleccionar una fecha inicial"; await mostrarMensajes.MostrarMensajeError(msgError); return; }
            if (Actividad.FechaFinal == null  ) { string msgError = "Debe seleccionar una fecha final"; await mostrarMensajes.MostrarMensajeError(msgError); return; }
            var respuestaHTTP = await repositorio.Post("api/Proyecto/Actividad", Actividad);
            if (respuestaHTTP.Error)
            {
                var mensajeError = await respuestaHTTP.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Actividad Asignada");
                navigationManager.NavigateTo("indice-etapas");
            }
        }


    }
}
