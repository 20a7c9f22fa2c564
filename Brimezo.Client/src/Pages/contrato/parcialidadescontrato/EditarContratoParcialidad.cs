/*
 * Loads one instalment contract using the id in the route, hands it to the shared form, and sends
 * the edited record back with a PUT. The form mutates the loaded object in place, so Editar sends
 * the same instance that came from the server. A not-found response returns the user to the list.
 * Any other load error shows the message and leaves the page on its loading text, because Contrato
 * stays null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ordenes;
using System.Net;

namespace Brimezo.Client.Pages.contrato.parcialidadescontrato
{

    [Authorize(Roles = "admin")]
    [Route("/editar-contratoenparcialidades/{ContratoenParcialidadesId:guid}")]
    public class EditarContratoParcialidad : ComponentBase
    {
        [Parameter] public Guid ContratoenParcialidadesId { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Contrato == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioContratoParcialidad>(1);
            builder.AddComponentParameter(2, "Parcialidad", Contrato);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(Editar)));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var httpResponse = await repositorio.Get<ContratoenParcialidades>($"api/Contrato/ObtenerunaParcialidad/{ContratoenParcialidadesId}");

            if (httpResponse.Error)
            {
                // A 404 means no contract has this id, so the user goes back to the list without
                // an error message.
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-contratosenparcialidades");
                    return;
                }
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError);
            }
            else
            {
                Contrato = httpResponse.Response;
            }
        }

        private async Task Editar()
        {
            // The URL carries no id, so the server can identify the record only from the body,
            // which is the object loaded in OnInitializedAsync.
            var httpResponse = await repositorio.Put<ContratoenParcialidades>($"api/Contrato/EditarParcialidad", Contrato);

            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError);
            }
            else
            {
                // Unlike the create page, this path shows no success message before returning to
                // the list.
                navigationManager.NavigateTo("indice-contratosenparcialidades");
            }
        }

        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        private ContratoenParcialidades Contrato;

    }
}
