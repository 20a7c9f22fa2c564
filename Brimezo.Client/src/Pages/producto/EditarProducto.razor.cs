/*
 * Fetches the product identified by the route Guid together with its selected categories, then
 * renders a back link and a product form in edit mode. OnInitializedAsync fills Producto and
 * CategoriaSeleccionados. BuildRenderTree shows only the loading text until Producto is set.
 * Editar submits that same Producto field, and both Editar and Regresar leave through
 * NavegarARetorno using the returnUrl captured at startup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.DTOs;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.producto;


[Authorize(Roles = "admin")]
[Route("/editar-producto/{ProductoId:guid}")]
public class EditarProducto : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensaje { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;
    [Parameter] public Guid ProductoId { get; set; }
    /// <summary>
    /// Read once from the query string during initialization, and may be null. NavegarARetorno then
    /// gets "lista-producto" as its fallback.
    /// </summary>
    private string? returnUrl;

    /// <summary>
    /// Stays null if loading fails, so the page keeps showing the loading text after a non-404
    /// error.
    /// </summary>
    private Producto? Producto = null;
    /// <summary>
    /// Starts empty so the form is never handed null, and is replaced by the server's list once
    /// loading succeeds.
    /// </summary>
    private List<Categoria> CategoriaSeleccionados = new List<Categoria>();

    /// <summary>
    /// The sequence numbers 0 to 19 identify each position for render diffing. Keep them constant
    /// and unique when adding or moving elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Producto is null)
        {
            builder.AddContent(0, "Cargando...");
            return;
        }

        builder.OpenComponent<Enlace>(1);
        builder.AddComponentParameter(2, "Class", "btn btn-sm btn-falcon-default mb-3");
        builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Regresar));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Icono>(5);
            contenido.AddComponentParameter(6, "Class", "fas fa-arrow-left");
            contenido.AddComponentParameter(7, "data-fa-transform", "shrink-3 down-2");
            contenido.CloseComponent();
            contenido.AddMarkupContent(8, "\n        ");
            contenido.OpenComponent<Texto>(9);
            contenido.AddComponentParameter(10, "Typo", Typo.normal);
            contenido.AddComponentParameter(11, "Class", "d-none d-sm-inline-block ml-1");
            contenido.AddAttribute(12, "ChildContent", (RenderFragment)(texto =>
            {
                texto.AddContent(13, "Regresar");
            }));
            contenido.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n    ");
        builder.OpenComponent<FormularioProducto>(15);
        // Editar sends this same Producto field, so the saved values are whatever it holds when
        // the form submits.
        builder.AddComponentParameter(16, "Producto", Producto);
        builder.AddComponentParameter(17, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
        builder.AddComponentParameter(18, "Es_EditarProducto", true);
        builder.AddComponentParameter(19, "CategoriaSeleccionados", CategoriaSeleccionados);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Captured before the request, so it is already set when the user saves or goes back.
        returnUrl = navigationManager.ObtenerParametroQuery("returnUrl");
        var httpResponse = await repositorio.Get<ProductoActualizacionDTO>($"api/Producto/Actualizar/{ProductoId}");
        if (httpResponse.Error)
        {
            // A 404 sends the user to the list instead of showing a message.
            if (httpResponse.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("lista-producto");
            }
            else
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError!);
            }
        }
        else
        {
            var productoActualizacion = httpResponse.Response;
            // Response is assumed non-null whenever Error is false.
            Producto = productoActualizacion!.Producto;
            CategoriaSeleccionados =  productoActualizacion.CategoriaSeleccionados;
        }
    }

    private async Task Editar()
    {
        var httpResponse = await repositorio.Put<Producto>("api/Producto", Producto);
        // On failure, the server's body text is shown and the user stays on the form.
        if (httpResponse.Error)
        {
            var mensajeError = await httpResponse.GetBody();
            await mostrarMensaje.MostrarMensajeError(mensajeError!);
        }
        else
        {
            navigationManager.NavegarARetorno(returnUrl, "lista-producto");
        }
    }

    private void Regresar()
    {
        navigationManager.NavegarARetorno(returnUrl, "lista-producto");
    }
}
