/*
 * Loads a stored client or supplier by its id, shows a shared edit form once it arrives, and sends
 * the edited record back to the server. OnInitializedAsync sets the Cliente field and the
 * ClienteOrProveedor flag, and BuildRenderTree passes both to the form. The form's valid submit
 * calls Editar, which puts the record and returns to the list on success. Until Cliente is set,
 * only a loading note is shown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using System.Net;

namespace Brimezo.Client.Pages.cliente
{

    [Authorize(Roles = "admin")]
    [Route("/editar-cliente/{ClienteId:guid}")]
    public class EditarCliente : ComponentBase
    {


        #region Injection
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] IRepositorio repositorio { get; set; }

        #endregion
        [Parameter] public Guid ClienteId { get; set; }
        private bool ClienteOrProveedor { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Cliente stays null after any failure other than 404, so the loading note remains
            // beneath the error message.
            if (Cliente == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }
            builder.OpenComponent<FormularioCliente>(1);
            builder.AddAttribute(2, "Cliente", Cliente);
            builder.AddAttribute(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            builder.AddAttribute(4, "Es_EditarCliente", true);
            builder.AddAttribute(5, "ClienteOrProveedor", ClienteOrProveedor);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var result = await repositorio.Get<ClienteActualizacionDTO>($"api/Cliente/Actualizar/{ClienteId}");
            if (result.Error)
            {
                // A missing record returns to the list, while any other failure shows the server's
                // response body as an error.
                if(result.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-clientes/true");

                }
                else
                {
                    await mostrarMensaje.MostrarMensajeError(await result.GetBody());
                }
            }
            else
            {
               
                var clienteActualizarDTO = result.Response;
                Direccion = clienteActualizarDTO.Direccion;
                Contacto = clienteActualizarDTO.Contacto;
                Cliente = clienteActualizarDTO.Cliente;
                // The flag is true only for ClienteProveedor.Cliente; any other value, such as a
                // supplier, gives false.
                if (Cliente.ClienteProveedor == ClienteProveedor.Cliente)
                {
                    ClienteOrProveedor = true;
                }
                else
                {
                    ClienteOrProveedor = false;
                }
            }
        }
        private async Task Editar()
        {
            // On error the user stays on this page with the form still showing, so the save can be
            // tried again.
            var result = await repositorio.Put($"api/Cliente", Cliente);
            if (result.Error)
            {
                await mostrarMensaje.MostrarMensajeError(await result.GetBody());
            }
            else
            {

                navigationManager.NavigateTo("indice-clientes/true");
            }
        }
        private List<Direccion> Direccion = new List<Direccion>();

        private List<Contacto> Contacto = new List<Contacto>();

        /// <summary>
        /// Starts as null, which BuildRenderTree uses to choose the loading note over the form.
        /// </summary>
        private Cliente Cliente;



    }
}
