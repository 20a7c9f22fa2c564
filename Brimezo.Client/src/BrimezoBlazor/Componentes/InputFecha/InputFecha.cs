/*
 * A date input bound two-way through Value and ValueChanged. The browser sends the picked date as
 * year-month-day text, OnChange parses it into Value, and the Value setter notifies the parent
 * only when the value actually differs. Text that cannot be parsed or cast clears Value to its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    public partial class InputFecha<TValue> : ComponentBase
    {
        [Parameter] public string Class { get; set; }
        protected string Classname =>
                            new CssBuilder("form-control form-control-sm")
                           .AddClass(Class)
                           .Build();
        [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
        private TValue _value;
        /// <summary>
        /// Invariant culture keeps parsing independent of the user's regional settings.
        /// </summary>
        private CultureInfo provider = CultureInfo.InvariantCulture;
        private const string DateFormat = "yyyy-MM-dd";
        [Parameter] public TValue Value
        {
            get => _value;
            set
            {
                // Skipping equal values keeps a parent re-render with the same value from raising
                // ValueChanged again.
                if (EqualityComparer<TValue>.Default.Equals(value, _value))
                    return; // No Changes
                _value = value;
                ValueChanged.InvokeAsync(value);
            }
        }
        private void OnChange(ChangeEventArgs args)
        {
            try
            {
                // The cast through object succeeds only when TValue is DateTime or a nullable
                // DateTime; any other TValue throws and falls into the catch.
                Value = (TValue)(object) DateTime.ParseExact(args.Value.ToString(), DateFormat, provider);

            }
            catch
            {
                // Clearing the picker sends empty text, which fails ParseExact and resets Value
                // here.
                Value = default;
            }

        }
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {

            __builder.OpenElement(0, "input");
            __builder.AddAttribute(1, "type", "date");
            __builder.AddAttribute(2, "class", Classname);
            __builder.AddAttribute(3, "value", this.FormatValueAsString(this.Value));
            __builder.AddAttribute(4, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(this.OnChange)));
            __builder.CloseElement();
        }
    }
}
