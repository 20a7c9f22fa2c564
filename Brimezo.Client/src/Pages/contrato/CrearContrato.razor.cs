/*
 * Renders a contract form bound to one `Contrato` instance and posts that instance on valid
 * submit. `OnInitializedAsync` sets the flag that swaps the loading text for the form. The form's
 * submit callback runs `Crear`, which either reports the server's error body or confirms success
 * and navigates back to the index.
 */
namespace Brimezo.Client.Pages.contrato;

using Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Repositorios;
using Brimezo.Shared.Models.Ordenes;

[Authorize(Roles = "admin")]
[Route("/crear-contratos")]
public class CrearContrato : ComponentBase
{
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    /// <summary>
    /// The same instance is handed to the form and later posted, so the request carries whatever
    /// this object holds at submit time.
    /// </summary>
    private Contrato Contrato = new Contrato();

    private bool MostrarFormulario;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (MostrarFormulario)
        {
            builder.OpenComponent<FormularioContrato>(0);
            builder.AddComponentParameter(1, "Contrato", Contrato);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.CloseComponent();
            return;
        }

        builder.AddContent(3, "Cargando...");
    }

    protected override async Task OnInitializedAsync()
    {
        MostrarFormulario = true;
    }

    private async Task Crear()
    {
        var responseCreateHttp =
            await repositorio.Post<Contrato>("api/Contrato", Contrato);

        if (responseCreateHttp.Error)
        {
            var mensaje = await responseCreateHttp.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje!);
        }
        else
        {
            // The success message is awaited before `NavigateTo` runs, so the message call
            // completes before the page is left.
            await mostrarMensajes.MostrarMensajeExitoso("Contrato Creado");
            navigationManager.NavigateTo("indice-contratos", forceLoad: false);
        }
    }
}
