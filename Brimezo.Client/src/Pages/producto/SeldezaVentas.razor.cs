/*
 * Draws a placeholder paragraph and, after the first render only, leaves the Blazor app for a
 * static page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.Pages.producto;

[Authorize]
[Route("/seldeza-ventas")]
public class SeldezaVentas : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<p>Abriendo el cotizador de Seldeza…</p>");
    }

    [Inject] private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = null!;

    protected override void OnAfterRender(bool firstRender)
    {
        // Checking firstRender keeps any later re-render from starting the same navigation again.
        if (firstRender)
        {
            Navigation.NavigateTo("/seldeza/index.html", true);
        }
    }
}
