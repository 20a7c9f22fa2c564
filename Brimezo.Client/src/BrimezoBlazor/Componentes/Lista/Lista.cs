/*
 * A list (ul) of ListaItem entries, with the caller's classes and attributes.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Lista
{
    /// <summary>
    /// Lista de elementos <see cref="ListaItem"/>.
    /// </summary>
    public class Lista : ProComponentBase
    {
        /// <summary>
        /// The class list starts with pro-list and then adds the caller's Class; it is rebuilt on
        /// each render, so a changed Class takes effect on the next render.
        /// </summary>
        protected string Classname => new CssBuilder("pro-list")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "ul");
            // The caller's attributes go in first so the class and style written below replace any
            // entries of the same name in them, because Blazor keeps the last value added for an
            // attribute.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            // ChildContent is meant to hold ListaItem elements, but any fragment is rendered
            // inside the ul as given.
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }
}
