/*
 * Base of the inputs that hold a bool or a nullable bool (CasillaVerificacion). Value and
 * ValueChanged bind the value two-way; BoolValue reads it as bool?, and SetBoolValueAsync stores a
 * new one and tells the parent only when it differs. Derived components handle the browser's
 * change event in OnChange.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Base
{
    public abstract class ProBooleanInput<T> : ProComponentBase
    {
        protected T _value;

        /// <summary>
        /// Valor del input (bool o bool?).
        /// </summary>
        [Parameter]
        public T Value
        {
            get => _value;
            set => _value = value;
        }

        [Parameter] public EventCallback<T> ValueChanged { get; set; }

        /// <summary>
        /// Si es true el input no se puede usar.
        /// </summary>
        [Parameter] public bool Disabled { get; set; }

        /// <summary>
        /// Si es true el valor no se puede cambiar.
        /// </summary>
        [Parameter] public bool ReadOnly { get; set; }

        /// <summary>
        /// Es true después de que el usuario cambió el valor.
        /// </summary>
        public bool Touched { get; protected set; }

        /// <summary>
        /// El valor como bool?; null solo cuando T es bool? y no tiene valor.
        /// </summary>
        protected bool? BoolValue => (bool?)(object)_value;

        protected async Task SetBoolValueAsync(bool? valor)
        {
            // A plain bool T cannot hold null, so null becomes false there.
            T nuevo = typeof(T) == typeof(bool) ? (T)(object)(valor ?? false) : (T)(object)valor;
            if (EqualityComparer<T>.Default.Equals(nuevo, _value))
                return;
            _value = nuevo;
            await ValueChanged.InvokeAsync(_value);
        }

        protected virtual Task OnChange(ChangeEventArgs args) => Task.CompletedTask;
    }
}
