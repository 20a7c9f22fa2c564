/*
 * Renders text with one of the Typo styles: the headings as h1 to h6, the subtitles as h6, the
 * body styles as p, strong and small as themselves, and normal and overline as span. Color adds
 * a text colour class; other attributes (onclick, id, role ...) go on the element.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Tipografia
{
    /// <summary>
    /// Texto con la tipografía indicada en <see cref="Typo"/>.
    /// </summary>
    public class Texto : ProComponentBase
    {
        protected string Classname => new CssBuilder($"pro-typography pro-typography-{Typo.ToDescriptionString()}")
                                          .AddClass($"pro-{Color.ToDescriptionString()}-text", Color != Color.Default)
                                          .AddClass(Class)
                                       .Build();

        /// <summary>
        /// Tipografía del texto.
        /// </summary>
        [Parameter] public Typo Typo { get; set; } = Typo.body1;
        [Parameter] public Color Color { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected string Etiqueta => Typo switch
        {
            Typo.h1 => "h1",
            Typo.h2 => "h2",
            Typo.h3 => "h3",
            Typo.h4 => "h4",
            Typo.h5 => "h5",
            Typo.h6 or Typo.subtitle1 or Typo.subtitle2 => "h6",
            Typo.body1 or Typo.body2 => "p",
            Typo.strong => "strong",
            Typo.small => "small",
            _ => "span"
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, Etiqueta);
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
