/*
 * Lets staff pick a client and delete its configuration adjustments, either one concept at a time
 * or the whole configuration at once. Clients load on initialization, and choosing one in the
 * Select2 control calls CargarAjustesporCliente, which fetches that client's adjustments for the
 * markup to list. Both delete methods ask for a browser confirmation and send a DELETE. On failure
 * they show the server's error body; otherwise they reload the list for ClienteSeleccionado.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using System.Net.Http.Json;
namespace Brimezo.Client.Pages.configuraciones.consoladeadmin
{
    public partial class RemoverAjustes : ComponentBase
    {
        /// <summary>
        /// Null until a client is chosen. The markup renders the list only when it is non-null, and
        /// shows the delete-all button only when the list has at least one entry.
        /// </summary>
        public List<ConfiguracionAjustes> ListadeConfiguracionAjustes { get; set; }

        private List<Cliente> ListaClientes { get; set; }
        public Cliente ClienteSeleccionado { get; set; }
        /// <summary>
        /// The markup's loop assigns each item here as it renders, so after a render this holds the
        /// last listed adjustment, which the delete-all button passes on.
        /// </summary>
        public ConfiguracionAjustes ConfiguracionAjustesSeleccionado { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await CargarClientes();
        }

        private async Task CargarClientes()
        {
            var responseHTTP = await repositorio.Get<List<Brimezo.Shared.Models.ClienteModel.Cliente>>("api/Cliente");
            ListaClientes = responseHTTP.Response;
        }
        private async Task CargarAjustesporCliente(Cliente item)
        {
            ClienteSeleccionado = item;
            // A null selection stops before any request and clears the current list.
            if (item == null)
            {
                ListadeConfiguracionAjustes = null;
                return;
            }
            var responseHTTP = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola/{ClienteSeleccionado.ClienteId}");
            ListadeConfiguracionAjustes = responseHTTP.Response;
            // The delete links' handlers reach the page through child components, which only
            // re-render themselves; the page redraws its list here.
            StateHasChanged();
        }
        private async Task BorrarConfiguracion(ConfiguracionAjustes ajuste)
        {
           
            var Mensaje = "¿Desea borrar todas las configuraciones para este cliente:" + ClienteSeleccionado.Nombre + "?";
            var confirm = await JS.Confirm("Confirmar", Mensaje);
            if (confirm)
            {
                // Only the customer id is sent, so every configuration of the customer is targeted.
                // BorrarAjuste sends the configuration and concept ids so that only one entry is removed.
                var responseHTTP = await repositorio.Delete($"/api/Consola/{ClienteSeleccionado.ClienteId}");
                if (responseHTTP.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHTTP.GetBody());
                }
                else
                {
                    await CargarAjustesporCliente(ClienteSeleccionado);
                }
            }
        }
        private async Task BorrarAjuste(ConfiguracionAjustes ajuste)
        {

            var Mensaje = "¿Desea remover este ajuste:" + ajuste.Concepto.Descripcion + "?";
            var confirm = await JS.Confirm("Confirmar", Mensaje);
            if (confirm)
            {
                var responseHTTP = await repositorio.Delete($"/api/Consola/{ajuste.ConfiguraciondelSistemaId}/{ajuste.ConceptoId}");
                if (responseHTTP.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHTTP.GetBody());
                }
                else
                {
                    await CargarAjustesporCliente(ClienteSeleccionado);
                }
            }
        }
    }
}
