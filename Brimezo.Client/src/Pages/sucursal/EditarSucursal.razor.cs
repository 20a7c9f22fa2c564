/*
 * Shows an edit form for the one branch named by the route's Guid, which is fetched once when the
 * component initializes. Until that fetch succeeds, Sucursal stays null and only the loading text
 * is drawn. The form edits that same Sucursal instance, and a valid submit runs Editar, which PUTs
 * it back.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Nomina;
using System.Net;
using Microsoft.AspNetCore.Authorization;
namespace Brimezo.Client.Pages.sucursal;


[Authorize(Roles = "admin")]
[Route("/editar-sucursal/{SucursalId:guid}")]
public class EditarSucursal : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    private List<Direccion> Direccion = new();

    private List<Contacto> Contacto = new();

    private Sucursal Sucursal = null!;

    [Parameter]
    public Guid SucursalId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Any failed GET leaves Sucursal null, so after an error message the loading text stays on
        // screen.
        if (Sucursal == null)
        {
            builder.AddContent(0, "Cargando...");
            return;
        }

        // The sequence numbers are fixed literals so Blazor's render diff can match nodes between
        // renders.
        builder.OpenComponent<FormularioSucursal>(1);
        builder.AddComponentParameter(2, "Sucursal", Sucursal);
        // Binding the callback to this makes the component re-render after Editar finishes.
        builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
        builder.AddComponentParameter(4, "Es_EditarSucursal", true);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var httpResponse = await repositorio.Get<Sucursal>($"api/Sucursal/Actualizar/{SucursalId}");
        if (httpResponse.Error)
        {
            // Only a 404 redirects; every other status shows the response body instead.
            if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("indice-sucursal");
            }
            else
            {
                var message = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(message);
            }
        }
        else
        {
            // The assignment takes effect on the render that follows OnInitializedAsync, replacing
            // the loading text with the form.
            Sucursal = httpResponse.Response!;
        }
    }

    private async Task Editar()
    {
        var httpResponse = await repositorio.Put("api/Sucursal", Sucursal);
        if (httpResponse.Error)
        {
            var message = await httpResponse.GetBody();
            await mostrarMensaje.MostrarMensajeError(message);
            // Returning here keeps the user on the form with their edits intact.
            return;
        }

        navigationManager.NavigateTo("indice-sucursal");
    }
}
