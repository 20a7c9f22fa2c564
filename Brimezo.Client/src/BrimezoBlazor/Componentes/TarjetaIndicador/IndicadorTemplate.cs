/*
 * Renders ChildContent inside one div whose classes are card-deck followed by any Class the caller
 * supplies, laying indicator cards out as a deck.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TarjetaIndicador
{
    public class IndicadorTemplate : ProComponentBase
    {
        protected string? Classname =>
            new CssBuilder("card-deck")
            .AddClass(Class)
            .Build();

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // TarjetaTemplate adds an outer column div, but this wrapper has none, so the deck's
            // width comes from the layout around it.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", Classname);
            __builder.AddContent(2, ChildContent);
            __builder.CloseElement();
        }
    }
}
