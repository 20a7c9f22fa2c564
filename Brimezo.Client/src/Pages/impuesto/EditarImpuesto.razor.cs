/*
 * Loads one tax record by the Guid in the route, lets administrators change it in the shared form,
 * and puts it back to the API. OnInitializedAsync must fill Impuesto before the form appears;
 * until then the markup shows a loading text. A missing record sends the user back to the tax
 * list, while other load errors only show a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using System.Net;

namespace Brimezo.Client.Pages.impuesto
{
    [Authorize(Roles = "admin")]
    [Route("/editar-impuesto/{ImpuestoId:guid}")]
    public partial class EditarImpuesto : ComponentBase
    {


        [Inject] private NavigationManager? navigationManager { get; set; }
        [Inject] IMostrarMensaje? mostrarMensaje { get; set; }
        [Inject] private IRepositorio? repositorio { get; set; }
        [Parameter] public Guid ImpuestoId { get; set; }
        /// <summary>
        /// Stays null after a failed load, so the page keeps showing the loading text.
        /// </summary>
        private Impuesto? Impuesto;

        protected override async Task OnInitializedAsync()
        {
            var respuestaHTTP = await repositorio!.Get<Impuesto>($"api/Impuesto/{ImpuestoId}");

            if (respuestaHTTP.Error)
            {
                // A 404 sends the user back to the list instead of showing an error.
                if (respuestaHTTP.HttpResponseMessage!.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager!.NavigateTo("indice-impuesto");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensaje!.MostrarMensajeError(mensajeError!);
                }
            }
            else
            {
                Impuesto = respuestaHTTP.Response;
            }
        }

        private async Task Editar()
        {
            // Sends the whole edited object. On failure the page stays open with the user's
            // changes for another try; on success no message is shown, unlike on creation.
            var respuesta = await repositorio!.Put("api/Impuesto", Impuesto);
            if (respuesta.Error)
            {
                var mensajeError = await respuesta.GetBody();
                await mostrarMensaje!.MostrarMensajeError(mensajeError!);
            }
            else
            {
                navigationManager!.NavigateTo("indice-impuesto");
            }
        }
    }
}
