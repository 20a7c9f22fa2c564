/*
 * The narrow right column of a CardDoble.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble
{
    /// <summary>
    /// Columna derecha de <see cref="CardDoble"/>.
    /// </summary>
    public class CardDobleDerecha : ProComponentBase
    {
        /// <summary>
        /// col-lg-4 takes four of twelve columns from lg up, matching the left column's col-lg-8 (8
        /// + 4 = 12); below lg it spans the full width and stacks under the left one, and pl-lg-2
        /// adds the gap on its left.
        /// </summary>
        protected string Classname => new CssBuilder("col-lg-4 pl-lg-2")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Loose attributes go first, so the class and style below replace any given there.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
