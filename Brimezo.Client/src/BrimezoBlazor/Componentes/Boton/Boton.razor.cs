/*
 * Renders a text button through the shared Elemento component, passing it the tag, computed
 * classes, style, extra attributes, link settings and disabled state inherited from ProButtonBase.
 * Its label span wraps optional start and end icons around ChildContent, and each icon is drawn
 * with Icono using the button's Size and IconColor. The class strings are recomputed from the
 * current parameters on every render, so a change to Variant, Color or Size updates the look
 * without any stored state.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Boton;
/// <summary>
/// Un botón es un componente interactivo de la interfaz de usuario que permite a los usuarios activar acciones o eventos específicos al hacer clic en él.
/// </summary>
public class Boton : ProButtonBase
{
    /// <summary>
    /// Combines the Variant description with the Color and Size descriptions into modifier classes,
    /// then adds the width, ripple and elevation classes according to FullWidth, DisableRipple and
    /// DisableElevation, and appends the caller's Class last.
    /// </summary>
    protected string Classname =>
    new CssBuilder("pro-button-root mud-button")
        .AddClass($"pro-button-{Variant.ToDescriptionString()}")
        .AddClass($"pro-button-{Variant.ToDescriptionString()}-{Color.ToDescriptionString()}")
        .AddClass($"pro-button-{Variant.ToDescriptionString()}-size-{Size.ToDescriptionString()}")
        .AddClass("pro-width-full", FullWidth)
        .AddClass("pro-ripple", !DisableRipple)
        .AddClass("pro-button-disable-elevation", DisableElevation)
        .AddClass(Class)
        .Build();

    /// <summary>
    /// The icon span classes share the size modifier with the button and both append IconClass, so
    /// one IconClass styles both the start and end icons; the two differ only in their start or end
    /// base class.
    /// </summary>
    protected string StartIconClass =>
    new CssBuilder("pro-button-icon-start")
        .AddClass($"pro-button-icon-size-{Size.ToDescriptionString()}")
        .AddClass(IconClass)
        .Build();


    protected string EndIconClass =>
        new CssBuilder("pro-button-icon-end")
            .AddClass($"pro-button-icon-size-{Size.ToDescriptionString()}")
            .AddClass(IconClass)
            .Build();


	/// <summary>
	/// The Start Icon to be used inside the button
	/// </summary>
	[Parameter]
	public string StartIcon { get; set; }

	/// <summary>
	/// The End Icon to be used inside the button
	/// </summary>
	[Parameter]
	public string EndIcon { get; set; }

	/// <summary>
	/// Custom Class to be used on the icon
	/// </summary>
	[Parameter]
    public string IconClass { get; set; }

    /// <summary>
    /// Color given to both icons; it defaults to Inherit and does not follow the button Color.
    /// </summary>
    [Parameter]
    public Color IconColor { get; set; } = Color.Inherit;

    /// <summary>
    /// The button color.
    /// </summary>
    [Parameter]
    public Color Color { get; set; }

	/// <summary>
	/// The size of the component.
	/// </summary>
	[Parameter]
	public Size Size { get; set; } = Size.Medium;

	/// <summary>
	/// Sets the button type.
	/// </summary>
	[Parameter]
	public Variant Variant { get; set; }

	/// <summary>
	/// Stretch button 100% horizontally
	/// </summary>
	[Parameter]
	public bool FullWidth { get; set; }

	/// <summary>
	/// The content to place inside the button
	/// </summary>
	[Parameter]
	public RenderFragment ChildContent { get; set; }

	#region [ RenderTreeBuilder ]
	/// <summary>
	/// Everything is rendered inside Elemento, which receives the button settings as parameters and
	/// the label as its ChildContent.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<BrimezoBlazor.Componentes.Elemento.Elemento>(0);
		// Passes this button's stored element reference to Elemento, wrapped as a nullable value.
		__builder.AddComponentParameter(1, "Ref", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::Microsoft.AspNetCore.Components.ElementReference>>(new global::System.Nullable<global::Microsoft.AspNetCore.Components.ElementReference>(_elementReference)));
		__builder.AddComponentParameter(2, "HtmlTag", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.HtmlTag));
		__builder.AddComponentParameter(3, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Classname));
		__builder.AddComponentParameter(4, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Style));
		// Spreads UserAttributes onto Elemento alongside the named parameters.
		__builder.AddMultipleAttributes(5, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>)UserAttributes));
		// Clicks go to the inherited OnClickHandler with this button as receiver, so this
		// component re-renders after the handler's task completes.
		__builder.AddComponentParameter(6, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Microsoft.AspNetCore.Components.Web.MouseEventArgs, System.Threading.Tasks.Task>(this.OnClickHandler)));
		__builder.AddComponentParameter(7, "type", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(ButtonType.ToDescriptionString()));
		__builder.AddComponentParameter(8, "href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Link));
		__builder.AddComponentParameter(9, "target", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(Target));
		// Adds rel=noopener only when the link opens in a new tab, so the opened page cannot reach
		// this window through window.opener; otherwise rel is null.
		__builder.AddComponentParameter(10, "rel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.Target == "_blank" ? "noopener" : null));
		__builder.AddComponentParameter(11, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(Disabled));
		__builder.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
			__builder2.OpenElement(13, "span");
			__builder2.AddAttribute(14, "class", "mud-button-label");
			// A null, empty or whitespace StartIcon renders no icon span and leaves only the
			// content.
			if (!string.IsNullOrWhiteSpace(this.StartIcon))
			{
				__builder2.OpenElement(15, "span");
				__builder2.AddAttribute(16, "class", StartIconClass);
				__builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(17);
				__builder2.AddComponentParameter(18, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.StartIcon));
				__builder2.AddComponentParameter(19, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brimezo.Client.BrimezoBlazor.Enum.Size>(this.Size));
				__builder2.AddComponentParameter(20, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Color>(this.IconColor));
				__builder2.CloseComponent();
				__builder2.CloseElement();
			}
			// ChildContent sits between the two icons; a null fragment adds nothing.
			__builder2.AddContent(21, ChildContent);
			// Mirrors the start icon check, using EndIconClass so the icon sits after the content.
			if (!string.IsNullOrWhiteSpace(this.EndIcon))
			{
				__builder2.OpenElement(22, "span");
				__builder2.AddAttribute(23, "class", EndIconClass);
				__builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(24);
				__builder2.AddComponentParameter(25, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(this.EndIcon));
				__builder2.AddComponentParameter(26, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brimezo.Client.BrimezoBlazor.Enum.Size>(this.Size));
				__builder2.AddComponentParameter(27, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Color>(this.IconColor));
				__builder2.CloseComponent();
				__builder2.CloseElement();
			}
			__builder2.CloseElement();
		}));
		__builder.CloseComponent();
	}
	#endregion
}
