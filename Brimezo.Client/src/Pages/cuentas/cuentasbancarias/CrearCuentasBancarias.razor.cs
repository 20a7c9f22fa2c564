/*
 * Renders a form for a new bank account and, on valid submit, checks that a bank, ledger account
 * and currency are set before posting the record to the server. The component owns one
 * CuentasBancarias instance, hands it to FormularioCuentasBancarias as a parameter, and the submit
 * callback posts that same instance. On success it moves to the bank index; any failure leaves the
 * user on the form.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentasbancarias
{
    [Authorize(Roles = "admin")]
    [Route("/cuentas-bancarias")]
    public class CrearCuentaBancaria : ComponentBase
    {
        [Inject] IJSRuntime JS { get; set; }
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject] IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts with non-null placeholder objects labelled "Seleccionar", so the null checks
        /// below fail only if something replaces one of them with null.
        /// </summary>
        private CuentasBancarias CuentasBancarias = new CuentasBancarias()
        {
            CuentasContables = new CuentasContables(),
            Bancos = new Bancos() { Nombre = "Seleccionar" },
            Moneda = new Brimezo.Shared.Models.Sat.Moneda() { NombreMoneda = "Seleccionar" }
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioCuentasBancarias>(0);
            builder.AddComponentParameter(1, "CuentasBancarias", CuentasBancarias);
            // Binds CrearCuentasBancarias to this component, so the form's valid-submit event runs
            // it and this component re-renders afterwards.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, CrearCuentasBancarias));
            builder.CloseComponent();
        }

        private async Task CrearCuentasBancarias()
        {
            // Each failed check overwrites this code, so only the last failure is kept. Every
            // failure still shows its own message, and any nonzero value skips the post.
            int accionRealizar = 0;

            if (CuentasBancarias.Bancos == null)
            {
                await mostrarMensajes.MostrarMensajeError("Debes seleccionar un banco");
                accionRealizar = 1;
            }
            
            if (CuentasBancarias.CuentasContables == null)
            {
                await mostrarMensajes.MostrarMensajeError("Debes seleccionar una cuenta contable");
                accionRealizar = 2;
            }

            if (CuentasBancarias.Moneda == null)
            {
                await mostrarMensajes.MostrarMensajeError("Debes seleccionar un tipo de moneda");
                accionRealizar = 3;
            }
           
            if(accionRealizar  == 0)
            {
                var resultado = await repositorio.Post<CuentasBancarias>("api/CuentasBancarias", CuentasBancarias);
                if(resultado.Error)
                {
                    // On error, the response body itself becomes the message shown to the user.
                    var mensajeError = await resultado.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Cuenta Bancaria Creada");
                    // Passing false makes this a client-side navigation instead of a forced full
                    // page reload.
                    navigationManager.NavigateTo("/indice-bancos", false);
                }
            }
        }
    }
}
