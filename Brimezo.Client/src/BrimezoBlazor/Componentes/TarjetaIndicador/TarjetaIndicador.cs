/*
 * One indicator card for an IndicadorTemplate deck: a corner image behind the title and its
 * percentage badge, the amount in large type (CantidadFinal as currency; the element carries
 * CounterName as its id and CantidadInicial as the count's starting value), the caller's content
 * and a link.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TarjetaIndicador
{
    /// <summary>
    /// Tarjeta de indicador con título, porcentaje y cantidad.
    /// </summary>
    public class TarjetaIndicador : ProComponentBase
    {
        protected string Classname => new CssBuilder("card mb-3 overflow-hidden")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public string Titulo { get; set; }
        [Parameter] public string Porcentaje { get; set; }
        [Parameter] public string CantidadInicial { get; set; }
        [Parameter] public decimal CantidadFinal { get; set; }
        /// <summary>
        /// Id del elemento que muestra la cantidad.
        /// </summary>
        [Parameter] public string CounterName { get; set; }
        /// <summary>
        /// Clase de la insignia del porcentaje.
        /// </summary>
        [Parameter] public string ClaseBadge { get; set; }
        /// <summary>
        /// Clase del color de la cantidad.
        /// </summary>
        [Parameter] public string ColorTexto { get; set; }
        [Parameter] public string TextoLink { get; set; }
        [Parameter] public string Href { get; set; }
        /// <summary>
        /// Imagen de fondo de la tarjeta.
        /// </summary>
        [Parameter] public string Image { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", "min-width: 12rem; " + Style);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "bg-holder bg-card");
            builder.AddAttribute(6, "style", $"background-image:url({Image});");
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card-body position-relative");
            builder.OpenElement(9, "h6");
            builder.AddContent(10, Titulo);
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", new CssBuilder("badge rounded-capsule ml-2").AddClass(ClaseBadge).Build());
            builder.AddContent(13, Porcentaje + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", new CssBuilder("display-4 fs-4 mb-2 font-weight-normal text-sans-serif").AddClass(ColorTexto).Build());
            builder.AddAttribute(16, "id", CounterName);
            builder.AddAttribute(17, "data-countup-start", CantidadInicial);
            builder.AddContent(18, CantidadFinal.ToString("C", new CultureInfo("en-US").NumberFormat));
            builder.CloseElement();
            builder.AddContent(19, ChildContent);
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "font-weight-semi-bold fs--1 text-nowrap d-block");
            builder.AddAttribute(22, "href", Href);
            builder.AddContent(23, TextoLink);
            builder.AddMarkupContent(24, "<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
