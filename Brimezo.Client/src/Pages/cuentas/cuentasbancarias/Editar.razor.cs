/*
 * Lets an admin edit a bank account loaded by the route id, building the shared bank-account form
 * in code. OnInitializedAsync fetches the account and swaps it in for the placeholder object. If
 * the account is not found it returns to the list, and on other errors it shows the server's
 * message. The form's valid submit calls Editar, which PUTs the same object the form edited and
 * returns to the list on success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CuentasparaBancos;
using System.Net;

namespace Brimezo.Client.Pages.cuentas.cuentasbancarias
{
    /// <summary>
    /// The route's guid constraint means only URLs with a valid GUID reach this page, so
    /// CuentasBancariasId is always parsed.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/editar-cuentasbancarias/{CuentasBancariasId:guid}")]
    public class EditarCuentaBancaria : ComponentBase
    {
        //inyectables
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        [Parameter] public Guid CuentasBancariasId { get; set; }

        /// <summary>
        /// Placeholder with its nested objects set, so the form can render and bind before the
        /// fetch completes; the Seleccionar names stand until the loaded account replaces this
        /// object.
        /// </summary>
        CuentasBancarias CuentasBancarias = new CuentasBancarias
        {
            CuentasContables = new CuentasContables(),
            Bancos= new Bancos { Nombre = "Seleccionar" },
            Moneda= new Brimezo.Shared.Models.Sat.Moneda { NombreMoneda = "Seleccionar" }
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (CuentasBancarias == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }
            builder.OpenComponent<FormularioCuentasBancarias>(1);
            builder.AddComponentParameter(2, "CuentasBancarias", CuentasBancarias);
            // Passing this as the receiver makes the component re-render after Editar finishes.
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var getCuentaBancaria = await repositorio.Get<CuentasBancarias>($"api/CuentasBancarias/{CuentasBancariasId}");
            if (getCuentaBancaria.Error)
            {
                if (getCuentaBancaria.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-cuentasbancarias");
                }
                else
                {
                    // Other failures leave the placeholder in the form and show the response body.
                    var mensajeError = await getCuentaBancaria.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                CuentasBancarias = getCuentaBancaria.Response!;

            }
        }

        private async Task Editar()
        {
            var httpResponse = await repositorio.Put("api/CuentasBancarias", CuentasBancarias);
            // On failure the user stays on the page with their edits intact.
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError);
            }
            else
            {
                navigationManager.NavigateTo("indice-cuentasbancarias");
            }
        }


    }
}
