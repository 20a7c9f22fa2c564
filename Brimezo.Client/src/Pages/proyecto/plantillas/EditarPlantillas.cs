/*
 * Loads one project template by the id in the route, shows a loading text until the data arrives,
 * then hands the template and its two stage lists to FormularioPlantillas. OnInitializedAsync
 * fills PlantillaProyecto and both lists before the form is ever created, because the form is
 * rendered only once PlantillaProyecto is non-null. The form reports a valid submit back through
 * Editar, which sends the edited template with PUT and moves to the template index on success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.plantillas
{
    /// <summary>
    /// The guid route constraint lets only URLs whose last segment parses as a Guid reach this
    /// page, so PlantillaProyectoId always holds a parsed value.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/editar-plantillas/{PlantillaProyectoId:guid}")]
    public class EditarPlantillas : ComponentBase
    {
        [Inject]
        private IRepositorio repositorio { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private IJSRuntime JS { get; set; }

        [Parameter]
        public Guid PlantillaProyectoId { get; set; }
        private PlantillaProyecto PlantillaProyecto;
        List<Etapa> EtapaSeleccionadas = new List<Etapa>();
        List<Etapa> EtapaNoSeleccionadas = new List<Etapa>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PlantillaProyecto stays null both while loading and after a failed load that was not
            // a 404, so in that case the loading text remains on screen beside the error message.
            if (PlantillaProyecto == null)
            {
                builder.AddContent(0, "Cargando...");
            }
            else
            {
                builder.OpenComponent<FormularioPlantillas>(1);
                builder.AddComponentParameter(2, "PlantillaProyecto", PlantillaProyecto);
                // Editar runs when the form's own submit handler invokes this callback, which
                // happens only after the form has copied the chosen stages into PlantillaProyecto.
                builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
                builder.AddComponentParameter(4, "Es_EditarPlantilla", true);
                builder.AddComponentParameter(5, "EtapasSeleccionadas", EtapaSeleccionadas);
                builder.AddComponentParameter(6, "EtapasNoSeleccionadas", EtapaNoSeleccionadas);
                builder.CloseComponent();
            }
        }

        protected override async Task OnInitializedAsync()
        {
            var http = await repositorio.Get<PlantillaActualizacionDTO>($"api/Proyecto/Actualizar/{PlantillaProyectoId}");
            if (http.Error)
            {
                if (http.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("lista-producto");
                }
                else
                {
                    var mensajeError = await http.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                var dto = http.Response!;
                PlantillaProyecto = dto.PlantillaProyecto;
                EtapaSeleccionadas = dto.EtapaSeleccionadas;
                EtapaNoSeleccionadas = dto.EtapaNoSeleccionadas;
            }
        }

        private async Task Editar()
        {
            var http = await repositorio.Put<PlantillaProyecto>("api/Proyecto/PutPlantilla", PlantillaProyecto);
            if (http.Error)
            {
                var message = await http.GetBody();
                // On failure the page stays where it is, so the administrator keeps the edited
                // form and can save again.
                await mostrarMensajes.MostrarMensajeError(message);
            }
            else
            {
                navigationManager.NavigateTo("indice-plantillas");
            }
        }
    }
}
