/*
 * Places the cards passed as ChildContent inside a full-width col-sm-12 column with a bottom
 * margin, in an inner div whose classes are card-group plus any Class the caller supplies.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu
{
    public class TarjetaTemplate : ProComponentBase
    {
        /// <summary>
        /// The getter runs on every render, so a change to Class shows up on the next render.
        /// </summary>
        protected string? Classname =>
            new CssBuilder("card-group")
            .AddClass(Class)
            .Build();

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "col-sm-12 mb-4");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", Classname);
            __builder.AddContent(4, ChildContent);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
