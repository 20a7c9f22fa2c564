/*
 * Lets administrators create a tax record: the shared form calls Crear on valid submit, and Crear
 * posts the bound Impuesto to the API. On failure the response body is shown as an error and the
 * page stays open; on success a message is shown and the browser moves to the tax list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.impuesto
{
    [Authorize(Roles = "admin")]
    [Route("/crear-impuestos")]
    public partial class CrearImpuesto : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The form edits this instance in place, so Crear sends whatever the user entered.
        /// </summary>
        private Impuesto Impuesto = new Impuesto();

        private async Task Crear()
        {
            var respuesta = await repositorio.Post("api/Impuesto", Impuesto);

            if (respuesta.Error)
            {
                var mensajeError = await respuesta.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso($"Impuesto Creado");
                navigationManager.NavigateTo("indice-impuesto");
            }
        }
    }

}
