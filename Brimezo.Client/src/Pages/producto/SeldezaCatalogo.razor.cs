/*
 * Renders a single placeholder paragraph, then hands the browser to a static page once that
 * paragraph has been drawn.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.Pages.producto;

[Authorize]
[Route("/seldeza-catalogo")]
public class SeldezaCatalogo : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<p>Abriendo el catálogo de Seldeza…</p>");
    }

    [Inject] private Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = null!;

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Passing true forces a full browser load, so the client-side router never tries to
            // handle the static file itself.
            Navigation.NavigateTo("/seldeza/admin.html", true);
        }
    }
}
