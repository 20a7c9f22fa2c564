/*
 * Loads a DTO by the route's guid that bundles a product type with its selected and unselected
 * categories, and gives all three to FormularioTipodeProducto for editing. Until a load succeeds,
 * TipodeProducto is null and only "Cargando..." renders; a 404 goes back to the index page and any
 * other error shows the response body. Submitting sends the edited object with PUT; on success it
 * navigates back without a message, and on failure it shows the error body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using System.Net;

namespace Brimezo.Client.Pages.configuraciones;

[Authorize(Roles = "admin,adminHotel")]
[Route("/editar-tipodeproducto/{TipodeProductoId:guid}")]
public class EditarTipodeProducto : ComponentBase
{
    /// <summary>
    /// Bound from the route; the :guid constraint means URLs whose segment is not a guid never
    /// reach this page.
    /// </summary>
    [Parameter] public Guid TipodeProductoId { get; set; }
    List<Categoria> CategoriaSeleccionados = new List<Categoria>();
    List<Categoria> CategoriaNoSeleccionados = new List<Categoria>();
    /// <summary>
    /// Null also means "not loaded", and BuildRenderTree checks it to pick between the loading text
    /// and the form.
    /// </summary>
    private TipodeProducto? TipodeProducto;
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensaje { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (TipodeProducto is null)
        {
            builder.AddContent(0, "Cargando...");
            return;
        }

        builder.OpenComponent<FormularioTipodeProducto>(1);
        builder.AddComponentParameter(2, "TipodeProducto", TipodeProducto);
        // Created with this as receiver, so the component re-renders after Editar completes.
        builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
        builder.AddComponentParameter(4, "CategoriaNoSeleccionados", CategoriaNoSeleccionados);
        builder.AddComponentParameter(5, "CategoriaSeleccionados", CategoriaSeleccionados);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The DTO endpoint returns the product type and both category lists in one response, so
        // the form gets all of them at once.
        var responseHttp = await repositorio.Get<TipodeProductoActualizacionDTO>($"api/TipodeProducto/Actualizar/{TipodeProductoId}");
        if (responseHttp.Error)
        {

            if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("indice-tipodeproducto", false);
            }
            else
            {
                var mensajeError = await responseHttp.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError!);
            }

        }
        else
        {
            // Assumes a successful response carries a body; all three fields are set together
            // before the next render.
            var modelo = responseHttp.Response;
            CategoriaNoSeleccionados = modelo!.CategoriaNoSeleccionados;
            CategoriaSeleccionados = modelo!.CategoriaSeleccionados;
            TipodeProducto = modelo.TipodeProducto;
        }

    }

    private async Task Editar()
    {
        // TipodeProducto is non-null here because the form, and so its submit callback, only
        // renders after a successful load; the instance sent is the one the form has edited.
        var responseHttp = await repositorio.Put<TipodeProducto>("api/TipodeProducto", TipodeProducto!);

        if (responseHttp.Error)
        {
            var mensajeError = await responseHttp.GetBody();
            await mostrarMensaje.MostrarMensajeError(mensajeError!);
        }
        else
        {
            navigationManager.NavigateTo("indice-tipodeproducto", false);
        }
    }
}
