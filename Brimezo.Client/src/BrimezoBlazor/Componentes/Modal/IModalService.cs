/*
 * Contract for showing a component in a modal and ending it. The generic and Type overloads take
 * the component with an optional title, ModalParameters and ModalOptions. Close ends the modal
 * with a given ModalResult, Cancel ends it without taking a result argument, and handlers attached
 * to OnClose receive a ModalResult.
 */
using Microsoft.AspNetCore.Components;
using System;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Modal
{
    public interface IModalService
    {
        event Action<ModalResult> OnClose;

        void Show<T>() where T : ComponentBase;
        void Show<T>(string title) where T : ComponentBase;
        void Show<T>(string title, ModalOptions options) where T : ComponentBase;
        void Show<T>(string title, ModalParameters parameters) where T : ComponentBase;
        void Show<T>(string title, ModalParameters parameters = null, ModalOptions options = null) where T : ComponentBase;
        void Show(Type component);
        void Show(Type component, string title);
        void Show(Type component, string title, ModalOptions options);
        void Show(Type component, string title, ModalParameters parameters);
        void Show(Type component, string title, ModalParameters parameters, ModalOptions options);
        void Close(ModalResult result);
        void Cancel();
    }
}
