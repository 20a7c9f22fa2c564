/*
 * Admin page for composing an e-mail. It renders FormularioCorreo around a single Correo instance
 * and hands it Enviar as the submit callback. Enviar posts that instance to api/Correo. On failure
 * it shows the response body and leaves the user on the form; on success it shows a confirmation
 * and moves to the mail list.
 */
using Humanizer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Correos;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.email
{
    [Authorize(Roles = "admin")]
    [Route("/crear-correo")]
    public class CrearCorreo : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }

        [Inject] private IRepositorio repositorio { get; set; }


        /// <summary>
        /// Created once per page instance. Enviar posts this same object, so after a failed send
        /// the entered values remain for another try.
        /// </summary>
        private Correo Correo = new Correo();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioCorreo>(0);
            builder.AddComponentParameter(1, "OnValidSubmit", EventCallback.Factory.Create(this, Enviar));
            builder.AddComponentParameter(2, "Correo", Correo);
            builder.CloseComponent();
        }

        private async Task Enviar()
        {


          

            var http = await repositorio.Post<Correo>($"api/Correo", Correo);
            if (http.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await http.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Correo Enviado");
                navigationManager.NavigateTo("indice-correo", forceLoad: false, replace: false);
            }

            
        }

    }

}
