/*
 * A label for an input; the caller's for attribute names the input it belongs to.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Etiqueta de un campo.
    /// </summary>
    public class InputLabel : ProComponentBase
    {
        /// <summary>
        /// Classname always starts with "pro-input-label" and appends the caller's Class after it,
        /// so a caller's classes add to the base class rather than replace it.
        /// </summary>
        protected string Classname => new CssBuilder("pro-input-label")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            // The caller's attributes go in first, so the class and style added next take the
            // place of any same-named ones. The for attribute arrives here, as CampoTexto sends
            // it.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
