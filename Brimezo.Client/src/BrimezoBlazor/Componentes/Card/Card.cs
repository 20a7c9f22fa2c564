/*
 * Wraps caller content in a Papel component, forwarding the card's shape and shadow settings along
 * with its own CSS class. The card's look comes from Papel plus the pro-card class. Card keeps no
 * state; each render rebuilds the Papel parameters from the current Square, Outlined, Elevation,
 * Class and Style values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Componentes.PapelFondo;
using Brimezo.Client.BrimezoBlazor.Utilities;
using System.Collections.Generic;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Tarjeta con esquinas redondeadas y sombra.
    /// </summary>
    /// <example>
    /// Ejemplo de uso:
    /// <code>
    /// &lt;Card&gt;
    ///     &lt;CardHeader&gt;CardHeader&lt;/CardHeader&gt;
    /// &lt;/Card&gt;
    /// </code>
    /// </example>
    public class Card : ProComponentBase
    {
        /// <summary>
        /// Clase CSS del componente <see cref="Card"/>
        /// </summary>
        protected string Classname => new CssBuilder("pro-card")
                                            .AddClass(Class)
                                          .Build();

        /// <summary>
        /// Si es true elimina los bordes redondos.
        /// </summary>
        [Parameter] public bool Square { get; set; } = false;
        /// <summary>
        /// Si es true la tarjeta solo aplicará un borde sin sombra.
        /// </summary>
        [Parameter] public bool Outlined { get; set; } = false;
        /// <summary>
        /// Elevacion de la tarjeta, puede estar entre 0 24.
        /// </summary>
        [Parameter] public int Elevation { get; set; } = 1;
        /// <summary>
        /// Contenido de la tarjeta, se recomienda usar alguno de los componentes.
        /// <see cref="CardAcciones"/>
        /// <see cref="CardAvatar"/>
        /// <see cref="CardCabecera"/>
        /// <see cref="CardContenido"/>
        /// <see cref="CardMedia"/>
        /// </summary>
        [Parameter] public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Fixed sequence numbers keep the Papel frame and its parameters in the same positions on
        /// every render, so Blazor can diff them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Papel>(0);
            // Caller attributes are splatted onto Papel first, so the explicit Class, Style,
            // Outlined, Square and Elevation set after them take precedence over any keys with the
            // same name.
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            // Class gets the composed Classname, so the caller's Class reaches Papel only after
            // pro-card.
            builder.AddComponentParameter(2, "Class", Classname);
            builder.AddComponentParameter(3, "Style", Style);
            builder.AddComponentParameter(4, "Outlined", Outlined);
            builder.AddComponentParameter(5, "Square", Square);
            builder.AddComponentParameter(6, "Elevation", Elevation);
            // ChildContent is wrapped in a new fragment and handed to Papel as its ChildContent;
            // when ChildContent is null the fragment adds nothing.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(8, ChildContent)));
            builder.CloseComponent();
        }
    }
}
