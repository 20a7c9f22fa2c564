/*
 * A number input like CampoNumero, but the value is converted and reported on every keystroke
 * (oninput), so the fields computed from it follow while the user types. Text that does not
 * convert to T (an empty box, a lone "-") keeps the previous value. While the value is the one the
 * typed text gives, the text stays as typed ("1." is not redrawn as "1").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Campo numérico que actualiza el valor mientras se escribe.
    /// </summary>
    public class CampoNumeroOnInput<T> : ProComponentBase
    {
        protected string Classname => new CssBuilder("form-control form-control-sm")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public T Value { get; set; }
        [Parameter] public EventCallback<T> ValueChanged { get; set; }
        [Parameter] public string Id { get; set; }
        [Parameter] public string Placeholder { get; set; }

        private string textoEscrito;

        private string TextoValor()
        {
            if (textoEscrito != null && BindConverter.TryConvertTo<T>(textoEscrito, CultureInfo.InvariantCulture, out var escrito)
                && EqualityComparer<T>.Default.Equals(escrito, Value))
                return textoEscrito;
            return Convert.ToString(BindConverter.FormatValue(Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private async Task CambiarTexto(string texto)
        {
            textoEscrito = texto;
            if (!BindConverter.TryConvertTo<T>(texto, CultureInfo.InvariantCulture, out var valor))
                return;
            Value = valor;
            await ValueChanged.InvokeAsync(valor);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "type", "number");
            builder.AddAttribute(3, "step", "any");
            builder.AddAttribute(4, "id", Id);
            builder.AddAttribute(5, "class", Classname);
            builder.AddAttribute(6, "style", Style);
            builder.AddAttribute(7, "placeholder", Placeholder);
            var texto = TextoValor();
            builder.AddAttribute(8, "value", texto);
            builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder<string>(this, CambiarTexto, texto));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
    }
}
