/*
 * A link (a element) to Href, or an action (OnClick), around its child content. Other attributes the
 * caller passes (title, id, role, data-toggle ...) go on the element as given.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Enlace
{
    /// <summary>
    /// Enlace a otra página o acción.
    /// </summary>
    public class Enlace : ProComponentBase
    {
        /// <summary>
        /// Dirección del enlace.
        /// </summary>
        [Parameter] public string Href { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Acción al hacer clic (callers write onclick="Metodo" or onclick="() => ...").
        /// </summary>
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "href", Href);
            builder.AddAttribute(3, "class", Class);
            builder.AddAttribute(4, "style", Style);
            builder.AddAttribute(5, "onclick", OnClick);
            builder.AddContent(6, ChildContent);
            builder.CloseElement();
        }
    }
}
