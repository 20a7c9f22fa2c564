/*
 * A plain surface (div) with an optional shadow: Elevation 0 to 24 picks the shadow class,
 * Outlined draws a border instead of a shadow, and Square drops the rounded corners.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.PapelFondo
{
    /// <summary>
    /// Superficie de fondo para tarjetas y paneles.
    /// </summary>
    public class Papel : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-paper")
                                          .AddClass("pro-paper-outlined", Outlined)
                                          .AddClass("pro-paper-square", Square)
                                          .AddClass($"pro-elevation-{Elevation}", !Outlined)
                                          .AddClass(Class)
                                       .Build();

        /// <summary>
        /// Si es true solo aplica un borde sin sombra.
        /// </summary>
        [Parameter] public bool Outlined { get; set; }
        /// <summary>
        /// Si es true elimina los bordes redondos.
        /// </summary>
        [Parameter] public bool Square { get; set; }
        /// <summary>
        /// Elevación (sombra), entre 0 y 24.
        /// </summary>
        [Parameter] public int Elevation { get; set; } = 1;
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
