/*
 * A card header with a title (Titulo) and one button that links to Url: "Nuevo" with a plus icon
 * for AccionesTabla.Nuevo, or the text of TituloBtn for AccionesTabla.Custom.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Card
{
    /// <summary>
    /// Cabecera de tarjeta con título y botón de acción.
    /// </summary>
    public class CardCabeceraAcciones : ProComponentBase
    {
        /// <summary>
        /// Botón de la cabecera.
        /// </summary>
        public enum AccionesTabla
        {
            Nuevo,
            Custom
        }

        protected string Classname => new CssBuilder("pro-card-header")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public string Titulo { get; set; }
        /// <summary>
        /// Dirección a la que lleva el botón.
        /// </summary>
        [Parameter] public string Url { get; set; }
        [Parameter] public AccionesTabla AccionesTablaBtn { get; set; }
        /// <summary>
        /// Texto del botón con <see cref="AccionesTabla.Custom"/>.
        /// </summary>
        [Parameter] public string TituloBtn { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row align-items-center justify-content-between");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-auto");
            builder.OpenComponent<Tipografia.Texto>(8);
            builder.AddComponentParameter(9, "Typo", Enum.Typo.h5);
            builder.AddComponentParameter(10, "Class", "mb-0");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(12, Titulo)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-auto");
            builder.OpenElement(15, "a");
            builder.AddAttribute(16, "class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(17, "href", Url);
            if (AccionesTablaBtn == AccionesTabla.Nuevo)
            {
                builder.AddMarkupContent(18, "<span class=\"fas fa-plus mr-1\" aria-hidden=\"true\"></span>Nuevo");
            }
            else
            {
                builder.AddContent(19, TituloBtn);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
