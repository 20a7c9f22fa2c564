/*
 * The IModalService registered in Program.cs. Show hands the component, title, parameters and
 * options to the ModalContenedor placed in the layout, which draws the dialog; Close and Cancel
 * hide it and raise OnClose with the result.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Modal
{
    /// <summary>
    /// Holds no modal state itself; it only raises events that ModalContenedor turns into a drawn
    /// dialog.
    /// </summary>
    public class ModalService : IModalService
    {
        public event Action<ModalResult> OnClose;

        /// <summary>
        /// Internal, so only ModalContenedor in this assembly subscribes to these two; callers
        /// outside see OnClose alone.
        /// </summary>
        internal event Action<Type, string, ModalParameters, ModalOptions> OnShow;
        internal event Action OnHide;

        /// <summary>
        /// Every overload ends in the four-argument Show; a missing title becomes an empty string
        /// and missing parameters or options become null there.
        /// </summary>
        public void Show<T>() where T : ComponentBase => Show(typeof(T), "", null, null);
        public void Show<T>(string title) where T : ComponentBase => Show(typeof(T), title, null, null);
        public void Show<T>(string title, ModalOptions options) where T : ComponentBase => Show(typeof(T), title, null, options);
        public void Show<T>(string title, ModalParameters parameters) where T : ComponentBase => Show(typeof(T), title, parameters, null);
        public void Show<T>(string title, ModalParameters parameters = null, ModalOptions options = null) where T : ComponentBase => Show(typeof(T), title, parameters, options);
        public void Show(Type component) => Show(component, "", null, null);
        public void Show(Type component, string title) => Show(component, title, null, null);
        public void Show(Type component, string title, ModalOptions options) => Show(component, title, null, options);
        public void Show(Type component, string title, ModalParameters parameters) => Show(component, title, parameters, null);

        public void Show(Type component, string title, ModalParameters parameters, ModalOptions options)
        {
            if (!typeof(ComponentBase).IsAssignableFrom(component))
                throw new ArgumentException($"{component.FullName} debe ser un componente de Blazor");
            // Nulls are replaced with empty objects so the container can loop over the parameters
            // without checks; with no container subscribed, nothing appears and no error is
            // raised.
            OnShow?.Invoke(component, title, parameters ?? new ModalParameters(), options ?? new ModalOptions());
        }

        public void Close(ModalResult result)
        {
            // Hiding comes before OnClose, so a handler that opens another modal from OnClose is
            // not hidden straight away by this call.
            OnHide?.Invoke();
            OnClose?.Invoke(result);
        }

        /// <summary>
        /// A cancelled result carries null Data, so handlers should check Cancelled before reading
        /// Data.
        /// </summary>
        public void Cancel() => Close(ModalResult.Cancel());
    }
}
