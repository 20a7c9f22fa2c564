/*
 * A small label (badge): Text, then the optional icon (Icon holds its classes) and child content,
 * inside a span with the caller's classes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Chips
{
    /// <summary>
    /// Etiqueta pequeña con texto e icono.
    /// </summary>
    public class Chips : ProComponentBase
    {
        [Parameter] public string Text { get; set; }
        /// <summary>
        /// Clases del icono, por ejemplo "ml-1 fas fa-check".
        /// </summary>
        [Parameter] public string Icon { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Class);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, Text);
            if (!string.IsNullOrWhiteSpace(Icon))
            {
                builder.OpenComponent<Icono.Icono>(5);
                builder.AddComponentParameter(6, "Icon", Icon);
                builder.CloseComponent();
            }
            builder.AddContent(7, ChildContent);
            builder.CloseElement();
        }
    }
}
