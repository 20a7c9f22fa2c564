/*
 * A toolbar (nav) that lays out its child content in a row, with the caller's classes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.BarraHerramientas
{
    /// <summary>
    /// Barra de herramientas.
    /// </summary>
    public class BarraHerramientas : ProComponentBase
    {
        /// <summary>
        /// Rebuilt on each read from "pro-toolbar" plus the current Class, so a new Class value
        /// shows on the next render.
        /// </summary>
        protected string Classname => new CssBuilder("pro-toolbar")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "nav");
            // User attributes go in before class and style, so Blazor lets those two later
            // attributes replace any class or style passed as a loose attribute.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            // A null ChildContent adds nothing, leaving an empty nav.
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
