/*
 * An entry of a Desplegable that is a link (Href) or an action (onclick), around its child content.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Desplegable
{
    /// <summary>
    /// Enlace dentro de un <see cref="Desplegable{TItem}"/>.
    /// </summary>
    public class DesplegableLink : ProComponentBase
    {
        protected string Classname => new CssBuilder("dropdown-item")
                                          .AddClass(Class)
                                       .Build();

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
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "href", Href ?? "javascript:void(0)");
            builder.AddAttribute(5, "onclick", OnClick);
            builder.AddContent(6, ChildContent);
            builder.CloseElement();
        }
    }
}
