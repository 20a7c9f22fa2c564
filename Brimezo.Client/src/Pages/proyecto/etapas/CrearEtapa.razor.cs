/*
 * Admin-only page that creates a new stage. It hands an empty Etapa to FormularioEtapa, and when
 * the form reports a valid submit, Crear posts that same object to the API. On error it shows the
 * server's response text; on success it confirms and moves to the stage index.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using Microsoft.AspNetCore.Authorization;

namespace Brimezo.Client.Pages.proyecto.etapas
{
    [Route("/crear-etapas")]
    [Authorize(Roles = "admin")]
    public class CrearEtapa : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// One instance is shared with the form, so the values the user types into it are exactly
        /// the ones Crear posts.
        /// </summary>
        private Etapa Etapa = new Etapa();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioEtapa>(0);
            builder.AddComponentParameter(1, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddComponentParameter(2, "Etapa", Etapa);
            builder.CloseComponent();
        }

        private async Task Crear()
        {
            
            var httpResponse = await repositorio.Post<Etapa>("api/Proyecto/Etapa", Etapa);
            if (httpResponse.Error)
            {
                var mensajeerror = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeerror);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Etapa Creada");
                navigationManager.NavigateTo("indice-etapas");
            }
        }

    }
}
