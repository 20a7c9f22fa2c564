/*
 * Loads one page of instalment contracts from the server API into the list the table binds to, and
 * reads the total page count from a response header for the paginator. Choosing a page records it
 * and reloads that page. Deleting asks for confirmation through a JS dialog and calls the delete
 * endpoint, then shows the server's error body on failure or reloads on success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Brimezo.Client.Pages.contrato.parcialidadescontrato
{
    [Authorize(Roles = "admin")]

    public partial class Indice_ContratoParcialidad
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Stays null until the first successful load.
        /// </summary>
        public List<ContratoenParcialidades> ListaContrato { get; set; }
        private int paginaActual = 1;
        private int paginasTotales;

        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// When the response reports an error, ListaContrato and paginasTotales keep their previous
        /// values and no message is shown.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            var response = await repositorio.Get<List<ContratoenParcialidades>>($"api/Contrato/ObtenerParcialidades?pagina={pagina}");

            if (!response.Error)
            {
                ListaContrato = response.Response;
                var cantidadTotalPorRegistro = response.HttpResponseMessage.Headers.GetValues("conteo").FirstOrDefault();
                // GetValues throws when the totalPaginas header is absent, and int.Parse throws
                // when its first value is not an integer.
                paginasTotales = int.Parse(response.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());

            }
        }
        private async Task paginaSeleccionada(int pagina)
        {
            // Set before loading so the paginator marks the chosen page.
            paginaActual = pagina;
            await Cargar(pagina);
        }

        private async Task BorrarContrato(ContratoenParcialidades contrato)
        {
            var mensaje = "¿Desea borrar este Contrato: " + contrato.Nombre + "?";
            var confirm = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            if (confirm)
            {
                var responseHttp = await repositorio.Delete($"/api/Contrato/ContratoParcialidadRemove/{contrato.ContratoenParcialidadesId}");
                if (responseHttp.Error)
                {
                    var mensajeError = await responseHttp.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    // Reloads the first page so the list reflects the removal.
                    paginaActual = 1;
                    await Cargar();
                }
            }
        }
    }
}
