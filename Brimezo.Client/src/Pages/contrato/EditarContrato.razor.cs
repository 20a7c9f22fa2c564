/*
 * Loads a contract by the route's Guid, then renders the shared contract form in edit mode, bound
 * to the loaded object; its submit runs `Editar` to PUT the object back. `Contrato` stays null
 * until the GET succeeds, and that null keeps the page on its loading text. A 404 sends the user
 * to the index, while any other error only shows the server's message and leaves the page loading.
 */
namespace Brimezo.Client.Pages.contrato;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;

[Authorize(Roles = "admin")]
[Route("/editar-contrato/{ContratoId:guid}")]

public class EditarContrato : ComponentBase
{
    [Parameter] public Guid ContratoId { get; set; }

    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensaje { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    private Contrato? Contrato;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Contrato == null)
        {
            builder.AddContent(0, "Cargando...");
            return;
        }

        builder.OpenComponent<FormularioContrato>(1);
        builder.AddComponentParameter(2, "Contrato", Contrato);
        // `Editar` is wired up only once `Contrato` is non-null, which is why it can dereference
        // `Contrato` with the null-forgiving operator.
        builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
        builder.AddComponentParameter(4, "Es_EditarContrato", true);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var responseHttp = await repositorio.Get<Contrato>($"api/Contrato/{ContratoId}");

        if (responseHttp.Error)
        {
            if (responseHttp.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("indice-contratos", false);
            }
            else
            {
                var mensaje = await responseHttp.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensaje!);
            }
        }
        else
        {
            Contrato = responseHttp.Response;
        }
    }

    private async Task Editar()
    {
        // The PUT goes to the collection URL rather than one carrying the id, so the contract's
        // identity travels only in the request body.
        var responseHttp = await repositorio.Put<Contrato>("api/Contrato", Contrato!);

        if (responseHttp.Error)
        {
            var mensaje = await responseHttp.GetBody();
            await mostrarMensaje.MostrarMensajeError(mensaje!);
        }
        else
        {
            navigationManager.NavigateTo("indice-contratos", forceLoad: false);
        }
    }
}
