/*
 * Renders a main element with id top around a fluid, full-width container div that holds whatever
 * child content the parent supplies. It keeps no state, and its fixed sequence numbers let the
 * renderer match elements across renders.
 */
using Brimezo.Client.BrimezoBlazor.Base;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Layout
{
    public class Layout : ProComponentBase
    {

        [Parameter] public RenderFragment ChildContent { get; set; }
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "main");
            __builder.AddAttribute(1, "class", "main");
            __builder.AddAttribute(2, "id", "top");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "container-fluid wide-fluid");
            __builder.AddAttribute(5, "data-layout", "fluid");
// A null ChildContent leaves the container div empty.
__builder.AddContent(6, ChildContent);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
