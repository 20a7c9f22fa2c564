/*
 * A plain text input bound two-way through Value and ValueChanged; Type gives the HTML input
 * type (text, password, email ...).
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Campo de texto sencillo.
    /// </summary>
    public class InputTexto : ProComponentBase
    {
        /// <summary>
        /// The base is plain "form-control", without the small size the Campo inputs use. The
        /// caller's Class is added after it.
        /// </summary>
        protected string Classname => new CssBuilder("form-control")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public InputType Type { get; set; } = InputType.Text;
        [Parameter] public string Id { get; set; }
        [Parameter] public string PlaceHolder { get; set; }
        [Parameter] public string Value { get; set; }
        [Parameter] public EventCallback<string> ValueChanged { get; set; }

        /// <summary>
        /// Cambiar takes any text, including empty, with no conversion. It stores the text before
        /// raising ValueChanged, so the next render shows it even when the parent does not bind
        /// Value back.
        /// </summary>
        private Task Cambiar(string texto)
        {
            Value = texto;
            return ValueChanged.InvokeAsync(texto);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "type", Type.ToDescriptionString());
            builder.AddAttribute(3, "id", Id);
            builder.AddAttribute(4, "class", Classname);
            builder.AddAttribute(5, "style", Style);
            builder.AddAttribute(6, "placeholder", PlaceHolder);
            builder.AddAttribute(7, "value", Value);
            // Because this is onchange, the browser reports the text when the edit is committed,
            // for example on losing focus, not on each keystroke.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder<string>(this, Cambiar, Value));
            // This marks value as the attribute the onchange binder updates, so the renderer
            // counts the browser's edited text as the current value when it compares renders.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
    }
}
