/*
 * Shows a form for a new entry movement and posts it when the form passes validation. On failure
 * the server's response body is shown as an error. On success a confirmation appears and the app
 * returns to entry creation.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.polizas.movimientos
{
    [Authorize(Roles = "admin")]
    [Route("/crear-movimientopoliza")]
    public class CrearMovimientoPoliza : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The form edits this same instance, and Crear posts it, so whatever the user entered is
        /// what gets sent.
        /// </summary>
        MovimientoPoliza MovimientoPoliza = new MovimientoPoliza();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioMovimientoPoliza>(0);
            // Crear runs only after the form reports a valid submit.
            builder.AddAttribute(1, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddAttribute(2, "MovimientoPoliza", MovimientoPoliza);
            builder.CloseComponent();
        }

        private async Task Crear()
        {
            var responseHttp = await repositorio.Post<MovimientoPoliza>("api/PolizaContable/Movimiento", MovimientoPoliza);

            if (responseHttp.Error)
            {
                // The server's response body is used directly as the error text.
                await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Movimiento Creado");
                // This relative route resolves against the base URI and leads back to the
                // entry-creation page.
                navigationManager.NavigateTo("crear-poliza");
            }
        }
    }
}
