/*
 * A horizontal rule that separates content, with the caller's classes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Divisor
{
    /// <summary>
    /// Línea divisoria.
    /// </summary>
    public class Divisor : ProComponentBase
    {
        /// <summary>
        /// Built on each read from "pro-divider" plus the current Class, so changes show on the
        /// next render.
        /// </summary>
        protected string Classname => new CssBuilder("pro-divider")
                                          .AddClass(Class)
                                       .Build();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // hr is a void element, so nothing is added between open and close; the component
            // takes no child content.
            builder.OpenElement(0, "hr");
            // Added ahead of class and style, which as later attributes override same-named loose
            // ones.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.CloseElement();
        }
    }
}
