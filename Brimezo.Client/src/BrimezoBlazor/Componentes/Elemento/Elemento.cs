/*
 * Renders one HTML element whose tag is chosen by the parent (HtmlTag), with its class, style and
 * every other attribute the parent passes (onclick, type, href, target, rel, disabled ...). The
 * rendered element is kept in Ref.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Elemento
{
    /// <summary>
    /// Elemento HTML con la etiqueta indicada en <see cref="HtmlTag"/>.
    /// </summary>
    public class Elemento : ProComponentBase
    {
        /// <summary>
        /// Etiqueta HTML a dibujar, "span" si no se indica.
        /// </summary>
        [Parameter] public string HtmlTag { get; set; } = "span";

        /// <summary>
        /// Referencia al elemento dibujado.
        /// </summary>
        [Parameter] public ElementReference? Ref { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, string.IsNullOrWhiteSpace(HtmlTag) ? "span" : HtmlTag);
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Class);
            builder.AddAttribute(3, "style", Style);
            builder.AddElementReferenceCapture(4, referencia => Ref = referencia);
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
        }
    }
}
