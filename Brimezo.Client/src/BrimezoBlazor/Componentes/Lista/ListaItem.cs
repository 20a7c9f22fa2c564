/*
 * One entry (li) of a Lista around its child content.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Lista
{
    /// <summary>
    /// Elemento de una <see cref="Lista"/>.
    /// </summary>
    public class ListaItem : ProComponentBase
    {
        /// <summary>
        /// Same pattern as Lista: the fixed pro-list-item class comes first and the caller's Class
        /// follows it.
        /// </summary>
        protected string Classname => new CssBuilder("pro-list-item")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "li");
            // Added before class and style so those two always win over same-named entries the
            // caller passes.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            // The item's content goes straight inside the li, with no extra wrapper.
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
