/*
 * Shows "Cargando..." until the category list has loaded, then renders FormularioTipodeProducto
 * bound to a new TipodeProducto together with the categories to choose from. Submitting posts that
 * object to the API; on success a message is shown and the app navigates to the index page, and on
 * failure the server's error body is shown and the form stays as it is.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.configuraciones;

/// <summary>
/// Reachable by users in either the "admin" or the "adminHotel" role.
/// </summary>
[Authorize(Roles = "admin,adminHotel")]
[Route("/crear-tipodeproducto")]
public class CrearTipodeProducto : ComponentBase
{
    /// <summary>
    /// The form edits this instance in place, and Crear posts the same instance.
    /// </summary>
    private TipodeProducto TipodeProducto = new TipodeProducto();
    List<Categoria> CategoriaNoSeleccionados = new List<Categoria>();

    [Inject] private IRepositorio repositorio { get; set; } = null!;

    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;

    [Inject] private NavigationManager navigationManager { get; set; } = null!;

    /// <summary>
    /// False until OnInitializedAsync finishes, so the first render shows only the loading text.
    /// </summary>
    private bool MostrarFormulario { get; set; } = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (MostrarFormulario)
        {
            builder.OpenComponent<FormularioTipodeProducto>(0);
            builder.AddComponentParameter(1, "TipodeProducto", TipodeProducto);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, Crear));
            builder.AddComponentParameter(3, "CategoriaNoSeleccionados", CategoriaNoSeleccionados);
            builder.CloseComponent();
            return;
        }

        builder.AddContent(4, "Cargando...");
    }

    protected override async Task OnInitializedAsync()
    {
        var responseHttpCategoria = await repositorio.Get<List<Categoria>>("api/Categoria");
        if (responseHttpCategoria.Error)
        {
            var mensajeError = await responseHttpCategoria.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError!);
            return;
        }
        CategoriaNoSeleccionados = responseHttpCategoria.Response ?? new List<Categoria>();
        // Set after the request returns, which makes the next render swap the loading text for the
        // form.
        MostrarFormulario = true;
    }


    private async Task Crear()
    {
        var respuesta = await repositorio.Post<TipodeProducto>("api/TipodeProducto", TipodeProducto);
        if (respuesta.Error)
        {
            var mensajeError = await respuesta.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError!);
        }
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Tipo de Producto Creado");
            // The relative path is resolved against the app's base URI.
            navigationManager.NavigateTo("indice-tipodeproducto", false);
        }
    }
}
