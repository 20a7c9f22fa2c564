/*
 * A number input bound two-way through Value and ValueChanged (T int, decimal ...). The typed
 * text is converted to T when the browser reports a change; text that does not convert keeps
 * the previous value. Min, Max and Step go to the input as given. Inside an EditForm,
 * ValueExpression names the model field and each change is reported to the EditContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Campo numérico.
    /// </summary>
    public class CampoNumero<T> : ProComponentBase
    {
        protected string Classname => new CssBuilder("form-control form-control-sm")
                                          .AddClass(Class)
                                       .Build();

        [CascadingParameter] private EditContext EditContext { get; set; }

        [Parameter] public T Value { get; set; }
        [Parameter] public EventCallback<T> ValueChanged { get; set; }
        [Parameter] public Expression<Func<T>> ValueExpression { get; set; }
        [Parameter] public string Id { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public object Min { get; set; }
        [Parameter] public object Max { get; set; }
        [Parameter] public object Step { get; set; }

        private async Task CambiarTexto(string texto)
        {
            if (!BindConverter.TryConvertTo<T>(texto, CultureInfo.InvariantCulture, out var valor))
                return;
            Value = valor;
            await ValueChanged.InvokeAsync(valor);
            if (ValueExpression != null)
                EditContext?.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
        }

        private static string Texto(object valor) => Convert.ToString(valor, CultureInfo.InvariantCulture);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "type", "number");
            builder.AddAttribute(3, "id", Id);
            builder.AddAttribute(4, "class", Classname);
            builder.AddAttribute(5, "style", Style);
            builder.AddAttribute(6, "placeholder", Placeholder);
            builder.AddAttribute(7, "min", Min == null ? null : Texto(Min));
            builder.AddAttribute(8, "max", Max == null ? null : Texto(Max));
            builder.AddAttribute(9, "step", Step == null ? "any" : Texto(Step));
            builder.AddAttribute(10, "value", Texto(Value));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder<string>(this, CambiarTexto, Texto(Value)));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
    }
}
