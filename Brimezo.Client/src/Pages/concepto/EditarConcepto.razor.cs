/*
 * Admin-only page that loads one Concepto by the ConceptoId in the route, lets FormularioConcepto
 * edit it, and PUTs it back. A missing concept sends the user to the index, and other load errors
 * show the server's message. A successful save returns to the index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Configuraciones;
using System.Net;
namespace Brimezo.Client.Pages.concepto
{
    [Authorize(Roles = "admin")]
    public partial class EditarConcepto : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        /// <summary>
        /// Stays null until the load succeeds. While it is null the markup shows a loading text
        /// instead of the form, so Editar only runs on a loaded concept.
        /// </summary>
        private Concepto? Concepto;
        [Parameter] public Guid ConceptoId { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override async Task OnInitializedAsync()
        {
            var responseHttp = await repositorio.Get<Concepto>($"api/Concepto/{ConceptoId}");
            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-concepto");
                }
                else
                {
                    var messageError = await responseHttp.GetBody();
                    await mostrarMensaje.MostrarMensajeError(messageError);
                }
            }
            else
            {
                Concepto = responseHttp.Response;
            }
        }

        private async Task Editar()
        {
            // The URL carries no id, so the concept to update is identified only by the body that
            // is sent.
            var httpResponse = await repositorio.Put("api/Concepto", Concepto);
            if (httpResponse.Error)
            {
                var messageError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(messageError);
            }
            else
            {
                navigationManager.NavigateTo("indice-concepto");
            }
        }
    }
}
