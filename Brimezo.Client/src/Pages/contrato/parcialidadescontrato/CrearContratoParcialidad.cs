/*
 * Renders the shared instalment-contract form over a new, empty ContratoenParcialidades and posts
 * it once the form validates. The form writes every field straight into the Parcialidad instance
 * held here, so Crear sends whatever the user entered without copying anything. On success a
 * confirmation is shown and the browser moves to the contract list. On failure the server's
 * response body is shown and the page keeps the entered data.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.contrato.parcialidadescontrato
{
    [Authorize(Roles = "admin")]
    [Route("/crear-contratosparcialidad")]
    public class CrearContratoParcialidad : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (MostrarFormulario)
            {
                builder.OpenComponent<FormularioContratoParcialidad>(0);
                builder.AddComponentParameter(1, "Parcialidad", Parcialidad);
                // Crear is bound with this component as the receiver, so Blazor re-renders this
                // page after Crear completes.
                builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(Crear)));
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(3, "Cargando...");
            }
        }

        protected override Task OnInitializedAsync()
        {

            MostrarFormulario = true;
            return base.OnInitializedAsync();
        }

        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }


        /// <summary>
        /// This is the single instance the form edits by reference: its ValueChanged handlers
        /// mutate it, and Crear posts it unchanged.
        /// </summary>
        ContratoenParcialidades Parcialidad = new ContratoenParcialidades();
        private bool MostrarFormulario { get; set; }

        private async Task Crear()
        {

            var httpResponse = await repositorio.Post<ContratoenParcialidades>("api/Contrato/Parcialidad", Parcialidad);

            // On error the user stays on this page with the form still filled in, so the save can
            // be retried.
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Contrato Parcial Creado");
                navigationManager.NavigateTo("indice-contratosenparcialidades");
            }
        }


    }
}
