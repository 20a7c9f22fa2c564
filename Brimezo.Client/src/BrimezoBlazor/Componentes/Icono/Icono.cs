/*
 * Renders an icon font glyph (Font Awesome "fas fa-..." or Open Iconic "oi oi-..." classes) as a
 * span. The icon classes come from Icon, Class or both; Size and Color add their modifier
 * classes, and Title becomes the tooltip.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Icono
{
    /// <summary>
    /// Icono de la fuente de iconos.
    /// </summary>
    public class Icono : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-icon")
                                          .AddClass(Icon)
                                          .AddClass($"pro-icon-size-{Size.ToDescriptionString()}", Size != Size.Medium)
                                          .AddClass($"pro-{Color.ToDescriptionString()}-text", Color != Color.Default)
                                          .AddClass(Class)
                                       .Build();

        /// <summary>
        /// Clases del icono, por ejemplo "fas fa-plus".
        /// </summary>
        [Parameter] public string Icon { get; set; }
        [Parameter] public string Title { get; set; }
        [Parameter] public Size Size { get; set; } = Size.Medium;
        [Parameter] public Color Color { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "title", Title);
            builder.AddAttribute(5, "aria-hidden", "true");
            builder.CloseElement();
        }
    }
}
