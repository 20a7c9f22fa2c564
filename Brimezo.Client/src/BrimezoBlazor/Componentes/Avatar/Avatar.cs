/*
 * A round picture of a person: a div with the caller's classes around an img of Image.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Avatar
{
    /// <summary>
    /// Imagen redonda de un usuario.
    /// </summary>
    public class Avatar : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-avatar")
                                          .AddClass(Class)
                                       .Build();

        /// <summary>
        /// Dirección de la imagen.
        /// </summary>
        [Parameter] public string Image { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "class", "rounded-circle");
            builder.AddAttribute(6, "src", Image);
            builder.AddAttribute(7, "alt", "");
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
