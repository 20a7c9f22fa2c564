/*
 * Renders an icon button through Elemento with the same link, type, disabled and click wiring as
 * the text button, and differs in its classes and content. When Icon is set it shows only an Icono
 * with the button's Size and Title; otherwise it shows ChildContent inside a body2 Texto with
 * inherited color. AsButton, true for every Variant except Text, switches the class set between a
 * button look and a plain icon look.
 */
using System;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Boton;
public class BotonIcono : ProButtonBase
{
    /// <summary>
    /// With AsButton true, the button and variant classes are added and the icon color class is
    /// left out. With Variant Text, the color class is added only for a non-Default Color, and
    /// mud-ripple-icon joins mud-ripple unless ripple is disabled. The size and edge classes depend
    /// on conditions given as delegates and are tied to Size not being Medium and Edge not being
    /// False, so a button at those defaults carries neither class.
    /// </summary>
    protected string Classname =>
    new CssBuilder("mud-button-root mud-icon-button")
        .AddClass("mud-button", AsButton)
        .AddClass($"mud-icon-button-color-{Color.ToDescriptionString()}", !AsButton && Color != Color.Default)
        .AddClass($"mud-button-{Variant.ToDescriptionString()}", AsButton)
        .AddClass($"mud-button-{Variant.ToDescriptionString()}-{Color.ToDescriptionString()}", AsButton)
        .AddClass($"mud-button-{Variant.ToDescriptionString()}-size-{Size.ToDescriptionString()}", AsButton)
        .AddClass("mud-ripple", !DisableRipple)
        .AddClass("mud-ripple-icon", !DisableRipple && !AsButton)
        .AddClass($"mud-icon-button-size-{Size.ToDescriptionString()}", () => (Size != Size.Medium))
        .AddClass($"mud-icon-button-edge-{Edge.ToDescriptionString()}", () => Edge != Edge.False)
        .AddClass(Class)
        .Build();


    /// <summary>
    /// The Icon to be used inside the button
    /// </summary>
    [Parameter]
    public string Icon { get; set; }

    /// <summary>
    /// The title of the icon.
    /// </summary>
    [Parameter]
    public string Title { get; set; }

    /// <summary>
    /// Set color of IconButton.
    /// </summary>
    [Parameter]
    public Color Color { get; set; }

    /// <summary>
    /// The size of the button.
    /// </summary>
    [Parameter]
    public Size Size { get; set; } = Size.Medium;

    /// <summary>
    /// The edge placement of the button.
    /// </summary>
    [Parameter]
    public Edge Edge { get; set; }

    /// <summary>
    /// The content to place inside the button
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Any Variant other than Text makes AsButton true and brings in the variant classes.
    /// </summary>
    [Parameter]
    public Variant Variant { get; set; }

    protected bool AsButton => Variant != Variant.Text;

    #region [ RenderTreeBuilder ]
    /// <summary>
    /// Wires Elemento the same way Boton does, so the inherited Link, Target, ButtonType and
    /// Disabled behave alike in both buttons.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Elemento.Elemento>(0);
        __builder.AddComponentParameter(1, "Ref", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::Microsoft.AspNetCore.Components.ElementReference>>(new global::System.Nullable<global::Microsoft.AspNetCore.Components.ElementReference>(this._elementReference)));
        __builder.AddComponentParameter(2, "HtmlTag", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.HtmlTag));
        __builder.AddComponentParameter(3, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Classname));
        __builder.AddComponentParameter(4, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.Style));
        __builder.AddMultipleAttributes(5, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>)UserAttributes));
        // The callback is created with this component as receiver, so the component re-renders
        // after the task from OnClickHandler completes.
        __builder.AddComponentParameter(6, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Microsoft.AspNetCore.Components.Web.MouseEventArgs, System.Threading.Tasks.Task>(this.OnClickHandler))));
        __builder.AddComponentParameter(7, "type", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(ButtonType.ToDescriptionString()));
        __builder.AddComponentParameter(8, "href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Link));
        __builder.AddComponentParameter(9, "target", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Target));
        // Sets rel to noopener only for links that open in a new tab, as in Boton.
        __builder.AddComponentParameter(10, "rel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.Target == "_blank" ? "noopener" : null));
        __builder.AddComponentParameter(11, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(Disabled));
        __builder.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            // A non-empty Icon takes precedence and ChildContent is then not rendered at all;
            // unlike Boton, an Icon made only of whitespace still counts as set here.
            if (!string.IsNullOrEmpty(this.Icon))
            {
                __builder2.OpenElement(13, "span");
                __builder2.AddAttribute(14, "class", "mud-icon-button-label");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(15);
                __builder2.AddComponentParameter(16, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.Icon));
                __builder2.AddComponentParameter(17, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Size>(this.Size));
                // Title reaches Icono only on this branch, so it has no effect when no Icon is
                // given.
                __builder2.AddComponentParameter(18, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Title));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            else
            {
                // Without an Icon, ChildContent is shown as body2 text with Color.Inherit instead
                // of the button's Color.
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(19);
                __builder2.AddComponentParameter(20, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Typo>(Typo.body2));
                __builder2.AddComponentParameter(21, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Color>(Color.Inherit));
                __builder2.AddAttribute(22, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(23, this.ChildContent);
                }));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }
    #endregion
}
