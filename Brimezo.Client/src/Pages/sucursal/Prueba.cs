/*
 * The test content Formulario_sucursal's ShowModal opens through the modal service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.sucursal;

public class Prueba : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddMarkupContent(0, "<p>Prueba</p>");
}
