/*
 * Renders the product form in create mode for a new Producto. Crear posts it to api/Producto;
 * on success the user goes back to the product list, on failure the server's message is shown
 * and the form stays.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.producto;


[Authorize(Roles = "admin")]
[Route("/crear-producto")]
public class CrearProducto : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensaje { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    private Producto Producto = new Producto();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FormularioProducto>(0);
        builder.AddComponentParameter(1, "Producto", Producto);
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
        builder.CloseComponent();
    }

    private async Task Crear()
    {
        var httpResponse = await repositorio.Post<Producto, Guid>("api/Producto", Producto);
        if (httpResponse.Error)
        {
            var mensajeError = await httpResponse.GetBody();
            await mostrarMensaje.MostrarMensajeError(mensajeError!);
        }
        else
        {
            navigationManager.NavigateTo("lista-producto");
        }
    }
}
