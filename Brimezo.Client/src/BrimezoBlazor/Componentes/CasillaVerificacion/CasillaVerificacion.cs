/*
 * Renders a checkbox input inside a styled span, followed by a label. Each browser change becomes
 * a new value through the base input's SetBoolValueAsync. The CSS properties are rebuilt on every
 * read from Disabled, Color, DisableRipple and the caller's classes, so they always follow the
 * current parameters. OnChange is the only place the value changes; with TriState on and T as
 * bool?, it ignores the browser's checked state and cycles the stored value instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Este input puede tener un valor nulo si se activa como <see cref="TriState"/>
    /// </summary>
    public class CasillaVerificacion<T> : ProBooleanInput<T>
    {
        /// <summary>
        /// Clase CSS del componente <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        protected string Classname
        {
            get
            {
                // This string is applied to the label, not the span: the base class, then
                // mud-disabled only while Disabled, then the caller's Class last.
                var cssBuilder = new CssBuilder("mud-checkbox");
                cssBuilder.AddClass("mud-disabled", Disabled);
                cssBuilder.AddClass(Class);
                return cssBuilder.Build();
            }
        }
        /// <summary>
        /// Clase CSS del componente <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        protected string CheckBoxClassname
        {
            get
            {
                var cssBuilder = new CssBuilder("mud-button-root mud-icon-button");
                // The colour suffix comes from Color.ToDescriptionString(), so each Color value
                // maps to its own mud-checkbox class; the ripple classes follow unless
                // DisableRipple is set.
                cssBuilder.AddClass($"mud-checkbox-{Color.ToDescriptionString()}");
                cssBuilder.AddClass("mud-ripple mud-ripple-checkbox", !DisableRipple);
                cssBuilder.AddClass("mud-disabled", Disabled);
                return cssBuilder.Build();
            }
        }
        /// <summary>
        /// Clase CSS del input <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        protected string InputClass
        {
            get
            {
                // This puts the icon-button base classes first, followed by the caller's
                // ClassInput.
                var cssBuilder = new CssBuilder("mud-button-root mud-icon-button");
                cssBuilder.AddClass(ClassInput);
                return cssBuilder.Build();
            }
        }
        /// <summary>
        /// Clase CSS para el elemento input
        /// </summary>
        [Parameter]
        public string ClassInput { get; set; }
        /// <summary>
        /// Color de el <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        [Parameter]
        public Color Color { get; set; }
        /// <summary>
        /// Texto de la etiqueta del componente <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        [Parameter]
        public string Label { get; set; }
        /// <summary>
        /// Especifica si el "Efecto Ripple" debe estar desactivado.
        /// </summary>
        [Parameter]
        public bool DisableRipple { get; set; }
        /// <summary>
        /// Contenido del componente <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Cuando es true el valor toma los valores(true, false, null), de la contrario es un booleno(true, false)
        /// </summary>
        [Parameter]
        public bool TriState { get; set; }
        /// <summary>
        /// Asigna el valor al <see cref="CasillaVerificacion{T}"/>
        /// </summary>
        protected override Task OnChange(ChangeEventArgs args)
        {
            // Touched is set first, so both branches below record the interaction before the new
            // value is applied.
            Touched = true;

            // Cycling needs both conditions, because a plain bool T cannot hold null and must use
            // the browser's checked state. The order is null, then true, then false, then null
            // again; for example, a box holding false becomes null on the next click, whatever the
            // browser reports.
            if (this.TriState && typeof(T) == typeof(bool?))
            {
                // The double cast unboxes _value as bool?, which the typeof check above guarantees
                // is T.
                var value = (bool?)(object)_value;
                if (!value.HasValue)
                    return this.SetBoolValueAsync(true);
                else if (value.Value == false)
                    return this.SetBoolValueAsync(null);
                else
                    return this.SetBoolValueAsync(false);
            }
            else
            {
                // args.Value carries the browser's checked state as a boxed object, and the cast
                // turns it into bool? for the setter.
                return this.SetBoolValueAsync((bool?)args.Value);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The span carries the colour, ripple and disabled classes, and the real input element
            // is nested inside it.
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", CheckBoxClassname);

            builder.OpenElement(2, "input");
            // Caller attributes are added first, so the explicit type, class, checked, onchange
            // and disabled below override any keys with the same name.
            builder.AddMultipleAttributes(3, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(4, "type", "checkbox");
            builder.AddAttribute(5, "class", ClassInput);
            // Blazor leaves out an attribute whose value is false or null, so a null tri-state
            // value renders unchecked.
            builder.AddAttribute(6, "checked", (object)BoolValue);
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            builder.AddAttribute(8, "disabled", Disabled);
            // Clicks never bubble to enclosing elements, and when ReadOnly the browser's default
            // toggle is cancelled, so no change event reaches OnChange.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.AddEventPreventDefaultAttribute(10, "onclick", ReadOnly);
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(11, "   \n");

            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "class", Classname);
            builder.AddAttribute(14, "style", Style);
            // Label and ChildContent are independent: when both are set, both render inside the
            // label, each in its own Texto, with Label first.
            if (!string.IsNullOrEmpty(Label))
            {
                builder.OpenComponent<Texto>(15);
                builder.AddAttribute(16, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(17, Label)));
                builder.CloseComponent();
            }
            if (ChildContent != null)
            {
                builder.OpenComponent<Texto>(18);
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(20, ChildContent)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
    }
}
