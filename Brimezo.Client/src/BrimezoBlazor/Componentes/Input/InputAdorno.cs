/*
 * Renders a div holding at most one adornment for an input: text when Text is non-empty, otherwise
 * an icon when Icon is non-empty, and an empty div when both are empty. The icon becomes a
 * clickable button only when the parent binds a handler to AdornmentClick; otherwise it is a plain
 * icon. Color reaches whichever child is shown, while Class styles only the outer div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    public class InputAdorno : ComponentBase
    {

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", this.Class);
            // Text takes priority over Icon: with Text "kg" and an Icon both set, only the text
            // renders.
            if (!string.IsNullOrEmpty(this.Text))
            {
                __builder.OpenComponent<Texto>(2);
                __builder.AddComponentParameter(3, "Color", this.Color);
                __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(5, this.Text);
                }));
                __builder.CloseComponent();
            }
            else if (!string.IsNullOrEmpty(this.Icon))
            {
                // HasDelegate is false when the parent bound no handler, so the icon then renders
                // without a button around it.
                if (this.AdornmentClick.HasDelegate)
                {
                    __builder.OpenComponent<BotonIcono>(6);
                    __builder.AddComponentParameter(7, "Icon", this.Icon);
                    __builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, this.AdornmentClick));
                    // Edge reaches only the button form; the plain icon never receives it.
                    __builder.AddComponentParameter(9, "Edge", this.Edge);
                    // The button always uses medium size and a fixed set of classes, so the Size
                    // and Class parameters do not reach it.
                    __builder.AddComponentParameter(10, "Size", Size.Medium);
                    __builder.AddComponentParameter(11, "Color", this.Color);
                    __builder.AddComponentParameter(12, "Class", "btn btn-sm btn-info");
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<Icono.Icono>(13);
                    __builder.AddComponentParameter(14, "Icon", this.Icon);
                    // Only the plain icon honours the Size parameter.
                    __builder.AddComponentParameter(15, "Size", this.Size);
                    __builder.AddComponentParameter(16, "Color", this.Color);
                    __builder.CloseComponent();
                }
            }
            __builder.CloseElement();
        }

        [Parameter]
        public string? Class { get; set; }

        [Parameter]
        public string? Text { get; set; }

        [Parameter]
        public string? Icon { get; set; }

        [Parameter]
        public Edge Edge { get; set; }

        [Parameter]
        public Size Size { get; set; }

        [Parameter]
        public Color Color { get; set; }

        [Parameter]
        public EventCallback<MouseEventArgs> AdornmentClick { get; set; }
    }
}
