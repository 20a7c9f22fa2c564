/*
 * An on/off switch for a bool (or nullable bool) value, bound two-way through Value and
 * ValueChanged: a checkbox drawn as a switch, with its Label beside it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Switch
{
    /// <summary>
    /// Interruptor de encendido y apagado.
    /// </summary>
    public class Switch<T> : ProBooleanInput<T>
    {
        /// <summary>
        /// The Bootstrap switch classes come first and the caller's Class follows them.
        /// </summary>
        protected string Classname => new CssBuilder("custom-control custom-switch")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public string Label { get; set; }
        [Parameter] public string Id { get; set; }
        [Parameter] public string Name { get; set; }

        /// <summary>
        /// Touched is set before the value update, so the field counts as touched even when the new
        /// value matches the old one.
        /// </summary>
        protected override Task OnChange(ChangeEventArgs args)
        {
            Touched = true;
            // The checkbox's change event carries a bool in Value; it is passed on as a nullable
            // bool.
            return SetBoolValueAsync((bool?)args.Value);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Classname);
            builder.AddAttribute(2, "style", Style);
            builder.OpenElement(3, "input");
            // The caller's attributes go first, so the type, class, id, name, checked and disabled
            // set below override any the caller passed.
            builder.AddMultipleAttributes(4, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(5, "type", "checkbox");
            builder.AddAttribute(6, "class", "custom-control-input");
            // The same Id goes on the input and on the label's for, which links the label to the
            // checkbox; without an Id both attributes are left out.
            builder.AddAttribute(7, "id", Id);
            builder.AddAttribute(8, "name", Name);
            // A null value compares unequal to true, so it is shown as off.
            builder.AddAttribute(9, "checked", BoolValue == true);
            // ReadOnly also disables the input, since checkboxes ignore the HTML readonly
            // attribute.
            builder.AddAttribute(10, "disabled", Disabled || ReadOnly);
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            builder.CloseElement();
            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "class", "custom-control-label");
            builder.AddAttribute(14, "for", Id);
            builder.AddContent(15, Label);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
