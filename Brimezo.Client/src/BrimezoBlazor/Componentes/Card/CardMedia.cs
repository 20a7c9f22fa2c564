/*
 * A picture area of a Card: a div that shows Image as its background.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Imagen de la tarjeta <see cref="Card"/>.
    /// </summary>
    public class CardMedia : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-card-media")
                                          .AddClass(Class)
                                       .Build();

        /// <summary>
        /// Dirección de la imagen de fondo.
        /// </summary>
        [Parameter] public string Image { get; set; }

        protected string Estilo => $"background-image:url(\"{Image}\");{Style}";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Estilo);
            builder.CloseElement();
        }
    }
}
