/*
 * Renders one menu card: a white Card wraps a CardContenido body, which stacks an icon slot, the
 * title as an Enlace link, the subtitle as small muted uppercase Texto, and a thin coloured bar.
 * The parameters are read only inside BuildRenderTree, so each render rebuilds the markup from
 * their current values and keeps no state between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu
{
    public class TarjetaMenu : ProComponentBase
    {
        protected string? Classname =>
            new CssBuilder("card-group")
            .AddClass(Class)
            .Build();

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        [Parameter] 
        public string? Icon { get; set; }

        [Parameter] 
        public string? Titulo { get; set; }

        [Parameter] 
        public string? Subtitulo { get; set; }

        [Parameter] 
        public string Href { get; set; }

        [Parameter]
        public string Color { get; set; }

        [Parameter]
        public string BackGroundColor { get; set; }

        /// <summary>
        /// Blazor's diff matches frames across renders by these sequence numbers, so each one is a
        /// fixed literal tied to its place in the code and they increase in source order; computing
        /// or reordering them would make updates rebuild DOM nodes instead of patching them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<BrimezoBlazor.Componentes.Card.Card>(0);
            __builder.AddComponentParameter(1, "Style", "background-color:#fff;");
            __builder.AddComponentParameter(2, "Class", "card col-md-6 no-padding");
            // Each ChildContent lambda is a RenderFragment that the child component runs later
            // with its own builder, so every nesting level takes a new builder parameter.
            __builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<BrimezoBlazor.Componentes.Card.CardContenido>(4);
                __builder2.AddComponentParameter(5, "Class", "card-body");
                __builder2.AddAttribute(6, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenElement(7, "div");
                    __builder3.AddAttribute(8, "class", "h1 text-muted text-right mb-4");
                    // The icon div is always emitted, so a null or empty Icon still leaves its
                    // spacing above the title; only the Icono component is skipped.
                    if (!string.IsNullOrEmpty(Icon))
                    {
                        __builder3.OpenComponent<BrimezoBlazor.Componentes.Icono.Icono>(9);
                        __builder3.AddComponentParameter(10, "Icon", Icon);
                        __builder3.CloseComponent();
                    }
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(11, "\n        ");

                    __builder3.OpenElement(12, "div");
                    __builder3.AddAttribute(13, "class", "h4 mb-0");
                    __builder3.OpenComponent<BrimezoBlazor.Componentes.Enlace.Enlace>(14);
                    __builder3.AddComponentParameter(15, "Class", "count");
                    __builder3.AddComponentParameter(16, "Href", Href);
                    // Color is joined as given: "#c00" yields "text-decoration:none; color:#c00;",
                    // while a null Color yields "color:;", an empty declaration that browsers
                    // ignore.
                    __builder3.AddComponentParameter(17, "Style", "text-decoration:none; color:" + Color + ";");
                    __builder3.AddAttribute(18, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(19, Titulo);
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(20, "\n        ");

                    __builder3.OpenComponent<BrimezoBlazor.Componentes.Tipografia.Texto>(21);
                    __builder3.AddComponentParameter(22, "Typo", BrimezoBlazor.Enum.Typo.small);
                    __builder3.AddComponentParameter(23, "Class", "text-muted text-uppercase font-weight-bold");
                    __builder3.AddAttribute(24, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(25, Subtitulo);
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(26, "\n        ");

                    __builder3.OpenElement(27, "div");
                    __builder3.AddAttribute(28, "class", "progress progress-xs mt-3 mb-0");
                    // The bar's 40% width and 5px height are fixed, and only its colour comes from
                    // BackGroundColor, joined the same way as the link colour.
                    __builder3.AddAttribute(29, "style", "background-color:" + BackGroundColor + "; width: 40%; height: 5px;");
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
