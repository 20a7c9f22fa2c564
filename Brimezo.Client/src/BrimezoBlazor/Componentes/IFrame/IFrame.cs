/*
 * Wraps an iframe in a div. UserAttributes land on the outer div, while Id, Src, the combined
 * classes and Style go on the iframe itself.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.IFrame
{
    public class IFrame : ProComponentBase
    {
        /// <summary>
        /// Class is appended after the fixed "frame" class.
        /// </summary>
        protected string? Classname =>
        new CssBuilder("frame")
        .AddClass(Class)
        .Build();

        [Parameter]
        public Size Size { get; set; } = Size.Medium;

        [Parameter]
        public string? Src { get; set; }

        [Parameter]
        public string? Id { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            // Extra attributes are added before the iframe opens, so they apply to the wrapper and
            // not to the embedded frame.
            __builder.AddMultipleAttributes(1, RuntimeHelpers.TypeCheck<IEnumerable<KeyValuePair<string, object>>>(this.UserAttributes));
            __builder.OpenElement(2, "iframe");
            __builder.AddAttribute(3, "id", this.Id);
            // A null Src leaves the attribute out, giving an empty frame.
            __builder.AddAttribute(4, "src", this.Src);
            __builder.AddAttribute(5, "class", this.Classname);
            __builder.AddAttribute(6, "style", this.Style);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
