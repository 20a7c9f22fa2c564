/*
 * Admin-only page that posts a new Concepto edited through FormularioConcepto. On success it
 * reports the creation and returns to the concept index; on failure it shows the server's response
 * body as the error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Configuraciones;
namespace Brimezo.Client.Pages.concepto
{
    [Authorize(Roles = "admin")]
    public partial class CrearConcepto : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts empty and is filled through the form's bindings before Crear runs on a valid
        /// submit.
        /// </summary>
        private Concepto Concepto = new Concepto();
        private async Task Crear()
        {
            var repuesta = await repositorio.Post<Concepto>("api/Concepto", Concepto);
            if (repuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await repuesta.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Concepto Creado");
                navigationManager.NavigateTo("indice-concepto");
            }
        }
    }
}
