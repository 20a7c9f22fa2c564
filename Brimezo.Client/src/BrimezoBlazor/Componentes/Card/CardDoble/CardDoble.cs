/*
 * Two columns side by side (CardDobleIzquierda and CardDobleDerecha) in one row.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble
{
    /// <summary>
    /// Dos columnas de tarjetas.
    /// </summary>
    public class CardDoble : ProComponentBase
    {
        /// <summary>
        /// Bootstrap's row with no-gutters drops the column padding; the columns put back their own
        /// spacing with pl-lg-2 and pr-lg-2 from the lg breakpoint up.
        /// </summary>
        protected string Classname => new CssBuilder("row no-gutters")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // UserAttributes come first so the class and style set after them take precedence for
            // those names.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            // Any content is rendered as given; nothing here checks that the two columns are
            // present.
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
