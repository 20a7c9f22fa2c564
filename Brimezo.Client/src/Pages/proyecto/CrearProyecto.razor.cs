/*
 * Admin-only page that creates a project. It renders FormularioProyecto bound to a new Proyecto,
 * gives the model an id on first initialization, and passes Crear as the form's OnValidSubmit
 * callback. Crear checks that both dates are set and posts the model to the server. It then either
 * shows the server's error text or confirms and moves to the project list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto
{
    [Route("/crear-proyectos")]
    [Authorize(Roles = "admin")]
    public class CrearProyecto : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Created once per component instance; the same object is passed to the form and later
        /// posted by Crear.
        /// </summary>
        private Brimezo.Shared.Models.Proyectos.Proyecto Proyecto = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioProyecto>(0);
            builder.AddComponentParameter(1, "Proyecto", Proyecto);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Si el proyectoId es vacío, lo creamos
            if (Proyecto.ProyectoId == Guid.Empty)
            {
                // Runs only while the id is still Guid.Empty, so an id already on the model is
                // kept and the client sets the id before posting.
                Proyecto.ProyectoId = Guid.NewGuid();  // Generar un nuevo Guid
            }
        }


        async Task Crear()
        {
            // Validación de fechas
            if (!Proyecto.FechaInicio.HasValue)
            {
                string mensaje = "Debe seleccionar una fecha inicial";
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }

            if (!Proyecto.FechaFinal.HasValue)
            {
                string mensaje = "Debe seleccionar una fecha final";
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }

            // Enviar el proyecto a la API
            var httpResponse = await repositorio.Post<Brimezo.Shared.Models.Proyectos.Proyecto>("api/Proyecto/CrearProyecto", Proyecto);

            // Manejo de errores o éxito
            if (httpResponse.Error)
            {
                // On failure the response body is shown as the error text, and the page stays open
                // with the model intact so the user can resubmit.
                var mensaje = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Proyecto Creado");
                navigationManager.NavigateTo("/proyectos-lista");
            }
        }
        
    }
}
