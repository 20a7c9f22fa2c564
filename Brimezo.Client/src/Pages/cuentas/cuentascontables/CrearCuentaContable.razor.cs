/*
 * Shows an admin-only page that creates a CuentasContables record under the parent account given
 * in the route. It then hands that record to FormularioCuentasContables for editing.
 * OnParametersSetAsync sets the parent id, the next level and fixed defaults on one shared
 * instance, and the form's inputs write into that same instance. On a valid submit,
 * CrearCuentasContables posts it and either shows the server's error text or confirms and returns
 * to the index.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentascontables
{
    /// <summary>
    /// Both segments are route-constrained, so a URL whose id is not a GUID or whose level is not
    /// an integer never reaches this page.
    /// </summary>
    [Route("/crear-cuentascontables/{CuentasContablesId:guid}/{Nivel:int}")]
    [Authorize(Roles = "admin")]

    public class CrearCuentaContable : ComponentBase
    {
        [Parameter] public Guid CuentasContablesId { get; set; }
        [Parameter] public int Nivel { get; set; }//esto me sirve para cuando agregue una cuenta secundaria
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// This is the object the form binds to, and it is created once per page instance.
        /// </summary>
        CuentasContables CuentasContables = new CuentasContables();
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FormularioCuentasContables>(0);
            builder.AddComponentParameter(1, "CuentasContables", CuentasContables);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, CrearCuentasContables));
            // The title shows the route level, not the stored one: with Nivel 2 the title ends in
            // 2 but the saved account gets level 3.
            builder.AddComponentParameter(3, "Titulo", "Crear cuenta contable del nivel:" + Nivel.ToString());
            builder.CloseComponent();
        }

        /// <summary>
        /// This runs on every parameter change, so routing to another parent re-stamps the id and
        /// level while keeping whatever name and classification were already typed.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            CuentasContables.SubId = CuentasContablesId;
            CuentasContables.Nivel=Nivel + 1;
            CuentasContables.NiveldeCuenta = NiveldeCuenta.Titulo;

            CuentasContables.Es_requerido = true;
        }

        private async Task CrearCuentasContables()
        {
            var httpResponse = await repositorio.Post("api/CuentasContables/Contable", CuentasContables);
            // On failure the response body is shown as the message and the user stays on the form
            // with the data intact, so they can retry.
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Cuenta Contable Creada");
                navigationManager.NavigateTo("/indice-cuentascontables", forceLoad: false);
            }
        }

    }
}
