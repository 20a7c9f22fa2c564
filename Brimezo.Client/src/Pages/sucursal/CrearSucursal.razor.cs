/*
 * Posts the page's Sucursal to api/Sucursal, then shows either the server's error body or a
 * success message followed by navigation to indice-sucursal.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.sucursal;

public partial class CrearSucursal
{
    private async Task Crear()
    {
        // Sends the same instance that was passed to the form, not a copy.
        var respHTTP = await repositorio.Post<Brimezo.Shared.Models.Nomina.Sucursal>("api/Sucursal", Sucursal);
        if (respHTTP.Error)
        {
            var mensajeError = await respHTTP.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError!);
        }
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Sucursal Creada");
            // Navigation runs only on success and only after the message call completes, so a
            // failed post leaves the user on the form.
            navigationManager.NavigateTo("indice-sucursal");
        }
    }

    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private NavigationManager navigationManager {  get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    private Brimezo.Shared.Models.Nomina.Sucursal Sucursal { get; set; } = new Brimezo.Shared.Models.Nomina.Sucursal();
}
