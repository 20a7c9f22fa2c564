/*
 * Renders its child content inside a single div styled as the card's actions row. It holds no
 * state and has no behaviour beyond this markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Simente almacena componentes dentro de un div
    /// <see cref="Card"/>
    /// </summary>
    public class CardAcciones : ProComponentBase
    {
        /// <summary>
        /// Clase CSS del componente <see cref="CardAcciones"/>
        /// </summary>
        protected string Classname => new CssBuilder("pro-card-actions")
                                          .AddClass(Class)
                                       .Build();
        /// <summary>
        /// Contenido de la tarjeta
        /// </summary>
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The class always starts with pro-card-actions, followed by the caller's Class.
            builder.AddAttribute(1, "class", Classname);
            builder.AddAttribute(2, "style", Style);
            // A null ChildContent leaves an empty div that still carries its class and style.
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }
}
