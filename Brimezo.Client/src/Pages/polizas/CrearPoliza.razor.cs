/*
 * Lets an administrator create a journal entry: the page holds one new PolizaContable, gives it a
 * fresh Guid when it initializes, and hands both that object and Crear to FormularioPoliza. Crear
 * runs on a valid submit and posts the object. On success it shows a confirmation and opens the
 * detail page for the same id; on failure it shows the response body as an error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.polizas
{
    [Authorize(Roles = "admin")]
    [Route("/crear-poliza")]
    public class CrearPoliza : ComponentBase
    {
        /// <summary>
        /// The same instance is passed to the form on every render, so the values the form edits
        /// are the ones Crear posts.
        /// </summary>
        PolizaContable PolizaContable = new PolizaContable();
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioPoliza>(0);
            builder.AddComponentParameter(1, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddComponentParameter(2, "PolizaContable", PolizaContable);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // The id is set on the client before posting, so Crear can navigate to the detail
            // route without reading anything back from the response.
            if (PolizaContable.PolizaContableId == Guid.Empty)
            {
                PolizaContable.PolizaContableId = Guid.NewGuid();
            }
        }

        private async Task Crear()
        {
            var httpResponse = await repositorio.Post<PolizaContable>("api/PolizaContable", PolizaContable);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Póliza Creada");
                // The detail URL reuses the Guid set in OnInitializedAsync, which is the id that
                // was sent in the posted body.
                navigationManager.NavigateTo($"/poliza-detalles/{PolizaContable.PolizaContableId}");
            }
        }
    }
}
