/*
 * Stand-in for the NEvaldas.Blazor.Select2 package's Select2<TItem> component, which is not served here.
 * Only what the client passes: Id, Data, TextExpression, Value, ValueChanged, ValueExpression and
 * Placeholder. It renders a plain searchable picker: a search box that filters the options by their
 * text, and a <select> whose options are the items of Data shown through TextExpression. Picking an
 * option raises ValueChanged with that item; the current Value is shown through TextExpression.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace NEvaldas.Blazor.Select2
{
    public class Select2<TItem> : ComponentBase
    {
        // Option value of the current Value when it is not one of the items of Data.
        private const string ValorActual = "actual";

        [Parameter] public string Id { get; set; }
        [Parameter] public List<TItem> Data { get; set; }
        [Parameter] public Func<TItem, string> TextExpression { get; set; }
        [Parameter] public TItem Value { get; set; }
        [Parameter] public EventCallback<TItem> ValueChanged { get; set; }
        [Parameter] public Expression<Func<TItem>> ValueExpression { get; set; }
        [Parameter] public string Placeholder { get; set; }

        [CascadingParameter] private EditContext EditContext { get; set; }

        private string filtro = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var datos = Data ?? new List<TItem>();
            var hayValor = !EqualityComparer<TItem>.Default.Equals(Value, default);
            var indiceValor = hayValor ? datos.FindIndex(item => EqualityComparer<TItem>.Default.Equals(item, Value)) : -1;
            var seleccion = !hayValor ? string.Empty : indiceValor >= 0 ? indiceValor.ToString() : ValorActual;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "select2-buscable");

            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "search");
            builder.AddAttribute(4, "class", "form-control form-control-sm mb-1");
            builder.AddAttribute(5, "id", Id + "-buscar");
            builder.AddAttribute(6, "placeholder", "Buscar...");
            builder.AddAttribute(7, "autocomplete", "off");
            builder.AddAttribute(8, "value", filtro);
            builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => filtro = e.Value?.ToString() ?? string.Empty));
            builder.CloseElement();

            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "id", Id);
            builder.AddAttribute(12, "class", "form-control");
            builder.AddAttribute(13, "value", seleccion);
            builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Seleccionar));

            // The placeholder shows while there is no value. It can't be picked, so a pick never hands on null.
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", string.Empty);
            builder.AddAttribute(17, "disabled", true);
            builder.AddAttribute(18, "selected", !hayValor);
            builder.AddContent(19, Placeholder);
            builder.CloseElement();

            if (hayValor && indiceValor < 0)
            {
                builder.OpenElement(20, "option");
                builder.AddAttribute(21, "value", ValorActual);
                builder.AddAttribute(22, "selected", true);
                builder.AddContent(23, Texto(Value));
                builder.CloseElement();
            }

            for (var i = 0; i < datos.Count; i++)
            {
                var texto = Texto(datos[i]);
                // The chosen item stays in the list whatever the filter, so the select keeps showing it.
                if (i != indiceValor && filtro.Length > 0 && !texto.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                builder.OpenElement(24, "option");
                builder.AddAttribute(25, "value", i.ToString());
                builder.AddAttribute(26, "selected", i == indiceValor);
                builder.AddContent(27, texto);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private string Texto(TItem item) => (TextExpression == null ? item?.ToString() : TextExpression(item)) ?? string.Empty;

        private async Task Seleccionar(ChangeEventArgs e)
        {
            if (!int.TryParse(e.Value?.ToString(), out var indice) || Data == null || indice < 0 || indice >= Data.Count)
            {
                return;
            }

            filtro = string.Empty;
            await ValueChanged.InvokeAsync(Data[indice]);
            if (EditContext != null && ValueExpression != null)
            {
                EditContext.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
            }
        }
    }
}
