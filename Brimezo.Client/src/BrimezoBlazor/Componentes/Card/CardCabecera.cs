/*
 * The header of a Card: its child content, followed by the optional CardCabeceraContenido
 * fragment, inside one div.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Cabecera de la tarjeta <see cref="Card"/>.
    /// </summary>
    public class CardCabecera : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-card-header")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Contenido adicional de la cabecera, después de ChildContent.
        /// </summary>
        [Parameter] public RenderFragment CardCabeceraContenido { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, ChildContent);
            builder.AddContent(5, CardCabeceraContenido);
            builder.CloseElement();
        }
    }
}
