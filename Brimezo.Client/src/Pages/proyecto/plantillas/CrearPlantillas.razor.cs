/*
 * Loads the list of stages, shows a template form bound to one PlantillaProyecto, and posts that
 * object when the form submits validly. The form renders only after the stage list has arrived,
 * because MostrarFormulario is set last in OnInitializedAsync. Crear shows a server error with the
 * response body and keeps the user on the page. On success it confirms and moves to the template
 * index.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.plantillas {
    [Authorize(Roles = "admin")]
    [Route("/crear-plantillas")]
    public partial class CrearPlantillas {
        [Inject]
        private IJSRuntime JS { get; set; }
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }

        private bool MostrarFormulario { get; set; }

        private Brimezo.Shared.Models.Proyectos.PlantillaProyecto PlantillaProyecto = new PlantillaProyecto();
        /// <summary>
        /// Passed to the form as the stages not yet chosen; it starts empty and is replaced by the
        /// server's list.
        /// </summary>
        private List<Etapa> EtapaNoSeleccionadas = new List<Etapa>();

        protected override async Task OnInitializedAsync() {
            var resp = await repositorio.Get<List<Etapa>>("api/Proyecto/ListaEtapas");
            EtapaNoSeleccionadas = resp.Response;

            MostrarFormulario = true;
        }

        private async Task Crear() {
            var respuesta = await repositorio.Post<PlantillaProyecto>("api/Proyecto/CrearPlantillas", PlantillaProyecto);

            if (respuesta.Error) {
                var mensajeError = await respuesta.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else {
                await mostrarMensajes.MostrarMensajeExitoso("Plantilla Creada");
                navigationManager.NavigateTo("indice-plantillas");
            }
        }
    }
}
