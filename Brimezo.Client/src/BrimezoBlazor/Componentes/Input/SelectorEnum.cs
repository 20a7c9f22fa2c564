/*
 * A select over every value of the enum TEnum, bound two-way through Value and ValueChanged. Each
 * option shows the value's Display name when it has one, else its name. Inside an EditForm,
 * ValueExpression names the model field and each change is reported to the EditContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Lista de selección con los valores de un enum.
    /// </summary>
    public class SelectorEnum<TEnum> : ProComponentBase where TEnum : struct, System.Enum
    {
        protected string Classname => new CssBuilder("form-control")
                                          .AddClass(Class)
                                       .Build();

        [CascadingParameter] private EditContext EditContext { get; set; }

        [Parameter] public TEnum Value { get; set; }
        [Parameter] public EventCallback<TEnum> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TEnum>> ValueExpression { get; set; }

        private async Task Cambiar(ChangeEventArgs args)
        {
            if (!System.Enum.TryParse<TEnum>(args.Value?.ToString(), out var valor))
                return;
            Value = valor;
            await ValueChanged.InvokeAsync(valor);
            if (ValueExpression != null)
                EditContext?.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
        }

        private static string Nombre(TEnum valor)
        {
            var campo = typeof(TEnum).GetField(valor.ToString());
            return campo?.GetCustomAttribute<DisplayAttribute>(false)?.GetName() ?? valor.ToString();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "select");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "value", Value.ToString());
            builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Cambiar));
            builder.SetUpdatesAttributeName("value");
            foreach (var valor in System.Enum.GetValues<TEnum>())
            {
                builder.OpenElement(6, "option");
                builder.AddAttribute(7, "value", valor.ToString());
                builder.AddAttribute(8, "selected", valor.Equals(Value));
                builder.AddContent(9, Nombre(valor));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
