/*
 * A text input bound two-way through Value and ValueChanged. The text is converted to T when the
 * browser reports a change (a number field, for example, with T int); text that does not convert
 * keeps the previous value. Inside an EditForm, ValueExpression names the model field, and each
 * change is reported to the EditContext so that its validation runs. An adornment icon can sit at
 * the start or the end of the input; when OnAdornmentClick is bound it becomes a button.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    /// <summary>
    /// Campo de texto, el valor puede ser de cualquier tipo que se convierta desde texto.
    /// </summary>
    public class CampoTexto<T> : ProComponentBase
    {
        protected string Classname => new CssBuilder("form-control form-control-sm")
                                          .AddClass(Class)
                                       .Build();

        [CascadingParameter] private EditContext EditContext { get; set; }

        [Parameter] public T Value { get; set; }
        [Parameter] public EventCallback<T> ValueChanged { get; set; }
        /// <summary>
        /// Campo del modelo al que está ligado el valor, para la validación del EditForm.
        /// </summary>
        [Parameter] public Expression<Func<T>> ValueExpression { get; set; }
        [Parameter] public string Id { get; set; }
        [Parameter] public string Placeholder { get; set; }
        /// <summary>
        /// Etiqueta que se muestra sobre el campo.
        /// </summary>
        [Parameter] public string Label { get; set; }
        [Parameter] public InputType InputType { get; set; } = InputType.Text;
        /// <summary>
        /// Con más de un renglón se dibuja un textarea.
        /// </summary>
        [Parameter] public int Rows { get; set; } = 1;
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public bool ReadOnly { get; set; }
        [Parameter] public Adornment Adornment { get; set; } = Adornment.None;
        [Parameter] public string AdornmentIcon { get; set; }
        [Parameter] public EventCallback<MouseEventArgs> OnAdornmentClick { get; set; }

        private async Task CambiarTexto(string texto)
        {
            if (!BindConverter.TryConvertTo<T>(texto, null, out var valor))
                return;
            Value = valor;
            await ValueChanged.InvokeAsync(valor);
            if (ValueExpression != null)
                EditContext?.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!string.IsNullOrEmpty(Label))
            {
                builder.OpenRegion(16);
                builder.OpenComponent<InputLabel>(0);
                builder.AddAttribute(1, "for", Id);
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(3, Label)));
                builder.CloseComponent();
                builder.CloseRegion();
            }
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Adornment == Adornment.None ? "pro-input" : "pro-input input-group input-group-sm");
            if (Adornment == Adornment.Start)
                AgregarAdorno(builder, 2);
            builder.OpenElement(3, Rows > 1 ? "textarea" : "input");
            builder.AddMultipleAttributes(4, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(5, "id", Id);
            if (Rows > 1)
                builder.AddAttribute(6, "rows", Rows);
            else
                builder.AddAttribute(7, "type", InputType.ToDescriptionString());
            builder.AddAttribute(8, "class", Classname);
            builder.AddAttribute(9, "style", Style);
            builder.AddAttribute(10, "placeholder", Placeholder);
            builder.AddAttribute(11, "disabled", Disabled);
            builder.AddAttribute(12, "readonly", ReadOnly);
            builder.AddAttribute(13, "value", BindConverter.FormatValue(Value));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder<string>(this, CambiarTexto, BindConverter.FormatValue(Value)?.ToString()));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            if (Adornment == Adornment.End)
                AgregarAdorno(builder, 17);
            builder.CloseElement();
        }

        private void AgregarAdorno(RenderTreeBuilder builder, int secuencia)
        {
            // A region keeps the adornment's own sequence numbers apart from the input's.
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputAdorno>(0);
            builder.AddComponentParameter(1, "Class", "input-group-append");
            builder.AddComponentParameter(2, "Icon", AdornmentIcon);
            if (OnAdornmentClick.HasDelegate)
                builder.AddComponentParameter(3, "AdornmentClick", OnAdornmentClick);
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
