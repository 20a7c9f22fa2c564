/*
 * Code-behind for an admin-only page that shows customers or suppliers in a table, with the
 * heading chosen by the ClienteBool route value. Deleting a row first asks for confirmation
 * through a JS dialog, then sends a DELETE to the client API, and on success tells the table
 * component to refresh. The two create buttons navigate to the creation page with true for a
 * customer or false for a supplier.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Client.Pages.cliente;

[Authorize(Roles = "admin")]
[Route("/indice-clientes/{ClienteBool:bool}")]
public partial class Indice_Clientes
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;
    [Parameter]
    public bool ClienteBool { get; set; }
    private bool ClienteOrProveedor { get; set; }
    public List<Cliente> ListaClientes { get; set; } = default!;
    private BrimezoBlazor.Componentes.Tabla.TablaDiseño<Cliente> TablaCliente { get; set; } = default!;

    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }
    private async Task Cargar()
    {
        var respuesta = await repositorio.Get<List<Cliente>>("api/Cliente");
        if (!respuesta.Error)
        {
            // Suppliers on one list; customers, and converted leads not yet classified (Ninguno), on the other.
            ListaClientes = respuesta.Response.Where(x => (x.ClienteProveedor == ClienteProveedor.Proveedor) != ClienteBool).ToList();
        }
    }
    
    private async Task BorrarCliente(Cliente Cliente)
    {
        var pregunta = "¿Desea borrar este cliente:" + Cliente.Nombre + "?";
        var borrar = await JS.Confirm("Confirmar", pregunta, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
        if (borrar)
        {
            var responseHttp = await repositorio.Delete($"/api/Cliente/{Cliente.ClienteId}");

            // Every error response gets the same message about related addresses and contacts,
            // whatever the server reported.
            if (responseHttp.Error)
            {
                await mostrarMensajes.MostrarMensajeError("Si desea borrar este cliente, primero elimine sus direcciones y contactos relacionados!!", null);
            }
            else
            {
                await Cargar();
                await TablaCliente.RefrescarAlBorrar();
            }


        }
    }

    private async Task Cliente()
    {
        ClienteOrProveedor = true;
        // Interpolating the bool gives crear-clientes/True here, and crear-clientes/False in
        // Proveedor.
        navigationManager.NavigateTo($"crear-clientes/{ClienteOrProveedor}", forceLoad: false, replace: false);
    }
    private async Task Proveedor()
    {
        ClienteOrProveedor = false;
        navigationManager.NavigateTo($"crear-clientes/{ClienteOrProveedor}", forceLoad: false, replace: false);
    }
}
